using System;
using HarePoint.PasswordChanger;
using Microsoft.SharePoint;
using Xunit;

namespace Tests.PasswordChanger
{
    /// <summary>The rules the jobs rest on: a user's password state and the user filter.</summary>
    public class UserTests
    {
        public UserTests() { TestHost.UseFreshData("pwd"); }

        static PasswordInfo Info(string login)
        {
            // "{machine}" stands for this machine's name, so data can hold a local account.
            using (var user = new User(login.Replace("{machine}", Environment.MachineName), null, null)) return user.GetPasswordInfo();
        }

        [Fact]
        public void PasswordInfoOfDomainAndMachineUsers()
        {
            Assert.Equal(10, Info("CORP\\ann").Expiration.Days);
            // TimeSpan.MaxValue: ben's password does not expire.
            Assert.Equal(TimeSpan.MaxValue, Info("CORP\\ben").Expiration);
            Assert.False(Info("CORP\\cid").Enabled);
            Assert.Equal(TimeSpan.Zero, Info("CORP\\dan").Expiration);
            // ann's CanChange is more than 17 hours ahead: she may not change her password yet.
            Assert.True(Info("CORP\\eve").CanChange > DateTime.Now.AddHours(17));
            // The domain is found by its NetBIOS name although its DNS name differs.
            Assert.Equal(29, Info("SALES\\sam").Expiration.Days);   // its DNS name is emea.corp.test
            Assert.Equal(32, Info("{machine}\\loc").Expiration.Days);
            // Null for an account in an unknown domain.
            Assert.Null(Info("NOWHERE\\x"));
        }

        [Fact]
        public void ADomainUserWithoutAdminCredentialsChangesThePassword()
        {
            using (var user = new User("CORP\\ann", "Ann#Pass1", null)) user.ChangePassword("New#Pass22");
            // Signing in with the new password shows the change took effect.
            using (var user = new User("CORP\\ann", "New#Pass22", null)) Assert.True(user.IsAuthenticated());
        }

        static bool Passes(UserFilterType type, string accounts, int siteUser)
        {
            using (SPSite site = new SPSite("http://pwd"))
            {
                // An index into the site users of the "pwd" data.
                SPUser spUser = site.RootWeb.SiteUsers[siteUser];
                using (var user = new User(spUser.LoginName, null, null))
                    return new UserFilter { FilterType = type, CommaSeparatedAccounts = accounts }.Filter(spUser, user);
            }
        }

        [Fact]
        public void TheFilterIncludesAndExcludesByLoginSharePointGroupAndDirectoryGroup()
        {
            Assert.True(Passes(UserFilterType.Include, "CORP\\dan,CORP\\ann", 0));
            Assert.True(Passes(UserFilterType.Include, "Helpdesk", 1));
            Assert.True(Passes(UserFilterType.Include, "CORP\\Staff", 0));
            // Only site user 0 is in the directory group CORP\Staff.
            Assert.False(Passes(UserFilterType.Include, "CORP\\Staff", 1));
            Assert.False(Passes(UserFilterType.Exclude, "CORP\\Staff", 0));
            Assert.True(Passes(UserFilterType.Exclude, "Helpdesk", 0));
            // An Inherited filter cannot be evaluated and throws.
            Assert.Throws<ApplicationException>(() => Passes(UserFilterType.Inherited, "", 0));
        }
    }
}
