namespace HarePoint.PasswordChanger.Layouts
{
    /// <summary>
    /// Defines the types of requests used for notification and confirmation handling.
    /// </summary>
    internal enum RequestType
    {
        /// <summary>
        /// Represents 'notification' type of request when a user with expired password needs to be notified.
        /// </summary>
        Notification = 0,
        /// <summary>
        /// Represents 'confirmation' type of request when a confirmation for successfully changed password needs to be sent.
        /// </summary>
        Confirmation
    }
}
