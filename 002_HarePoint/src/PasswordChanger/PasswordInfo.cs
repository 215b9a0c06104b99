/*
 * Holds a user's password expiry span, the time from which a change is allowed and whether the
 * account is enabled.
 */
namespace HarePoint.PasswordChanger
{
    using System;

    public class PasswordInfo
    {
        public TimeSpan Expiration { get; set; }

        public DateTime CanChange { get; set; }

        public bool Enabled { get; set; }

        public PasswordInfo()
        {
            // TimeSpan.MaxValue is treated by the email code as no expiry, which leaves the expiry
            // tokens unreplaced.
            this.Expiration = TimeSpan.MaxValue;
            this.CanChange = DateTime.Now;
            this.Enabled = true;
        }

        public PasswordInfo(TimeSpan expiration, DateTime canChange)
        {
            this.Expiration = expiration;
            this.CanChange = canChange;
            this.Enabled = true;
        }
    }
}
