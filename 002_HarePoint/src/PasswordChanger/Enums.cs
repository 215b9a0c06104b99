using System;

namespace HarePoint.PasswordChanger
{
    /// <summary>
    /// An enumeration defining format types of the Carbon Copy (CC) parameter used when sending a notification or confirmation e-mail.
    /// </summary>
    public enum CarbonCopyType
    {
        /// <summary>
        /// Indicates that CC parameter is not specified.
        /// </summary>
        None,
        /// <summary>
        /// Indicates copy-paste e-mail recipient format.
        /// </summary>
        CC,
        /// <summary>
        /// Indicates copy-paste invisible e-mail recipient format.
        /// </summary>
        BCC
    }

    /// <summary>
    /// An enumeration defining all supported types of user accounts.
    /// </summary>
    [Flags]
    public enum UserType
    {
        /// <summary>
        /// The type representing invalid type of a user.
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// The type representing an Active Directory user.
        /// </summary>
        ActiveDirectory = 1,

        /// <summary>
        /// The type representing a Windows user.
        /// </summary>
        LocalMachine = 2,

        /// <summary>
        /// A type combination representing any type of a user.
        /// </summary>
        Any = ActiveDirectory | LocalMachine
    }

    /// <summary>
    /// An enumeration defining all available formats of the Personal Action URL parameter used when sending a notification or confirmation e-mail.
    /// </summary>
    public enum PersonalActionUrlType
    {
        /// <summary>
        /// The type representing configured (~sitecollection/Password%20Change.aspx) address of personal action page when used in notification e-mail message and absolute (http://siteCollectionUrl/Password%20Change.aspx) address of personal action page when used in confirmation e-mail message.
        /// </summary>
        Default,

        /// <summary>
        /// Specifies that the address of personal action page is in a relative format.
        /// </summary>
        Relative,

        /// <summary>
        /// Specifies that the address of personal action page is in a absolute format.
        /// </summary>
        Absolute
    }

    /// <summary>
    /// An enumeration defining a period of time when logs should be emailed to recipients.
    /// </summary>
    public enum SendLogSummaryPeriod
    {
        /// <summary>
        /// The type representing daily mailing.
        /// </summary>
        Daily,
        /// <summary>
        /// The type representing weekly mailing.
        /// </summary>
        Weekly,
        /// <summary>
        /// The type representing monthly mailing.
        /// </summary>
        Monthly,
        /// <summary>
        /// The type representing absence of mailing.
        /// </summary>
        Never
    }

    /// <summary>
    /// An enumeration defining type of a filtering process.
    /// </summary>
    public enum UserFilterType
    {
        /// <summary>
        /// Specifies that this filtering property has no meaning within a current filtering context and should be inherited from a parent.
        /// </summary>
        Inherited,
        /// <summary>
        /// Specifies that the filtering is done by particular participants.
        /// </summary>
        Include,
        /// <summary>
        /// Specifies that the filtering is restricted for particular participants.
        /// </summary>
        Exclude
    }
}
