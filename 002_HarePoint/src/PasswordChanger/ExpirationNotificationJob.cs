using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using HarePoint.Extensions;
using HarePoint.Diagnostics;

namespace HarePoint.PasswordChanger
{
	internal class ExpirationNotificationJob : SPJobDefinition
	{
		public ExpirationNotificationJob() {}

		public ExpirationNotificationJob(string name, SPWebApplication webApplication, SPServer server,
		                                 SPJobLockType lockType)
			: base(name, webApplication, server, lockType) {}

		public ExpirationNotificationJob(string name, SPService service, SPServer server, SPJobLockType lockType)
			: base(name, service, server, lockType) {}

		public override void Execute(Guid targetInstanceId)
		{
			var webApplication = Parent as SPWebApplication;
			LogOS eventLog = new LogOS("HarePoint Password Change", false);
			bool debugEnabled = false;

			var activeSiteCollections = new List<SPSite>();
			var inactiveSiteCollections = new List<SPSite>();

			// Enumerated site objects are disposed here. Sites kept for the second pass are
			// reopened by ID and disposed in that loop.
			foreach(SPSite siteCollection in webApplication.Sites)
			{
				using(siteCollection)
				{
					try 
					{
						if (!siteCollection.Features.Contains(Globals.FeatureId)) continue;
						AppSettings settings = AppSettings.Restore(siteCollection.Url);

						if (!settings.DisableDebug)
							eventLog.Write("Getting settings...", System.Diagnostics.EventLogEntryType.Information);

						// Skips unlicensed or disabled sites, and sites with neither custom SMTP
						// nor an outgoing mail server set in SharePoint.
						if (!settings.LicenseInfo.Licensed
						    || !settings.ExpirationNotification.Enabled
						    || (!settings.SMTP.Enabled && !SPUtility.IsEmailServerSet(siteCollection.RootWeb))) continue; //not verify if enhanced email is not configured

						if (settings.ExpirationNotification.Optional)
							inactiveSiteCollections.Add(new SPSite(siteCollection.ID));
						else
							activeSiteCollections.Add(new SPSite(siteCollection.ID));
					}
					catch (Exception e)
					{
						eventLog = new LogOS("HarePoint Password Change", false);
						eventLog.WriteError(
							String.Format("{0} Can't get information from Active Directory.", siteCollection == null ? "" : siteCollection.Url), e);
					}
				}
			}

			var notifiedUsers = new HashSet<string>();
			// Mandatory sites come first, so their users are mailed regardless. The optional sites
			// that follow skip anyone already in notifiedUsers.
			foreach (SPSite siteCollection in activeSiteCollections.Concat(inactiveSiteCollections))
			{
				using (siteCollection)
				{
					try
					{
						AppSettings settings = AppSettings.Restore(siteCollection.Url);

						// debugEnabled becomes true when any processed site has DisableDebug set.
						// It feeds the final summary log.
						if (settings.DisableDebug)
							debugEnabled = true;

						eventLog = new LogOS("HarePoint Password Change", settings.DisableDebug);

						if (!settings.DisableDebug)
							eventLog.Write("Getting password info for each user...", System.Diagnostics.EventLogEntryType.Information);

						// Returns null when the user is filtered out or the directory lookup
						// fails. The query drops those users.
						Func<SPUser, PasswordInfo> getPwdInfo = delegate(SPUser spUser)
						{
							using (var user = new User(spUser.LoginName, null, settings.ActiveDirectoryUser, settings.PossibleTypes))
							{
								try
								{
	                                if ((settings.ExpirationNotification.UserFilter.FilterType == UserFilterType.Inherited
	                                     && settings.UserFilter.Filter(spUser, user))
	                                    || (settings.ExpirationNotification.UserFilter.FilterType != UserFilterType.Inherited
	                                        && settings.ExpirationNotification.UserFilter.Filter(spUser, user)))
	                                    return user.GetPasswordInfo();
								}
								catch (Exception e)
								{
									eventLog.WriteError(
										String.Format("{0} Can't get information from Active Directory about {1}.",
										           siteCollection.Url, spUser.LoginName), e);
								}
								return null;
							}
						};

						// The query is lazy: directory lookups happen during the foreach below.
						// Users with no email, domain groups and logins without a backslash (not
						// DOMAIN\name) are never looked up.
						var notificationsToSend = from SPUser spUser in siteCollection.RootWeb.SiteUsers
						                          where
						                          	!spUser.IsDomainGroup
						                          	&& !string.IsNullOrEmpty(spUser.Email) //user has email
						                          	&& spUser.LoginName.Contains('\\')
						                          	&& (!settings.ExpirationNotification.Optional || !notifiedUsers.Contains(spUser.LoginName)) //hasn't recieved a notification in the other site collection
						                          select new { spUser, pwdInfo = getPwdInfo(spUser) } into tuple
						                          where
						                          	tuple.pwdInfo != null
						                          	&& tuple.pwdInfo.Enabled
						                          	&& tuple.pwdInfo.Expiration != TimeSpan.Zero
						                          	&&
						                          	(tuple.pwdInfo.Expiration.Days == settings.ExpirationNotification.First
						                          	 ||
						                          	 tuple.pwdInfo.Expiration.Days ==
						                          	 settings.ExpirationNotification.Second
						                          	 ||
						                          	 tuple.pwdInfo.Expiration.Days <=
						                          	 settings.ExpirationNotification.EveryDay)
						                          select new { tuple.spUser, tuple.pwdInfo };

						foreach (var pair in notificationsToSend)
						{
							try
							{
								if (!settings.DisableDebug)
									eventLog.Write(
										String.Format("Sending email to user...{0} {1}", pair.spUser.LoginName, pair.spUser.LoginName),
										System.Diagnostics.EventLogEntryType.Information);

							    EmailUtils.SendEmail(siteCollection, pair.spUser, pair.pwdInfo, settings.ExpirationNotification, settings.SMTP, settings.DisableDebug);
								// Recorded only after a successful send, so a failed user can
								// still be mailed from an optional site later in the run.
								notifiedUsers.Add(pair.spUser.LoginName);
								// Spaces consecutive sends 25 ms apart.
								Thread.Sleep(25);
							}
							catch (Exception e)
							{
								eventLog.WriteError(
									string.Format("{0} Can't send notification e-mail for {1} to {2}.", siteCollection.Url,
									              pair.spUser.LoginName, pair.spUser.Email), e);
							}
						}
					}
					catch (Exception e)
					{
						eventLog = new LogOS("HarePoint Password Change", false);
						eventLog.WriteError(String.Format("{0} Send notifications job error(can't get site users).", siteCollection == null ? "" : siteCollection.Url), e);
					}
				}
			}

			// Written once per run, after all sites, even when nothing was sent.
			eventLog = new LogOS("HarePoint Password Change", debugEnabled);
			eventLog.Write(Globals.GetLocalizedString("NotificationJobNSent"), System.Diagnostics.EventLogEntryType.Information);
		}
	}
}
