/*
 * Enumerations and a native callback type for directory access: context kinds, combinable bind
 * options, domain controller modes, LDAP operation kinds and result modes.
 */
using System;
using System.Runtime.InteropServices;

namespace BelreTia.BusinessCards.DirectoryServices
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2,
    }

    /// <summary>
    /// Each option is its own power of two, so options combine with bitwise OR; for example,
    /// Negotiate | Signing | Sealing is 0x1 + 0x8 + 0x10 = 0x19.
    /// </summary>
    [Flags]
    public enum ContextOptions
    {
        Negotiate = 0x1,
        SimpleBind = 0x2,
        SecureSocketLayer = 0x4,
        Signing = 0x8,
        Sealing = 0x10,
        ServerBind = 0x20,
    }

    internal enum DomainControllerMode
    {
        Win2k = 0,
        Win2k3 = 2,
        WinLH = 3,
    }

    internal enum LdapOperation
    {
        LdapAdd = 0,
        LdapModify = 1,
        LdapSearch = 2,
        LdapDelete = 3,
        LdapModifyDn = 4,
        LdapCompare = 5,
        LdapExtendedRequest = 6
    }

    internal enum ResultAll
    {
        LDAP_MSG_ONE = 0x00,
        LDAP_MSG_ALL = 0x01,
        LDAP_MSG_RECEIVED = 0x02, 
        LDAP_MSG_POLLINGALL = 0x03 
    }

    /// <summary>
    /// The Cdecl attribute lets the delegate be passed to native code that uses that calling
    /// convention; the certificate handle comes back through the ref parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate bool QUERYCLIENTCERT(System.IntPtr Connection, System.IntPtr trusted_CAs, ref System.IntPtr certificateHandle);
}
