using System;
using Microsoft.SharePoint;
using HarePoint.Diagnostics;

namespace HarePoint.PasswordChanger
{
	internal static class AppLog
	{
		/// <summary>
		/// Runs on a new thread so the caller never waits on the list write. Failures end up only
		/// in the event log.
		/// </summary>
		public static void Write(Attempt attempt)
		{
			var thread = new System.Threading.Thread(Write);
			thread.Start(attempt);
		}

		private static void Write(object objAttempt)
		{
			var attempt = objAttempt as Attempt;

			if (attempt == null)
				return;

			try
			{
				SPSecurity.RunWithElevatedPrivileges(() =>
					{
						using(var siteCollection = new SPSite(attempt.SiteCollectionUrl))
						{
							SPList logList = siteCollection.RootWeb.Lists.TryGetList("HarePoint Password Change Log List");
							// With no log list in the root web, the attempt is dropped without any
							// log entry.
							if(logList == null) return;

							SPListItem item = logList.Items.Add();
							item["TimeStamp"] = DateTime.Now;
							// EnsureUser adds the login to the root web if missing, so the User
							// lookup field can be set.
							item["User"] = siteCollection.RootWeb.EnsureUser(attempt.User.LoginName);
							item["Result"] = attempt.Result;
							item.Update();
						}
					});
			}
			catch (Exception e)
			{
				new LogOS("HarePoint Password Change", false).WriteError(String.Format("{0} Can't write the attempt to the log list.", attempt.SiteCollectionUrl), e);
			}
		}
	}
}
