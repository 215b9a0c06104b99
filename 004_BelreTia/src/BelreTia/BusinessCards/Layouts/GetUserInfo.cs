/*
 * Answers a SharePoint HTTP request with a JSON list of users looked up either in Active Directory
 * or in the site's user information list. ProcessRequest reads the numeric type parameter as bit
 * flags, builds the set of properties to return, picks one of four handlers that share one
 * delegate signature, and writes the handler's list, or the message of any exception it throws, as
 * JSON before ending the response. The Active Directory handlers bind to the named domain through
 * GetDirectoryEntry and search with filters built from escaped request values. The SharePoint
 * handlers open the current site and web under elevated privileges and read rows of the user
 * information list. The file also declares a serializable exception type for saving settings.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Web;
using BelreTia.Algorithms;
using HarePoint.PasswordChanger;
using HarePoint.Extensions;
using Microsoft.SharePoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreTia.BusinessCards.Layouts
{
    public class GetUserInfo : IHttpHandler
    {
        /// <summary>
        /// You will need to configure this handler in the Web.config file of your 
        /// web site and register it with IIS before being able to use it. For more information
        /// see the following link: http://go.microsoft.com/?linkid=8101007
        /// </summary>
        public bool IsReusable
        {
            // Returning false makes ASP.NET create a fresh handler for each request rather than
            // pooling one.
            get { return false; }
        }

        /// <summary>
        /// All four handlers match this shape so ProcessRequest can pick one and call it in a
        /// single place; the SharePoint handlers receive the reader credentials but do not use
        /// them.
        /// </summary>
        private delegate List<User> RequestHandlerDelegate(HttpContext context, Set<string> properties, Credentials adReader);

        public void ProcessRequest(HttpContext context)
        {
            // Buffering holds the JSON in memory, so a handler that fails partway leaves no
            // partial array in the output and the catch below can write an error string instead.
            context.Response.BufferOutput = true;
            context.Response.ContentType = "application/json";
            // Settings are restored for the current site on every request; only their ADReader
            // credentials are passed on to the handlers.
            var settings = AppSettings.Restore(SPContext.Current.Site);
            int requestType;
            // A missing or non-numeric type throws here, outside the try below, so the caller gets
            // an error page rather than a JSON message.
            if (!int.TryParse(context.Request["type"], out requestType))
            {
                throw new ArgumentException(string.Format("Unknown request type: {0}", requestType));
            }
            // Bit 4 (include) means the client sent a JSON array of property names; without it the
            // set starts empty and holds only the key property added below.
            var properties = new Set<string>(IsIncludeRequest(requestType)
                    ? JsonConvert.DeserializeObject<IEnumerable<string>>(context.Request["properties"])
                    : new string[0]);
            // Active Directory results are keyed on the account name, so it is always requested;
            // for example type 5 with properties ["mail"] searches for mail and samaccountname.
            if (IsADRequest(requestType) && !properties.Contains("samaccountname"))
            {
                properties.Add("samaccountname");
            }
            // SharePoint handlers read item["Name"] for the login, so that field must be in the
            // view fields.
            if (!IsADRequest(requestType) && !properties.Contains("Name"))
            {
                properties.Add("Name");
            }
            RequestHandlerDelegate requestHandler;
            // Bit 1 picks Active Directory over SharePoint and bit 2 picks a user list over a
            // group, giving four cases: 3 is AD users, 1 is AD group, 2 is SharePoint users, 0 is
            // SharePoint group.
            if (IsADRequest(requestType) && IsUsersRequest(requestType))
            {
                requestHandler = ProcessADUsers;
            }
            else if (IsADRequest(requestType) && !IsUsersRequest(requestType))
            {
                requestHandler = ProcessADGroup;
            }
            else if (!IsADRequest(requestType) && IsUsersRequest(requestType))
            {
                requestHandler = ProcessSPUsers;
            }
            else if (!IsADRequest(requestType) && !IsUsersRequest(requestType))
            {
                requestHandler = ProcessSPGroup;
            }
            else
            {
                throw new ArgumentException(string.Format("Unknown request type: {0}", requestType));
            }
            try
            {
                // On success the client receives a JSON array of users; on any handler exception
                // it receives the message as a single JSON string, so callers must tell the two
                // shapes apart.
                context.Response.Write(JsonConvert.SerializeObject(requestHandler(context, properties, settings.ADReader)));
            }
            catch (Exception ex)
            {
                context.Response.Write(JsonConvert.SerializeObject(ex.Message));
            }
            finally
            {
                // Ending the response in finally ensures that nothing after this handler adds to
                // the JSON already written.
                context.Response.End();
            }
        }

        /// <summary>
        /// Bit 1 set means Active Directory, clear means SharePoint.
        /// </summary>
        private static bool IsADRequest(int requestType)
        {
            return (requestType & 1) == 1;
        }

        /// <summary>
        /// Bit 2 set means a list of named users, clear means the members of one group.
        /// </summary>
        private static bool IsUsersRequest(int requestType)
        {
            return (requestType & 2) == 2;
        }

        /// <summary>
        /// Bit 4 set means the request carries a properties JSON array.
        /// </summary>
        private static bool IsIncludeRequest(int requestType)
        {
            return (requestType & 4) == 4;
        }

        /// <summary>
        /// Looks up each comma-separated account name from the names parameter in one subtree
        /// search of the domain and returns one User per hit, with the login formatted as
        /// domain\account.
        /// </summary>
        private static List<User> ProcessADUsers(HttpContext context, Set<string> properties, Credentials adReader)
        {
            var domain = context.Request["domain"];
            var login = context.Request["names"].Split(',');
            using (var directoryEntry = GetDirectoryEntry(domain, adReader))
            {
                if (directoryEntry == null)
                {
                    throw new ActiveDirectoryObjectNotFoundException(string.Format("Domain {0} not found", domain));
                }
                // The filter ANDs person objects with an OR of account names, e.g. names "a,b"
                // gives (|(sAMAccountName=a)(sAMAccountName=b)); PageSize 1000 turns on paged
                // results so large result sets are not cut off at the server limit, and referrals
                // to other servers are not followed.
                using (var searcher = new DirectorySearcher(directoryEntry,
                                                            string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})",
                                                                          CreateOrFilter("sAMAccountName", login)),
                                                            properties.ToArray(),
                                                            SearchScope.Subtree) { CacheResults = false, ReferralChasing = ReferralChasingOption.None, PageSize = 1000 })
                {
                    var users = new List<User>();
                    using (var results = searcher.FindAll())
                    {
                        // A result that throws a COMException while its properties are read is
                        // skipped, so one bad entry does not fail the whole request.
                        foreach (SearchResult result in results)
                        {
                            try
                            {
                                var login2 = string.Format(@"{0}\{1}", domain, result.Properties["sAMAccountName"][0]);
                                var user = new User(login2);
                                user.AddADProperties(result.Properties, properties);
                                users.Add(user);
                            }
                            catch (COMException)
                            {
                            }
                        }
                    }
                    return users;
                }
            }
        }

        /// <summary>
        /// Resolves a group by account name, then lists its members that are person objects,
        /// returning an empty list when no group matches.
        /// </summary>
        private static List<User> ProcessADGroup(HttpContext context, Set<string> properties, Credentials adReader)
        {
            var domain = context.Request["domain"];
            var group = context.Request["group"];
            using (var directoryEntry = GetDirectoryEntry(domain, adReader))
            {
                if (directoryEntry == null)
                {
                    throw new ActiveDirectoryObjectNotFoundException(string.Format("Domain {0} not found", domain));
                }
                // The first search only needs the group's path, so it loads no properties and
                // stops after one hit.
                using (var searcher = new DirectorySearcher(directoryEntry,
                                                            string.Format("(&(objectClass=group)(objectCategory=group)(sAMAccountName={0}))", EscapeLdapFilterValue(group)),
                                                            new string[0],
                                                            SearchScope.Subtree) { SizeLimit = 1, CacheResults = false, ReferralChasing = ReferralChasingOption.None })
                {

                    var result = searcher.FindOne();
                    if (result == null)
                    {
                        return new List<User>();
                    }
                    // An attribute scope query over "member" requires Base scope on the group
                    // entry; it then returns the objects that the group's member values point to,
                    // filtered to persons.
                    using (var directoryEntry2 = result.GetDirectoryEntry())
                    {
                        using (var searcher2 = new DirectorySearcher(directoryEntry2,
                                                                     string.Format(
                                                                         "(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))"),
                                                                     properties.ToArray(),
                                                                     SearchScope.Base) { AttributeScopeQuery = "member", CacheResults = false, ReferralChasing = ReferralChasingOption.None, PageSize = 1000 })
                        {
                            var users = new List<User>();
                            using (var results = searcher2.FindAll())
                            {
                                foreach (SearchResult result2 in results)
                                {
                                    try
                                    {
                                        // Member results get the requested domain in their login
                                        // even if the member's entry is found elsewhere.
                                        var login2 = string.Format(@"{0}\{1}", domain, result2.Properties["sAMAccountName"][0]);
                                        var user = new User(login2);
                                        user.AddADProperties(result2.Properties, properties);
                                        users.Add(user);
                                    }
                                    catch (COMException)
                                    {
                                    }
                                }
                            }
                            return users;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds rows in the site user information list whose Name contains any of the
        /// comma-separated names, reading only the requested fields.
        /// </summary>
        private static List<User> ProcessSPUsers(HttpContext context, Set<string> properties, Credentials adReader)
        {
            var userNames = context.Request["names"].Split(',');
            var users = new List<User>();
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // Only a site and web opened here run with the elevated identity; the context's keep the caller's.
                using (var site = new SPSite(SPContext.Current.Site.ID))
                using (var web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    var list = web.SiteUserInfoList;
                    var query = new SPQuery
                    {
                        Query = CreateSPQueryString("Or", "Contains", "Name", "Text", userNames),
                        ViewFields = CreateViewFieldsString(properties)
                    };
                    var items = list.GetItems(query);
                    foreach (SPListItem item in items)
                    {
                        var login = item["Name"].ToString();
                        // The Contains query over-matches, so rows are kept only when the login
                        // ends with a requested name; e.g. "bob" matches domain\bobby in the query
                        // but is dropped here.
                        if (userNames.Any(x => login.EndsWith(x, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // For a login with a backslash, the text after the last '|' is kept;
                            // with no '|', LastIndexOf gives -1, so the start index is 0 and the
                            // whole login is kept.
                            if (login.Contains('\\'))
                            {
                                login = login.Substring(login.LastIndexOf('|') + 1);
                            }
                            var user = new User(login);
                            user.AddSPProperties(item, properties);
                            users.Add(user);
                        }
                    }
                }
            });
            return users;
        }

        /// <summary>
        /// Returns the members of a named SharePoint group with fields from their user information
        /// list rows; an unknown group yields an empty list.
        /// </summary>
        private static List<User> ProcessSPGroup(HttpContext context, Set<string> properties, Credentials adReader)
        {
            var groupName = context.Request["group"];
            var users = new List<User>();
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var site = new SPSite(SPContext.Current.Site.ID))
                using (var web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    var group = web.TryGetGroup(groupName);
                    if (group == null)
                    {
                        // Returning ends only the elevated lambda, so the method returns the list
                        // still empty.
                        return;
                    }
                    SPList list = web.SiteUserInfoList;
                    foreach (SPUser member in group.Users)
                    {
                        var login = member.LoginName;
                        if (login.Contains('\\'))
                        {
                            login = login.Substring(login.LastIndexOf('|') + 1);
                        }
                        var user = new User(login);
                        // Each member's row is fetched by user ID with only the requested fields,
                        // one list read per member.
                        user.AddSPProperties(list.GetItemByIdSelectedFields(member.ID, properties.ToArray()), properties);
                        users.Add(user);
                    }
                }
            });
            return users;
        }

        /// <summary>
        /// Builds a CAML Where clause that chains all values with the given logic; for values a,b,c
        /// it writes two opening Or tags, then Contains a, Contains b, a closing Or, Contains c, a
        /// closing Or, nesting pairs as CAML requires.
        /// </summary>
        private static string CreateSPQueryString(string logic, string comparison, string fieldName, string valueType, IEnumerable<string> values)
        {
            var result = new StringBuilder("<Where>");
            var count = values.Count();
            // n values need n-1 logic elements; with one value no logic element is written, and
            // with none the result is an empty Where.
            for (var i = 0; i < count - 1; i++)
            {
                result.Append('<').Append(logic).Append('>');
            }
            var first = true;
            foreach (var s in values)
            {
                result.Append('<').Append(comparison).Append("><FieldRef Name=\"").Append(fieldName).Append("\"/>")
                      .Append("<Value Type=\"").Append(valueType).Append("\">").Append(SecurityElement.Escape(s)).Append("</Value></")
                      .Append(comparison).Append('>');
                // A logic element is closed after every value except the first, matching the
                // opening tags written above.
                if (!first)
                {
                    result.Append("</").Append(logic).Append('>');
                }
                first = false;
            }
            result.Append("</Where>");
            return result.ToString();
        }

        /// <summary>
        /// Produces the FieldRef list for SPQuery.ViewFields, escaping each property name for XML.
        /// </summary>
        private static string CreateViewFieldsString(IEnumerable<string> properties)
        {
            var result = new StringBuilder();
            foreach (var p in properties)
            {
                result.Append("<FieldRef Name=\"").Append(SecurityElement.Escape(p)).Append("\"/>");
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns a bound directory entry for the named domain, or null when the domain check
        /// fails or the bound object is null; callers turn null into an
        /// ActiveDirectoryObjectNotFoundException.
        /// </summary>
        private static DirectoryEntry GetDirectoryEntry(string dn, Credentials creds)
        {
            // The reader's credentials go to a domain of this forest only.
            if (!dn.IsForestDomain())
            {
                return null;
            }
            // Without reader credentials, null login and password make the bind use the current
            // security context.
            var dirEntry = Credentials.IsNullOrEmpty(creds) ? new DirectoryEntry(string.Format("LDAP://{0}", dn), null, null, AuthenticationTypes.Secure) : new DirectoryEntry(string.Format("LDAP://{0}", dn), creds.Login, creds.Password, AuthenticationTypes.Secure);
            try
            {
                // Reading NativeObject forces the bind now, so failures to reach or authenticate
                // to the domain surface here rather than in the later search.
                return (dirEntry.NativeObject != null ? dirEntry : null);
            }
            catch
            {
                // The entry is disposed before rethrowing because the caller never receives it to
                // dispose.
                dirEntry.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a single equality clause for one value and an OR of clauses for several; an
        /// empty or null sequence throws.
        /// </summary>
        private static string CreateOrFilter(string attrName, IEnumerable<string> values)
        {
            if (values == null || !values.Any())
            {
                throw new ArgumentException("Cannot create 'or' LDAP filter from zero arguments.");
            }

            if (values.Count() == 1)
            {
                return string.Format("({0}={1})", attrName, EscapeLdapFilterValue(values.First()));
            }
            
            var filter = new StringBuilder("(|");
            foreach (var val in values)
            {
                filter.Append('(').Append(attrName).Append('=').Append(EscapeLdapFilterValue(val)).Append(')');
            }
            filter.Append(')');
            return filter.ToString();

        }

        /// <summary>
        /// Replaces LDAP filter special characters with a backslash and their two-digit hex code,
        /// e.g. "a*b" becomes "a\2ab", so request values cannot change the filter's structure; null
        /// passes through as null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            var result = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': result.Append(@"\5c"); break;
                    case '*': result.Append(@"\2a"); break;
                    case '(': result.Append(@"\28"); break;
                    case ')': result.Append(@"\29"); break;
                    case '\0': result.Append(@"\00"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// The protected constructor and the attribute let the exception be serialized across
    /// boundaries, following the standard exception pattern.
    /// </summary>
    [Serializable]
    public class SaveSettingsException : ApplicationException
    {
        public SaveSettingsException()
        {
        }
        public SaveSettingsException(string message) : base(message)
        {
        }
        public SaveSettingsException(string message, Exception inner) : base(message, inner)
        {
        }
        protected SaveSettingsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
