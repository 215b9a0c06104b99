/*
 * An HTTP handler that streams one binary attribute of an Active Directory user as a JPEG
 * response. It reads the attribute name, domain and account name from the query string, looks up
 * the user with at most one result, and writes the attribute's first value. An optional reader
 * account comes from the site's stored settings. When the domain fails the forest check, the
 * search fails or the attribute is empty, the response ends with no body.
 */
using System.Linq;
using System.Web;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Common = HarePoint.PasswordChanger;
using System.DirectoryServices.ActiveDirectory;
using BelreTia.Algorithms;
using Newtonsoft.Json;
using System.Text;
using HarePoint.Extensions;

namespace HarePoint.BusinessCards.Layouts
{
    public class GetADPhoto : IHttpHandler
    {
        public bool IsReusable { get { return false; } }

        /// <summary>
        /// Возвращает фотографию пользователя из AD. Параметры запроса:
        ///  property - аттрибут AD(см. список свойств по ссылке http://msdn.microsoft.com/en-us/library/ms680607.aspx)
        ///  domain - домен в формате AD
        ///  name - имя пользователя в домене, полностью совпадает с полем sAMAccountName
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Buffering keeps the whole image in memory until the response ends, so that a partial
            // write is never flushed.
            context.Response.BufferOutput = true;
            context.Response.ContentType = "image/jpeg";

            string property = context.Request.QueryString["property"];
            string domain = context.Request.QueryString["domain"];
            string name = context.Request.QueryString["name"];
            var settings = AppSettings.Restore(SPContext.Current.Site);

            // The reader's credentials go to a domain of this forest only.
            if (!domain.IsForestDomain())
            {
                // The response ends with the JPEG content type set and an empty body.
                context.Response.End();
                return;
            }

            // With no stored reader credentials, the bind uses the application's own identity.
            using (var rootEntry = Common.Credentials.IsNullOrEmpty(settings.ADReader)
                                       ? new DirectoryEntry("LDAP://" + domain)
                                       : new DirectoryEntry("LDAP://" + domain, settings.ADReader.Login, settings.ADReader.Password))
            using (var searcher = new DirectorySearcher(rootEntry, string.Format("(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(name)), new[] {property}))
            {
                // Only the requested attribute is loaded, and at most one match is taken, because
                // account names are expected to be unique within a domain.
                searcher.SizeLimit = 1;
                searcher.CacheResults = false;
                SearchResult entry = null;
                try
                {
                    // Any search failure is swallowed and treated as "not found".
                    entry = searcher.FindOne();
                }
                catch { }
                // The first value of the attribute is cast straight to a byte array, so the
                // attribute must be binary.
                if (entry != null && entry.Properties[property].Count > 0)
                {
                    var binaryPhoto = (byte[]) entry.Properties[property][0];
                    context.Response.BinaryWrite(binaryPhoto);
                }
            }
            context.Response.End();
        }

        /// <summary>
        /// Escapes the characters that carry meaning in an LDAP filter, so a name cannot change the
        /// filter's structure. For example, "a*(b)" becomes "a\2a\28b\29". A null or empty value is
        /// returned as it is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
