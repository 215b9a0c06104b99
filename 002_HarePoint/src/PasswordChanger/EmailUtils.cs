/*
 * Builds and sends a notification email over SMTP through a chain of SendEmail overloads that
 * narrows down to one that fills a MailMessage. A call for a SharePoint user gets that user's
 * password info, fills the tokens in ApplyPatterns into the object returned by cloning the email
 * settings, and opens a web from the site collection. The SPWeb overload at the end of the chain
 * sets addresses, copies and the certificate check, then sends. The SMTP settings object is shared
 * with the certificate callback, which flags SSL warnings on it.
 */
namespace HarePoint.PasswordChanger
{
    using HarePoint.Diagnostics;
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    internal static class EmailUtils
    {
        /// <summary>
        /// Each address in tos goes to To. Sender and reply-to are set only when their addresses
        /// are non-empty. Carbon-copy addresses go to CC or BCC depending on
        /// emailSettings.CarbonCopy, and nowhere for any other value.
        /// </summary>
        public static void SendEmail(SPWeb spWeb, IEnumerable<string> tos, EmailSettings emailSettings, SMTPSettings smtpSettings,bool DisableDebug)
        {
            using (MailMessage message = new MailMessage())
            {
                if (!smtpSettings.Enabled)
                {
                    // When the given settings are disabled, the parameter itself is replaced, so
                    // the rest of this method, including the callback's isSSLWarning flag, works
                    // on the web application's settings and the caller's object is not flagged.
                    smtpSettings = SMTPSettings.GetWebAppSmtpClient(spWeb);
                }
                foreach (string str in tos)
                {
                    message.To.Add(str);
                }
                if (!string.IsNullOrEmpty(smtpSettings.SenderAddress))
                {
                    message.From = new MailAddress(smtpSettings.SenderAddress, smtpSettings.SenderDisplayName);
                }
                if (!string.IsNullOrEmpty(smtpSettings.ReplyToAddress))
                {
                    message.ReplyTo = new MailAddress(smtpSettings.ReplyToAddress);
                }
                message.Subject = emailSettings.Subject;
                message.Body = emailSettings.Message;
                message.IsBodyHtml = emailSettings.SendMessageInHTML;
                if (emailSettings.CarbonCopy == CarbonCopyType.CC)
                {
                    foreach (string str2 in emailSettings.CarbonCopyAddresses)
                    {
                        message.CC.Add(str2);
                    }
                }
                else if (emailSettings.CarbonCopy == CarbonCopyType.BCC)
                {
                    foreach (string str3 in emailSettings.CarbonCopyAddresses)
                    {
                        message.Bcc.Add(str3);
                    }
                }
                RemoteCertificateValidationCallback callback = null;
                if (callback == null)
                {
                    // Accepts the server certificate only when there are no SSL policy errors;
                    // otherwise it marks the settings, logs their SSLWarning text as an error, and
                    // returns false so the TLS handshake and the send fail.
                    callback = delegate(object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        if (sslPolicyErrors != SslPolicyErrors.None)
                        {
                            smtpSettings.isSSLWarning = true;
                            LogOS oS = new LogOS("HarePoint Password Change",DisableDebug);
                            oS.Write(smtpSettings.SSLWarning, EventLogEntryType.Error);
                        }
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };
                }
                // The callback is stored in the static ServicePointManager property and has to be
                // in place before Send for the TLS check to use it.
                ServicePointManager.ServerCertificateValidationCallback = callback;
                // Send throws on SMTP or certificate failure; the using blocks still dispose the
                // client and the message.
                using (SmtpClient client = smtpSettings.GetSmtpClient())
                {
                    client.Send(message);
                }
            }
        }

        public static void SendEmail(SPSite siteCollection, IEnumerable<string> tos, EmailSettings emailSettings, SMTPSettings smtpSettings, bool DisableDebug)
        {
            using (SPWeb web = siteCollection.OpenWeb())
            {
                SendEmail(web, tos, emailSettings, smtpSettings, DisableDebug);
            }
        }

        public static void SendEmail(SPSite siteCollection, SPUser spUser, EmailSettings emailSettings, SMTPSettings smtpSettings,bool DebugDisabled)
        {
            // Reads the site's possible account types so the User wrapper can resolve the login
            // name and supply password info to the overload below.
            AppSettings appSettings = AppSettings.Restore(siteCollection.Url);
            using (User user = new User(spUser.LoginName, null, null, appSettings.PossibleTypes))
            {
                SendEmail(siteCollection, spUser, user.GetPasswordInfo(), emailSettings, smtpSettings, DebugDisabled);
            }
        }

        public static void SendEmail(SPSite siteCollection, SPUser spUser, PasswordInfo pwdInfo, EmailSettings emailSettings, SMTPSettings smtpSettings,bool DebugDisabled)
        {
            // Tokens are read from emailSettings and written into the object returned by Clone,
            // and the message goes only to the user's Email address.
            EmailSettings target = emailSettings.Clone() as EmailSettings;
            target.Subject = ApplyPatterns(emailSettings.Subject, spUser, pwdInfo, siteCollection);
            target.Message = ApplyPatterns(emailSettings.Message, spUser, pwdInfo, siteCollection);
            target.SendMessageInHTML = emailSettings.SendMessageInHTML;
            SendEmail(siteCollection, new string[] { spUser.Email }, target, smtpSettings,DebugDisabled);
        }

        private static string ApplyPatterns(string str, SPUser spUser, PasswordInfo pwdInfo, SPSite siteCollection)
        {
            // Both the plain and the HTML-encoded form of each date token are replaced, since an
            // HTML editor stores "&" as "&amp;".
            str = str.Replace("[Current Date & Time]", DateTime.Now.ToString(siteCollection.RootWeb.UICulture));
            str = str.Replace("[Current Date &amp; Time]", DateTime.Now.ToString(siteCollection.RootWeb.UICulture));
            // Domain and user name come from a User built from the SharePoint login name, which is
            // disposed right after the two replacements.
            AppSettings appSettings = AppSettings.Restore(siteCollection.Url);
            using (User user = new User(spUser.LoginName, null, null, appSettings.PossibleTypes))
            {
                str = str.Replace("[Domain]", user.Domain);
                str = str.Replace("[Username]", user.Name);
            }
            // Without password info (a forms user) or with TimeSpan.MaxValue (no expiry), the expiry
            // tokens stay in the text as written. Otherwise 14.5 days gives "14", and the date is
            // now plus that span.
            if (pwdInfo != null && pwdInfo.Expiration != TimeSpan.MaxValue)
            {
                str = str.Replace("[Days until password expires]", pwdInfo.Expiration.Days.ToString(siteCollection.RootWeb.UICulture));
                str = str.Replace("[Date & Time password expires]", DateTime.Now.Add(pwdInfo.Expiration).ToString(siteCollection.RootWeb.UICulture));
                str = str.Replace("[Date &amp; Time password expires]", DateTime.Now.Add(pwdInfo.Expiration).ToString(siteCollection.RootWeb.UICulture));
            }
            // string.Replace matches tokens exactly and case-sensitively, so "[displayname]" stays
            // as typed; the change URL is the site collection URL followed by Globals.UserPageUrl.
            str = str.Replace("[DisplayName]", spUser.Name);
            return str.Replace("[PasswordChangeUrl]", siteCollection.Url + Globals.UserPageUrl);
        }
    }
}
