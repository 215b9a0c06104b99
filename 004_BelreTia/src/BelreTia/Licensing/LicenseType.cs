/*
 * Kinds of licence, each with a distinct power-of-two value.
 */
namespace BelreTia.Licensing
{
    public enum LicenseType
    {
        None = 1,
        Trial = 2,
        Limited = 4,
        People = 8,
        Server = 16,
        Multiple = 32
    }
}
