namespace HarePoint.PasswordChanger
{
    /// <summary>
    /// A common interface for any user type.
    /// </summary>
    internal interface IUser
    {
        /// <summary>
        /// Gets the login.
        /// </summary>
        string Login { get; }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the user's password.
        /// </summary>
        string Password { get; }

        /// <summary>
        /// Changes the user's password to the specified new password.
        /// </summary>
        /// <param name="newPassword">The new password.</param>
        void ChangePassword(string newPassword);
    }
}
