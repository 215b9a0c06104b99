namespace HarePoint.Licensing
{
    /// <summary>
    /// Defines all software license types supported by the <see cref="HarePoint.Licensing.LicenseHelper"/> class.
    /// </summary>
    public enum LicenseType : int
    {
        /// <summary>
        /// The type representing an absence of a license for a given product or a module.
        /// </summary>
        None = 1,
        /// <summary>
        /// The type representing a trial license for evaluating the product or a module.
        /// </summary>
        Trial = 2,
        /// <summary>
        /// The type representing a license for a limited amount of computers or users.
        /// </summary>
        Limited = 4,
        /// <summary>
        /// The type representing a license for an unlimited amount of computers or users.
        /// </summary>
        People = 8,
        /// <summary>
        /// The type representing a license for a single process thats needs to operate without human participation.
        /// </summary>
        Server = 16,
        /// <summary>
        /// A type combination representing a license containing both <see cref="Licensing.LicenseType.Limited"/> and <see cref="Licensing.LicenseType.Server"/> licenses.
        /// </summary>
        Multiple = 32
    }
}
