using System;
using System.IO;
using System.Text.RegularExpressions;
using HarePoint.PasswordChanger;
using Tests.Host;
using Xunit;

namespace Tests.PasswordChanger
{
    /// <summary>Part 002's pages, web part and menu item in the host example, over HTTP as a browser uses them.</summary>
    [Collection("Host")]
    public class PagesTests
    {
        const string Alice = @"CONTOSO\alice", Bob = @"CONTOSO\bob", Carol = @"CONTOSO\carol";
        const string Settings = "/_layouts/15/HarePointPasswordChange/SettingsPage.aspx";
        readonly HostFixture host;

        public PagesTests(HostFixture host)
        {
            this.host = host;
            // Runs for every test, but Activate skips an active feature. Settings stay on the
            // shared host, so tests that change them restore them in finally.
            host.Activate("", Alice, Globals.FeatureId.ToString());
        }

        /// <summary>
        /// The first input with that name. Null when there is no such input or it has no value.
        /// </summary>
        static string Value(string page, string name) { return HostFixture.Attr(Regex.Match(page, "<input[^>]*name=\"" + name + "\"[^>]*>").Value, "value"); }

        [Fact]
        public void SettingsPageShowsTheTrialToAnAdministratorAndSaveStoresWhatCancelLeaves()
        {
            // Bob is not a site administrator.
            Assert.Equal(403, host.Get(Settings, Bob).Status);
            Assert.Contains("Version 1.6.3726.601</span> <span id=\"lblTrialStatus\">Trial period: 30 days left.", host.Get(Settings, Alice).Body);
            // Save and Cancel both redirect with 302; only Save stores the title, so the later
            // Cancel leaves "Passwords".
            Assert.Equal(302, host.Post(Settings, Alice, "txtPopupTitle=Passwords", "cmdSave=Save").Status);
            Assert.Equal(302, host.Post(Settings, Alice, "txtPopupTitle=Other", "cmdCancel=Cancel").Status);
            Assert.Equal("Passwords", Value(host.Get(Settings, Alice).Body, "txtPopupTitle"));
        }

        [Fact]
        public void TestMessageGoesThroughTheTypedServerAndAnEmptyProfileAddressIsShownInRed()
        {
            // The fixture's SMTP server writes what it receives to mail.log in the run folder.
            string[] server = { "cmdSendTestEmail=x", "txtSMTPDomainName=127.0.0.1", "txtSMTPPort=" + host.SmtpPort, "txtSMTPSenderAddress=portal@contoso.local", "smtp=radioSMTPCustomCredentials" };
            Assert.Contains("color:Green;\">The test message has been sent.", host.Post(Settings, Alice, server).Body);
            string mail = File.ReadAllText(Path.Combine(host.Run, "mail.log"));
            Assert.Contains("To: alice@contoso.local", mail);
            Assert.Contains("Subject: Test message", mail);
            // "2x5" is not a number; the parse error is shown in red.
            Assert.Contains("color:Red;\">Input string was not in a correct format.", host.Post(Settings, Alice, "cmdSendTestEmail=x", "txtSMTPPort=2x5").Body);

            string farm = File.ReadAllText(host.FarmFile);
            // Blanks alice's profile address; the farm file is put back in finally because the
            // host is shared.
            File.WriteAllText(host.FarmFile, farm.Replace("Email=\"alice@contoso.local\" IsSiteAdmin", "Email=\"\" IsSiteAdmin"));
            try { Assert.Contains("color:Red;\">Can not send test e-mail: an e-mail address in your SharePoint profile is empty.", host.Post(Settings, Alice, server).Body); }
            finally { File.WriteAllText(host.FarmFile, farm); }
        }

        [Fact]
        public void MenuButtonShowsTheMenuItemWhichFollowsTheUrlTypeAndTheFilter()
        {
            // Each post flips the menu button, so finally posts it once more to restore it.
            Assert.Equal(302, host.Post(Settings, Alice, "cmdShowHideIcon=x").Status);
            try
            {
                Assert.Equal("Hide from the user menu", Value(host.Get(Settings, Alice).Body, "cmdShowHideIcon"));
                Assert.Contains("onclick=\"SP.SOD.executeFunc(&#39;sp.ui.dialog.js&#39;", host.Get("/", Bob).Body);
                host.Post(Settings, Alice, "action=radioPersonalActionRelativeUrl", "txtPersonalActionUrl=/pages/password.aspx", "filter=radioIncludeFilter", @"usersEditor=CONTOSO\alice", "cmdSave=Save");
                // A relative URL is made absolute with the farm's URL on port 8080, not the host's
                // port.
                Assert.Contains("<a href=\"http://localhost:8080/pages/password.aspx\"", host.Get("/", Alice).Body);
                string bobsHome = host.Get("/", Bob).Body;
                // The filter now includes only alice, so bob sees neither the menu item nor the
                // trial note.
                Assert.DoesNotContain("Change Password</a>", bobsHome);
                Assert.DoesNotContain("Trial version", bobsHome);
            }
            finally
            {
                host.Post(Settings, Alice, "action=radioPersonalActionDefaultUrl", "filter=radioExcludeFilter", "usersEditor=", "cmdSave=Save");
                host.Post(Settings, Alice, "cmdShowHideIcon=x");
            }
            Assert.Equal("Show in the user menu", Value(host.Get(Settings, Alice).Body, "cmdShowHideIcon"));
        }

