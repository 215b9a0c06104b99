using System;
using System.Linq;
using System.Threading;
using HarePoint.Licensing;
using HarePoint.PasswordChanger;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Tests.PasswordChanger
{
    /// <summary>Part 002's feature, timer jobs, log list and licence, as the host calls them.</summary>
    public class JobTests
    {
        const string Url = "http://pwd";

        public JobTests()
        {
            TestHost.UseFreshData("pwd");
            // Every test starts from fresh "pwd" data with the feature active.
            using (SPSite site = new SPSite(Url)) site.Features.Add(Globals.FeatureId);
        }

        static void ChangeSettings(Action<AppSettings> change)
        {
            // Changes go to the stored settings, so the job run afterwards reads them.
            AppSettings settings = AppSettings.Restore(Url);
            change(settings);
            using (SPSite site = new SPSite(Url)) settings.Update(site);
        }

        static void UseSink(AppSettings settings, SmtpSink sink)
        {
            settings.SMTP.Enabled = true;
            settings.SMTP.Host = "localhost";
            settings.SMTP.Port = sink.Port;
            settings.SMTP.SenderAddress = "portal@corp.test";
            // Mono's SmtpClient refuses default credentials, so the sink is reached with custom (empty) ones.
            settings.SMTP.UseDefaultCredentials = false;
        }

        static void RunJob(string name)
        {
            // Runs the job at once instead of waiting for the timer.
            using (SPSite site = new SPSite(Url)) site.WebApplication.JobDefinitions.Single(j => j.Name == name).Execute(Guid.Empty);
        }

        static SPList LogList(SPSite site) { return site.RootWeb.Lists.TryGetList(Globals.LogListTitle); }

        [Fact]
        public void ActivationStoresSettingsCreatesTheLogListAndRecordsTheJobs()
        {
            AppSettings settings = AppSettings.Restore(Url);
            Assert.Equal(Globals.Version.ToString(), settings.Version);
            Assert.Equal(30, settings.LicenseInfo.TrialDaysLeft);
            using (SPSite site = new SPSite(Url))
            {
                Assert.False(LogList(site).AllowDeletion);
                // Notification job first, then the log job.
                Assert.Equal(new[] { Globals.NotificationJobName, Globals.LogJobName }, site.WebApplication.JobDefinitions.Select(j => j.Name));
                Assert.Equal(2, site.GetCatalog(SPListTemplateType.WebPartCatalog).Items.Count);
            }
        }

        [Fact]
        public void DeactivationRemovesTheMenuFeatureGalleryFilesAndAskedForDataAndReactivationKeepsTheInstallationTime()
        {
            // Ten days used; the 20 days left after reactivation show that the installation time
            // survives deactivation.
            ChangeSettings(s => s.LicenseInfo.InstallationTime = DateTime.Now.AddDays(-10));
            using (SPSite site = new SPSite(Url))
            {
                site.Features.Add(Globals.MenuIconFeatureId);
                // Deactivation also removes the menu feature and the gallery files, but keeps the
                // log list unless asked otherwise.
                site.Features.Remove(Globals.FeatureId);
                Assert.Null(site.Features[Globals.MenuIconFeatureId]);
                Assert.Equal(0, site.GetCatalog(SPListTemplateType.WebPartCatalog).Items.Count);
                Assert.NotNull(LogList(site));

                site.Features.Add(Globals.FeatureId);
                Assert.Equal(20, AppSettings.Restore(Url).LicenseInfo.TrialDaysLeft);

                // With this property set to "remove", deactivation also deletes the log list.
                site.RootWeb.Properties["harepoint_installer_removedata_HPC"] = "remove";
                site.RootWeb.Properties.Update();
                site.Features.Remove(Globals.FeatureId);
                Assert.Null(LogList(site));
            }
        }

        [Fact]
        public void TheLogListRefusesFieldChanges()
        {
            using (SPSite site = new SPSite(Url))
            {
                SPList log = LogList(site);
                const string message = "You cannot delete/modify HarePoint Password Change's lists";
                Assert.Equal(message, Assert.Throws<SPException>(() => log.Fields.Add("Extra", SPFieldType.Text, false)).Message);
                Assert.Equal(message, Assert.Throws<SPException>(() => log.Fields["Result"].Update()).Message);
                Assert.Equal(message, Assert.Throws<SPException>(() => log.Fields["Result"].Delete()).Message);
                // After the refused changes the list still has only its three fields.
                Assert.Equal(3, log.Fields.Count());
            }
        }

        [Fact]
        public void TheNotificationJobMailsTheUsersWhosePasswordsExpireOnANotificationDay()
        {
            using (SmtpSink sink = new SmtpSink())
            {
                ChangeSettings(s =>
                {
                    UseSink(s, sink);
                    s.ExpirationNotification.Enabled = true;
                    // Placeholders in brackets; for ann the subject becomes "CORP\ann: expires in
                    // 10 days".
                    s.ExpirationNotification.Subject = "[Domain]\\[Username]: expires in [Days until password expires] days";
                    s.ExpirationNotification.Message = "Dear [DisplayName], go to [PasswordChangeUrl]";
                });
                RunJob(Globals.NotificationJobName);
                // Only ann is mailed: hers is the only password on a notification day.
                Assert.Equal(1, sink.Count);
                Assert.Contains("To: ann@corp.test", sink.Mails);
                Assert.Contains("Subject: CORP\\ann: expires in 10 days", sink.Mails);
                Assert.Contains("Dear Ann Archer, go to http://pwd/_layouts/15/HarePointPasswordChange/UserPage.aspx", sink.Mails);

                // The second run mails ann again, so a filter that includes her gives one more
                // mail. Runs do not skip users already mailed.
                ChangeSettings(s => s.ExpirationNotification.UserFilter = new UserFilter { FilterType = UserFilterType.Include, CommaSeparatedAccounts = "CORP\\ann" });
                RunJob(Globals.NotificationJobName);
                Assert.Equal(2, sink.Count);
            }
        }

        [Fact]
        public void AChangeConfirmationReachesAFormsUser()
        {
            using (SmtpSink sink = new SmtpSink())
            {
                ChangeSettings(s => UseSink(s, sink));
                AppSettings settings = AppSettings.Restore(Url);
                using (SPSite site = new SPSite(Url))
                    EmailUtils.SendEmail(site, site.RootWeb.SiteUsers.Single(u => u.Name == "Fred Fox"), settings.ChangeConfirmation, settings.SMTP, false);
                Assert.Contains("To: fred@corp.test", sink.Mails);
            }
        }

        [Fact]
        public void AnExpiredTrialStopsTheNotifications()
        {
            using (SmtpSink sink = new SmtpSink())
            {
                ChangeSettings(s =>
                {
                    UseSink(s, sink);
                    s.ExpirationNotification.Enabled = true;
                    // 31 days is past the 30-day trial.
                    s.LicenseInfo.InstallationTime = DateTime.Now.AddDays(-31);
                });
                Assert.False(AppSettings.Restore(Url).LicenseInfo.Licensed);
                RunJob(Globals.NotificationJobName);
                Assert.Equal(0, sink.Count);
            }
        }

        [Fact]
        public void LicenceKeysThatNoBinHoldsAreDroppedAndTheTrialDecides()
        {
            // Neither key is held by any bin, so both are dropped and the count is 0.
            var keyed = new LicenseInfo(new[] { "ABCD-1234", "9999" }, Url, DateTime.Now, new string[0]);
            Assert.Empty(keyed.Keys);
            Assert.Equal(0, keyed.Count);

            var info = new LicenseInfo(new string[0], Url, DateTime.Now.AddDays(-29), new string[0]);
            Assert.Equal(LicenseType.None, info.Type);
            Assert.True(info.Licensed);
            // The boundary is day 30: 29 days is still licensed, 30 is not.
            info.InstallationTime = DateTime.Now.AddDays(-30);
            Assert.False(info.Licensed);
        }

        static void AddLogEntries(int count)
        {
            using (SPSite site = new SPSite(Url))
            {
                // The log entries are written for the first site user, Ann Archer.
                SPUser ann = site.RootWeb.SiteUsers[0];
                for (int i = 0; i < count; i++)
                {
                    SPListItem item = LogList(site).Items.Add();
                    item["TimeStamp"] = DateTime.Now;
                    item["User"] = ann;
                    item["Result"] = i % 2 == 0 ? "Success" : "Wrong password";
                    item.Update();
                }
            }
        }

        [Fact]
        public void TheLogJobTrimsTheLogToItsLimits()
        {
            AddLogEntries(5);
            // Five entries cut to the newest three by count.
            ChangeSettings(s => s.LogEntryMaxCount = 3);
            RunJob(Globals.LogJobName);
            using (SPSite site = new SPSite(Url)) Assert.Equal(3, LogList(site).Items.Count);

            // A maximum age of 0 removes everything, even entries written just now.
            ChangeSettings(s => s.LogEntryMaxAge = 0);
            RunJob(Globals.LogJobName);
            using (SPSite site = new SPSite(Url)) Assert.Equal(0, LogList(site).Items.Count);
        }

        [Theory]
        [InlineData(SendLogSummaryPeriod.Daily, -3, 3)]
        [InlineData(SendLogSummaryPeriod.Weekly, -14, 2)]
        [InlineData(SendLogSummaryPeriod.Monthly, -31, 1)]
        public void TheLogJobMailsASummaryForEachPeriodClosedSinceTheLastSend(SendLogSummaryPeriod period, int lastSendDaysAgo, int mails)
        {
            // Daily: last sent 3 days ago, so three closed days give 3 mails.
            DateTime lastSend = DateTime.Today.AddDays(lastSendDaysAgo);
            // Weekly: moved back to a Monday between 14 and 20 days ago, so two whole weeks have
            // closed.
            if (period == SendLogSummaryPeriod.Weekly) while (lastSend.DayOfWeek != DayOfWeek.Monday) lastSend = lastSend.AddDays(-1);
            // Monthly: the first of the previous month, so exactly one month has closed.
            if (period == SendLogSummaryPeriod.Monthly) lastSend = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            AddLogEntries(1);
            using (SmtpSink sink = new SmtpSink())
            {
                ChangeSettings(s =>
                {
                    UseSink(s, sink);
                    s.SendLogSummary = period;
                    s.LastLogSummarySend = lastSend;
                    s.LogSummaryReceivers = new System.Collections.Generic.List<string> { "admin@corp.test" };
                });
                RunJob(Globals.LogJobName);
                Assert.Equal(mails, sink.Count);
                Assert.Contains(string.Format("Subject: HarePoint Password Change {0} Summary", period), sink.Mails);
                // The job moves the last send time forward, so the same periods are not mailed
                // twice.
                Assert.True(AppSettings.Restore(Url).LastLogSummarySend > lastSend);
            }
        }

        [Fact]
        public void AnAttemptWrittenToTheAppLogBecomesALogItem()
        {
            using (SPSite site = new SPSite(Url))
            {
                AppLog.Write(new Attempt(Url, site.RootWeb.SiteUsers[0], "Success"));
                // The app log turns attempts into items asynchronously; waits up to 10 s, checking
                // every 100 ms.
                for (DateTime until = DateTime.Now.AddSeconds(10); LogList(site).Items.Count == 0 && DateTime.Now < until; Thread.Sleep(100)) { }
                SPListItem item = LogList(site).Items[0];
                Assert.Equal("Success", item["Result"]);
                // The User field holds a lookup string that is parsed back into the user.
                Assert.Equal("Ann Archer", ((SPFieldUserValue)((SPFieldUser)item.Fields["User"]).GetFieldValue(item["User"].ToString())).User.Name);
            }
        }
    }
}
