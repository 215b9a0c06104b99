using HarePoint.Diagnostics;
using HarePoint.Extensions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace HarePoint.PasswordChanger
{
    /// <summary>
    /// Timer job for one web application. For each site with the feature active, it trims the
    /// password change log list and mails summaries of each complete period since the last send.
    /// </summary>
    class LogJob : SPJobDefinition
    {
        public LogJob() { }

        public LogJob(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication, server, lockType) { }

        public LogJob(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service, server, lockType) { }

        public override void Execute(Guid targetInstanceId)
        {
            var log = new LogOS("HarePoint Password Change", false);

            var webApp = Parent as SPWebApplication;
            // Each SPSite yielded by Sites is disposed by the using block after use.
            foreach (SPSite spSite in webApp.Sites)
            {
                using (spSite)
                {
                    // Each site's failure is logged and caught, so the other sites are still
                    // processed.
                    try
                    {
                        if (!spSite.Features.Contains(Globals.FeatureId))
                            continue;

                        AppSettings settings = AppSettings.Restore(spSite.Url);
                        SPList logList = spSite.RootWeb.Lists.TryGetList("HarePoint Password Change Log List");
                        if (logList == null)
                        {
                            log.WriteError(string.Format("{0} Can't get access to log list.", spSite.Url));
                            continue;
                        }

                        // Trimming runs before the summary checks, so the log is trimmed even when
                        // summaries are off or no mail route exists.
                        RemoveUnnecessaryEntries(settings, logList);

                        // Skips sending when there is no route for mail: neither the custom SMTP
                        // setting nor a SharePoint outgoing mail server.
                        if (settings.SendLogSummary == SendLogSummaryPeriod.Never || (!settings.SMTP.Enabled && !SPUtility.IsEmailServerSet(spSite.RootWeb)))
                            continue;
                        
                        DateTime lastSend = SendSummaries(spSite.RootWeb, settings, logList);
                        // Saves the start of the current period so the next run reports from
                        // there. When nothing was sent, the old value is saved unchanged.
                        settings.LastLogSummarySend = lastSend;
                        settings.Update(spSite);
                    }
                    catch (Exception e)
                    {
                        log.WriteError(string.Format("{0} Send log summary error.", spSite == null ? "" : spSite.Url), e);
                    }
                }
            }

            log.Write("Summary logs has been sent.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Deletes from index 0 until the count is within LogEntryMaxCount. It then deletes items
        /// whose age in whole days reaches LogEntryMaxAge. Created values that can't be read count
        /// as DateTime.MinValue, so those items are always removed. An item 2.9 days old has Days =
        /// 2.
        /// </summary>
        private void RemoveUnnecessaryEntries(AppSettings settings, SPList logList)
        {
            while (logList.Items.Count > settings.LogEntryMaxCount)
            {
                logList.Items.Delete(0);
            }

            List<int> indexesToDelete = new List<int>();
            for (int i = 0; i < logList.Items.Count; i++)
            {
                DateTime item_created = DateTime.MinValue;
                try
                {
                    item_created = (DateTime)logList.Items[i]["Created"];
                }
                catch { }

                if (DateTime.Now.Subtract(item_created).Days >= settings.LogEntryMaxAge)
                    indexesToDelete.Add(i);
            }

            for (int i = 0; i < indexesToDelete.Count; i++)
            {
                // Example: for indexes 3 and 5, the deletes hit index 3 and then index 4, because
                // the second item has shifted down by one.
                logList.Items.Delete(indexesToDelete[i] - i); //-i because each iteration makes previously observed items to go ahead
            }

            logList.Update();
        }

        private delegate DateTime ChangePoint(DateTime dateTime);

        /// <summary>
        /// Collects period starts from the current one back to LastLogSummarySend, inclusive, and
        /// sends one mail per complete period between them. Example, daily: with last send three
        /// days ago at midnight, the points are today and the three days before. After sorting,
        /// that gives three one-day mails. Returns the start of the current period.
        /// </summary>
        private DateTime SendSummaries(SPWeb spWeb, AppSettings settings, SPList logList)
        {
            ChangePoint Every, Previous;
            switch (settings.SendLogSummary)
            {
                case SendLogSummaryPeriod.Daily:
                    Every = dt => dt.Date;
                    Previous = dt => dt.AddDays(-1).Date;
                    break;

                case SendLogSummaryPeriod.Weekly:
                    Every = dt =>
                    {
                        // Weekly periods start on Monday at midnight.
                        while (dt.DayOfWeek != DayOfWeek.Monday)
                            dt = dt.AddDays(-1);
                        return dt.Date;
                    };
                    Previous = dt => dt.AddDays(-7).Date;
                    break;

                case SendLogSummaryPeriod.Monthly:
                    Every = dt => new DateTime(dt.Year, dt.Month, 1);
                    // Starting from the 1st, AddMonths(-1) always lands on the 1st of the previous
                    // month.
                    Previous = dt => dt.AddMonths(-1).Date;
                    break;

                default:
                    Every = dt => DateTime.MinValue;
                    Previous = dt => DateTime.MinValue;
                    break;
            }

            List<DateTime> timePoints = new List<DateTime>();
            DateTime date = Every(DateTime.Today);

            // This is inclusive, so the period that starts exactly at the last send is still
            // reported.
            while (settings.LastLogSummarySend <= date)
            {
                timePoints.Add(date);
                date = Previous(date);
            }

            // One point means no period has closed since the last send. The stored date is
            // returned unchanged so the next run tries again.
            if (timePoints.Count < 2)
                return settings.LastLogSummarySend;

            // GetLogTables and the mail loop expect the points in ascending order.
            timePoints.Reverse();
            List<string> failedTables, succededTables;
            GetLogTables(logList, timePoints, out failedTables, out succededTables);

            // Mail i covers the range from timePoints[i] up to, but not including, timePoints[i +
            // 1].
            for (int i = 0; i < timePoints.Count - 1; i++)
            {
                string bodyEmail = string.Format("Logs from {0} to {1}", timePoints[i], timePoints[i + 1]);
                if (!string.IsNullOrEmpty(failedTables[i]))
                    bodyEmail += failedTables[i];

                if (!string.IsNullOrEmpty(succededTables[i]))
                    bodyEmail += succededTables[i];

                if (string.IsNullOrEmpty(failedTables[i]) && string.IsNullOrEmpty(succededTables[i]))
                    bodyEmail += "<br/>No activity logged.";

                // The custom SMTP path sends one mail to the whole receiver list. The SharePoint
                // path sends one mail per receiver.
                if (settings.SMTP.Enabled)
                {
                    EmailUtils.SendEmail(
                        spWeb,
                        settings.LogSummaryReceivers,
                        new EmailSettings(
                            string.Format("HarePoint Password Change {0} Summary", settings.SendLogSummary),
                            bodyEmail, true
                        ),
                        settings.SMTP,
                        settings.DisableDebug
                    );
                }
                else
                {
                    foreach (string receiver in settings.LogSummaryReceivers)
                    {
                        SPUtility.SendEmail(
                        spWeb,
                        true,
                        false,
                        receiver,
                        string.Format("HarePoint Password Change {0} Summary", settings.SendLogSummary),
                        bodyEmail
                        );
                    }
                }
            }

            return Every(DateTime.Today);
        }

        private const string failedTableFormat =
            "<table border='1'>" +
                "<caption>Failed change attempts</caption>" +
                "<tr><th>Time Stamp</th><th>User</th><th>Result</th></tr>" +
            "{0}</table>";

        private const string succededTableFormat = "<table border='1'><caption>Succeded changes</caption><tr><th>Time Stamp</th><th>User</th></tr>{0}</table>";

        /// <summary>
        /// Builds one failed table and one succeeded table per period. Items outside the range from
        /// the first point to the last are skipped, and that includes unreadable Created values,
        /// which become MinValue. The cursor moves in both directions, so the list need not be
        /// sorted. A period with no rows gets "" so the caller can detect empty periods.
        /// </summary>
        private void GetLogTables(SPList logList, List<DateTime> timePoints, out List<string> failedTables, out List<string> succededTables)
        {
            List<StringBuilder> failedRows = new List<StringBuilder>();
            List<StringBuilder> succededRows = new List<StringBuilder>();
            for (int i = 0; i < timePoints.Count - 1; i++)
            {
                failedRows.Add(new StringBuilder());
                succededRows.Add(new StringBuilder());
            }

            int currentTimeSpan = 0;
            foreach (SPListItem entry in logList.Items)
            {
                DateTime item_created = DateTime.MinValue;
                try
                {
                    item_created = (DateTime)entry["Created"];
                }
                catch { }

                while (currentTimeSpan > 0 && timePoints[currentTimeSpan] > item_created)
                    currentTimeSpan--; //there are no first timeSpans

                while (currentTimeSpan + 1 < timePoints.Count && item_created >= timePoints[currentTimeSpan + 1])
                    currentTimeSpan++; //there are no last timeSpans

                // Final check of the item against the period range, so items outside every period
                // are skipped.
                if (currentTimeSpan + 1 == timePoints.Count || timePoints[currentTimeSpan] > item_created || item_created >= timePoints[currentTimeSpan + 1])
                    continue; //current item is about late summary mails

                // Only an exact "Success" counts as a success. Every other Result value goes into
                // the failed table.
                if (entry["Result"].ToString() == "Success")
                    succededRows[currentTimeSpan].Append(GetSuccededFormattedString(entry));
                else
                    failedRows[currentTimeSpan].Append(GetFailedFormattedString(entry));
            }

            failedTables = new List<string>();
            for (int i = 0; i < failedRows.Count; i++)
            {
                if (failedRows[i].Length == 0) failedTables.Add("");
                else failedTables.Add(string.Format(failedTableFormat, failedRows[i]));
            }

            succededTables = new List<string>();
            for (int i = 0; i < succededRows.Count; i++)
            {
                if (succededRows[i].Length == 0) succededTables.Add("");
                else succededTables.Add(string.Format(succededTableFormat, succededRows[i]));
            }
        }

        /// <summary>
        /// Turns the User field value into the user's display name for the table row.
        /// </summary>
        private string GetFailedFormattedString(SPListItem entry)
        {
            SPFieldUser spuField = (SPFieldUser)entry.Fields["User"];
            SPUser spUser = ((SPFieldUserValue)spuField.GetFieldValue(entry["User"].ToString())).User;
            return string.Format(
                "<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>",
                entry["TimeStamp"],
                spUser.Name,
                entry["Result"]
            );
        }

        private string GetSuccededFormattedString(SPListItem entry)
        {
            SPFieldUser spuField = (SPFieldUser)entry.Fields["User"];
            SPUser spUser = ((SPFieldUserValue)spuField.GetFieldValue(entry["User"].ToString())).User;
            return string.Format(
                "<tr><td>{0}</td><td>{1}</td></tr>",
                entry["TimeStamp"],
                spUser.Name
            );
        }
    }

}
