// Stand-in for SPSecurity, SPUtility (mail through the farm's outgoing mail server) and the
// Microsoft.SharePoint.Security namespace.
using System;
using System.Globalization;
using System.Net.Mail;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>Runs the code; the stand-in has no other identity to switch to.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }
}

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class SharePointPermissionAttribute : Attribute { }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static bool IsEmailServerSet(SPWeb web) { return web.Site.WebApplication.OutboundMailServiceInstance != null; }

        /// <summary>Sends a mail through the web application's outgoing mail server (SMTP, port 25).</summary>
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            SPWebApplication webApplication = web.Site.WebApplication;
            if (webApplication.OutboundMailServiceInstance == null) return false;
            string body = fHtmlEncode ? HttpUtility.HtmlEncode(htmlBody) : htmlBody;
            using (var message = new MailMessage(webApplication.OutboundMailSenderAddress, to, subject, fAppendHtmlTag ? "<html><body>" + body + "</body></html>" : body))
            {
                message.IsBodyHtml = true;
                if (!string.IsNullOrEmpty(webApplication.OutboundMailReplyToAddress)) message.ReplyToList.Add(webApplication.OutboundMailReplyToAddress);
                new SmtpClient(webApplication.OutboundMailServiceInstance.Server.Address, 25).Send(message);
            }
            return true;
        }

        /// <summary>A "$Resources:key" string from the global resource file of that name.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            return (string)HttpContext.GetGlobalResourceObject(defaultResourceFile, source.Replace("$Resources:", ""), new CultureInfo((int)language));
        }
    }
}
