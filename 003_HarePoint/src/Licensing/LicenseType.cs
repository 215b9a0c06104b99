using System.Security.Cryptography;
using System.Web.Configuration;

namespace HarePoint.Licensing
{
    /// <summary>
    /// Represent license type
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// User doesn't present a valid license
        /// </summary>
        None = 1,
        /// <summary>
        /// Trial license
        /// </summary>
        Trial = 2,
        /// <summary>
        /// Licensed for specified period of time
        /// </summary>
        Limited = 4,
        /// <summary>
        /// Licensed for a specified number of users
        /// </summary>
        People = 8,
        /// <summary>
        /// Licensed for a specified number of servers
        /// </summary>
        Server = 16,
        /// <summary>
        /// Licenses for multiple server farms
        /// </summary>
        Multiple = 32
    }
}