        [Fact]
        public void ExpirationWarningShowsTheTrialAndThePasswordStateWithTheChangeLink()
        {
            // 42 - 39.5 leaves 2.5 days, shown as 2.
            string home = host.Get("/", Alice).Body;   // alice's password is 39.5 days old, of 42
            Assert.Contains("Trial version: 30 days left.", home);
            Assert.Contains("style=\"color:Red;\">Your password expires in 2 days.", home);
            Assert.Matches("<a href='' onclick=\"SP.SOD.executeFunc[^\"]*/_layouts/15/HarePointPasswordChange/UserPage.aspx[^\"]*\">Change your password</a>", home);
            Assert.Contains("Your account is disabled.", host.Get("/", Carol).Body);
        }

        [Fact]
        public void APopupTitleWithQuotesStaysOneScriptStringInTheWarningLinkAndTheMenuItem()
        {
            host.Post(Settings, Alice, "txtPopupTitle=Ann's \"passwords\"", "cmdSave=Save");
            host.Post(Settings, Alice, "cmdShowHideIcon=x");
            try
            {
                string home = host.Get("/", Alice).Body;
                Assert.Contains("title: 'Ann\\u0027s \\&quot;passwords\\&quot;', allowMaximize", home);
                Assert.Contains("title: &#39;Ann\\u0027s \\&quot;passwords\\&quot;&#39;, allowMaximize", home);
            }
            finally { host.Post(Settings, Alice, "cmdShowHideIcon=x"); }
        }

        [Fact]
        public void EmailSettingsPageSplitsTheCopyAddressesStoresThemAndHandsThemBack()
        {
            HostFixture.Response r = host.Post("/_layouts/15/HarePointPasswordChange/EmailSettingsPage.aspx?requestType=Confirmation", Alice,
                "chkCCorBCC=on", "cc=radioBCC", "txtAdminEmails=a@x.test, b@x.test;c@x.test  d@x.test", "cmdOK=OK");
            Assert.Contains("carbonCopyType: 'BCC',\n                        adminEmails: 'a@x.test, b@x.test, c@x.test, d@x.test'", r.Body);
            Assert.Contains("<b>BCC:</b>&nbspa@x.test; b@x.test; c@x.test; d@x.test", host.Get(Settings, Alice).Body);
            // An apostrophe in an address is escaped with a backslash inside the script string.
            Assert.Contains("adminEmails: 'o\\'neil@x.test'", host.Post("/_layouts/15/HarePointPasswordChange/EmailSettingsPage.aspx?requestType=Confirmation", Alice,
                "chkCCorBCC=on", "txtAdminEmails=o'neil@x.test", "cmdOK=OK").Body);
        }

        [Fact]
        public void DirectoryAccountIsRefusedForAMachineAccountAndAWrongPassword()
        {
            string directory = Path.Combine(host.Run, "directory.xml");
            // Adds the local machine account only once, since the directory file is shared by the
            // collection.
            if (!File.ReadAllText(directory).Contains("<Machine name=\"" + Environment.MachineName + "\""))
                File.WriteAllText(directory, File.ReadAllText(directory).Replace("</Directory>",
                    "<Machine name=\"" + Environment.MachineName + "\"><user Name=\"admin\" password=\"Admin#Pass1\" UserFlags=\"513\" /></Machine></Directory>"));
            Assert.Contains("color:Red;\">A local machine account cannot be used: enter a directory account.</span>",
                host.Post(Settings, Alice, "txtADUsername=" + Environment.MachineName + "\\admin", "txtADPassword=Admin#Pass1", "cmdSave=Save").Body);
            Assert.Contains("color:Red;\">The account contoso.local\\bob cannot sign in to the directory: check the user name and password.</span>",
                host.Post(Settings, Alice, @"txtADUsername=CONTOSO\bob", "txtADPassword=wrong", "cmdSave=Save").Body);
            // Neither refused account is stored, so the field stays empty.
            Assert.Null(Value(host.Get(Settings, Alice).Body, "txtADUsername"));
        }

        [Fact]
        public void LicenceKeysThatAreNotValidAreListedAndNotStored()
        {
            Assert.Contains("<span id=\"lblChangesOfLicense\">key AAAA-1111 is not valid, key BBBB is not valid.</span>",
                host.Post(Settings, Alice, "txtLicenseKeys=AAAA-1111; BBBB", "cmdSave=Save").Body);
            // Invalid keys are listed but not stored.
            Assert.Null(Value(host.Get(Settings, Alice).Body, "txtLicenseKeys"));
        }
    }
}
