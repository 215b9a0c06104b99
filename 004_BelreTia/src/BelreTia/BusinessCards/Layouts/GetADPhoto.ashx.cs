/*
 * HTTP handler that returns one binary attribute, served as a JPEG, of an Active Directory user.
 * It reads the attribute name, domain and account name from the query string and restores
 * `AppSettings` for the current site. The request ends with an empty body unless the domain
 * belongs to the forest. It binds with the configured reader credentials if any are set, and
 * otherwise without explicit credentials. It then searches for a person by sAMAccountName, loads
 * only the requested attribute, and writes its first value. Any search failure or missing value
 * also yields an empty body.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using HarePoint.PasswordChanger;
using HarePoint.Extensions;
using Microsoft.SharePoint;

namespace BelreTia.BusinessCards.Layouts
{
    /// <summary>
    /// AD photo from AD user account
    /// </summary>
    public class GetADPhoto : IHttpHandler
    {
        /// <summary>
        /// False makes ASP.NET use a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.BufferOutput = true;
            // Set before any checks, so even an empty response is labelled image/jpeg.
            context.Response.ContentType = "image/jpeg";

            // 1.
            // Resolve name

            String property = context.Request.QueryString["property"];
            String domain = context.Request.QueryString["domain"];
            String name = context.Request.QueryString["name"];

            // Read before the domain check because its `ADReader` credentials decide how the
            // directory binding is made.
            AppSettings settings = AppSettings.Restore(SPContext.Current.Site);

            // The reader's credentials go to a domain of this forest only.
            if (!domain.IsForestDomain())
            {
                // Ends the response with no body for any domain outside the forest.
                context.Response.End();
                return;
            }
            
            // 2.
            // Get photo

            using (var entry = (Credentials.IsNullOrEmpty(settings.ADReader)) ? new System.DirectoryServices.DirectoryEntry("LDAP://" + domain) : new System.DirectoryServices.DirectoryEntry("LDAP://" + domain, settings.ADReader.Login, settings.ADReader.Password))
            using (var searcher =
                new System.DirectoryServices.DirectorySearcher(entry, String.Format("(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(name)), new String[] { property }, System.DirectoryServices.SearchScope.Subtree))
            {
                // Together with `FindOne`, this returns at most the first matching account.
                searcher.SizeLimit = 1;
                searcher.CacheResults = false;
                System.DirectoryServices.SearchResult resultByName = null;
                try
                {
                    // Search exceptions are swallowed; the result stays null and the response ends
                    // empty.
                    resultByName = searcher.FindOne();
                }
                catch { }

                // 3.
                // Return it!

                if (resultByName != null && resultByName.Properties[property].Count > 0)
                {
                    // The first attribute value is cast to `byte[]`, so a non-binary attribute
                    // throws `InvalidCastException` here.
                    byte[] image = (byte[])resultByName.Properties[property][0];

                    context.Response.BinaryWrite(image);
                }
            }
            context.Response.End();
        }

        /// <summary>
        /// Escapes backslash, *, (, ) and NUL as a backslash followed by two hex digits, so the
        /// account name cannot change the filter's structure; for example "a*b" becomes "a\2ab".
        /// Each character is handled once, so an inserted backslash is never escaped again. A null
        /// or empty value is returned unchanged.
        /// </summary>
        private static String EscapeLdapFilterValue(String value)
        {
            if (String.IsNullOrEmpty(value))
                return value;

            var escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }
    }
}
