/*
 * An HTTP handler that returns user records as JSON, from either Active Directory or the
 * SharePoint site user list. The bits of the "type" parameter choose the source and whether a list
 * of names or a group is looked up. One of four handler methods is picked through a shared
 * delegate signature. Each handler builds User objects from the attributes or fields requested,
 * plus a mandatory login attribute that is always added. Any exception from a handler is returned
 * as a JSON string instead of an array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using HarePoint.PasswordChanger;
using HarePoint.Extensions;
using Microsoft.SharePoint;
using Newtonsoft.Json;
using Delegate = System.Delegate;
using System.DirectoryServices;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security;
using BelreTia.Algorithms;
using Error = System.Tuple<string, string>;

namespace HarePoint.BusinessCards.Layouts
{
    public class GetUserInfo : IHttpHandler
    {
        public bool IsReusable { get { return false; } }

        /// <summary>
        /// The common signature shared by the four lookup methods, so that ProcessRequest can pick
        /// one and call it once.
        /// </summary>
        delegate List<User> RequestHandlerDelegate(HttpContext context, Set<string> properties, Credentials adReader);

        public void ProcessRequest(HttpContext context)
        {
            context.Response.BufferOutput = true;
            context.Response.ContentType = "application/json";

            var settings = AppSettings.Restore(SPContext.Current.Site);
            int requestType;
            // When parsing fails, requestType is left at 0, so the error message reports 0 rather
            // than the raw input.
            if (!int.TryParse(context.Request["type"], out requestType))
            {
                throw new ArgumentException(string.Format("Unknown request type: {0}", requestType));
            }

            // The "properties" parameter is parsed only when bit 4 is set, and it must then be a
            // JSON array of strings. Otherwise the set starts empty and holds only the login
            // attribute added below.
            Set<string> properties = new Set<string>(IsIncludeRequest(requestType) ? JsonConvert.DeserializeObject<IEnumerable<string>>(context.Request["properties"]) : new string[0]);
            // AD handlers read sAMAccountName to build each login, so it is always requested from
            // the directory.
            if (IsADRequest(requestType) && !properties.Contains("samaccountname"))
                properties.Add("samaccountname");
            // SharePoint handlers read the "Name" field for the login, so it is always among the
            // view fields.
            if (!IsADRequest(requestType) && !properties.Contains("Name"))
                properties.Add("Name");
            RequestHandlerDelegate requestHandler;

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
                // The serialized List<User> becomes a JSON array.
                context.Response.Write(JsonConvert.SerializeObject(requestHandler(context, properties, settings.ADReader)));
            }
            catch (Exception error)
            {
                // A failure produces a JSON string holding the exception message, so the client
                // has to tell a string apart from an array.
                context.Response.Write(JsonConvert.SerializeObject(error.Message));
            }
            finally
            {
                // This ends the response even after an error, so nothing else is written after the
                // JSON.
                context.Response.End();
            }
        }

        /// <summary>
        /// Bit 1 selects Active Directory, and a clear bit selects SharePoint. For example, type 7
        /// means AD users with extra properties, and type 0 means a SharePoint group with only
        /// "Name".
        /// </summary>
        private static bool IsADRequest(int requestType)
        {
            return (requestType & 1) == 1;
        }

        /// <summary>
        /// Bit 2 selects a list of user names, and a clear bit selects a single group.
        /// </summary>
        private static bool IsUsersRequest(int requestType)
        {
            return (requestType & 2) == 2;
        }

        /// <summary>
        /// Bit 4 means the request carries a "properties" JSON array.
        /// </summary>
        private static bool IsIncludeRequest(int requestType)
        {
            return (requestType & 4) == 4;
        }

        /// <summary>
        /// Looks up the comma-separated account names in "names" within one domain, using a single
        /// OR filter.
        /// </summary>
        private static List<User> ProcessADUsers(HttpContext context, Set<string> properties, Credentials adReader)
        {
            string domain = context.Request["domain"];
            // Split always yields at least one element, so CreateOrFilter receives at least one
            // value. An empty "names" gives one empty name.
            var loginNames = context.Request["names"].Split(',');

            using (var entry = GetDirectoryEntry(domain, adReader))
            {
                // GetDirectoryEntry returns null for a domain outside the forest or an entry that
                // does not bind.
                if (entry == null) throw new ActiveDirectoryObjectNotFoundException(string.Format("Domain {0} not found", domain));

                using(var searcher = new DirectorySearcher
                    (entry,
                     string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)){0})", CreateOrFilter("sAMAccountName", loginNames)),
                     properties.ToArray(), SearchScope.Subtree)
                {
                    // A PageSize makes the search paged, so results past the server's per-query
                    // limit are still returned.
                    CacheResults = false,
                    ReferralChasing = ReferralChasingOption.None,
                    PageSize = 1000
                })
                using (var results = searcher.FindAll())
                {
                    var users = new List<User>();
                    foreach (SearchResult res in results)
                    {
                        try
                        {
                            // The login is formed as "domain\account". For example, domain "CORP"
                            // and account "jdoe" give "CORP\jdoe".
                            string loginName = string.Format(@"{0}\{1}", domain, res.Properties["sAMAccountName"][0]);
                            var user = new User(loginName);
                            user.AddADProperties(res.Properties, properties);
                            users.Add(user);
                        }
                        catch (COMException)
                        {
                            // An entry that raises a COMException while its properties are read is
                            // skipped, and the rest are kept.
                            continue;
                        }
                    }

                    return users;
                }
            }
        }

        /// <summary>
        /// Finds the group named in "group" in one domain, then returns its enabled user members.
        /// </summary>
        private static List<User> ProcessADGroup(HttpContext context, Set<string> properties, Credentials adReader)
        {
            string domain = context.Request["domain"];
            string groupName = context.Request["group"];

            using (var entry = GetDirectoryEntry(domain, adReader))
            {
                if (entry == null) throw new ActiveDirectoryObjectNotFoundException(string.Format("Domain {0} not found", domain));

                using (var searcher = new DirectorySearcher
                    (entry, string.Format("(&(objectClass=group)(objectCategory=group)(sAMAccountName={0}))", EscapeLdapFilterValue(groupName)),
                     new string[] { }, SearchScope.Subtree)
                {
                    SizeLimit = 1,
                    CacheResults = false,
                    ReferralChasing = ReferralChasingOption.None
                })
                {
                    SearchResult grpRes = searcher.FindOne();
                    // An unknown group yields an empty list rather than an error.
                    if (grpRes == null)
                        return new List<User>();

                    // With AttributeScopeQuery set to "member" and Base scope, the search runs
                    // over the objects listed in the group's member attribute. The user filter
                    // then drops disabled accounts and members that are not users.
                    using (DirectoryEntry grpEntry = grpRes.GetDirectoryEntry())
                    using (var userSch = new DirectorySearcher
                        (grpEntry, string.Format("(&(objectClass=user)(objectCategory=person)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))"),
                         properties.ToArray(), SearchScope.Base)
                    {
                        AttributeScopeQuery = "member",
                        CacheResults = false,
                        ReferralChasing = ReferralChasingOption.None,
                        PageSize = 1000
                    })
                    using (var results = userSch.FindAll())
                    {
                        var users = new List<User>();
                        foreach (SearchResult res in results)
                        {
                            try
                            {
                                string loginName = string.Format(@"{0}\{1}", domain, res.Properties["sAMAccountName"][0]);
                                var user = new User(loginName);
                                user.AddADProperties(res.Properties, properties);
                                users.Add(user);
                            }
                            catch (COMException)
                            {
                                continue;
                            }
                        }
                        return users;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the comma-separated names in "names" in the site user information list, with
        /// elevated privileges.
        /// </summary>
        private static List<User> ProcessSPUsers(HttpContext context, Set<string> properties, Credentials adReader)
        {
            string[] userNames = context.Request["names"].Split(',');
            var users = new List<User>();

            // Elevation lets the site user list be read whatever the caller's own rights.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPList list = SPContext.Current.Web.SiteUserInfoList;

                var query = new SPQuery
                {
                    Query = CreateSPQueryString("Or", "Contains", "Name", "Text", userNames),
                    ViewFields = CreateViewFieldsString(properties),
                    ViewFieldsOnly = true
                };

                SPListItemCollection foundItems = list.GetItems(query);
                foreach (SPListItem item in foundItems)
                {
                    string login = item["Name"].ToString();
                    // Contains also matches names in the middle of a login, so only logins ending
                    // with a requested name, ignoring case, are kept.
                    if (!userNames.Any(x => login.EndsWith(x, StringComparison.InvariantCultureIgnoreCase))) { continue; }

                    // For a claims login such as "i:0#.w|corp\jdoe", the part after the last '|'
                    // is kept, giving "corp\jdoe". With no '|', LastIndexOf returns -1 and the
                    // whole login stays.
                    if (login.Contains('\\'))
                        login = login.Substring(login.LastIndexOf('|') + 1);

                    var user = new User(login);
                    user.AddSPProperties(item, properties);
                    users.Add(user);
                }
            });

            return users;
        }

        /// <summary>
        /// Returns the members of a SharePoint group in the current web, reading each member's
        /// fields from the site user list under elevation. A missing group gives an empty list.
        /// </summary>
        private static List<User> ProcessSPGroup(HttpContext context, Set<string> properties, Credentials adReader)
        {
            string groupName = context.Request["group"];
            var users = new List<User>();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                var group = SPContext.Current.Web.TryGetGroup(groupName);
                if (group == null) { return; }
                var list = SPContext.Current.Web.SiteUserInfoList;
                foreach (SPUser member in group.Users)
                {
                    string login = member.LoginName;
                    if (login.Contains('\\'))
                        login = login.Substring(login.LastIndexOf('|') + 1);
                    var user = new User(login);
                    // Each member's list item is fetched by user ID with only the requested
                    // fields.
                    user.AddSPProperties(list.GetItemByIdSelectedFields(member.ID, properties.ToArray()), properties);
                    users.Add(user);
                }
            });
            return users;
        }

        /// <summary>
        /// Builds a CAML Where clause that joins one comparison per value with nested binary
        /// operators. For values a, b and c, two opening Or tags are written first, then a, then b
        /// followed by a closing tag, then c followed by a closing tag: &lt;Or&gt;&lt;Or&gt;a
        /// b&lt;/Or&gt; c&lt;/Or&gt;. A single value gets no operator, and no values give an empty
        /// Where.
        /// </summary>
        private static string CreateSPQueryString(string logic, string comparison, string fieldName, string valueType, IEnumerable<string> values)
        {
            var sb = new StringBuilder("<Where>");
            int valuesCount = values.Count();
            for (int i = 0; i < valuesCount - 1; i++)
            {
                sb.Append('<').Append(logic).Append('>');
            }

            bool first = true;
            foreach (string value in values)
            {
                sb.Append('<').Append(comparison).Append("><FieldRef Name=\"").Append(fieldName).Append("\"/>")
                  .Append("<Value Type=\"").Append(valueType).Append("\">").Append(SecurityElement.Escape(value)).Append("</Value>")
                  .Append("</").Append(comparison).Append('>');
                if (!first) sb.Append("</").Append(logic).Append('>');
                first = false;
            }

            sb.Append("</Where>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds one FieldRef per property, with XML-escaped names, to limit the fields the query
        /// returns.
        /// </summary>
        private static string CreateViewFieldsString(IEnumerable<string> properties)
        {
            var viewFields = new StringBuilder();
            foreach (string prop in properties)
            {
                viewFields.Append("<FieldRef Name=\"" + SecurityElement.Escape(prop) + "\"/>");
            }
            return viewFields.ToString();
        }

        /// <summary>
        /// Returns a bound entry for the domain, or null when the domain fails the forest check.
        /// Reading NativeObject forces the bind, so bad credentials or an unreachable domain throw
        /// here. The entry is disposed before the exception is rethrown, so the caller never
        /// receives an unbound object.
        /// </summary>
        private static DirectoryEntry GetDirectoryEntry(string dn, Credentials creds)
        {
            // The reader's credentials go to a domain of this forest only.
            if (!dn.IsForestDomain())
                return null;
            var entry = Credentials.IsNullOrEmpty(creds) ? new DirectoryEntry(string.Format("LDAP://{0}", dn), null, null, AuthenticationTypes.Secure) : new DirectoryEntry(string.Format("LDAP://{0}", dn), creds.Login, creds.Password, AuthenticationTypes.Secure);
            try
            {
                if (entry.NativeObject != null)
                    return entry;
            }
            catch
            {
                entry.Dispose();
                throw;
            }
            return null;
        }

        /// <summary>
        /// Builds an LDAP equality filter over the values. One value gives "(sAMAccountName=x)",
        /// several give "(|(sAMAccountName=x)(sAMAccountName=y))", and an empty or null sequence
        /// throws. Each value is escaped first.
        /// </summary>
        private static string CreateOrFilter(string attrName, IEnumerable<string> values)
        {
            if (values == null || !values.Any())
                throw new ArgumentException("Cannot create 'or' LDAP filter from zero arguments.");
            if (values.Count() == 1)
                return string.Format("({0}={1})", attrName, EscapeLdapFilterValue(values.First()));
            var sb = new StringBuilder("(|");
            foreach (var nameOrGroup in values)
            {
                sb.Append('(').Append(attrName).Append('=').Append(EscapeLdapFilterValue(nameOrGroup)).Append(')');
            }
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Escapes the LDAP filter characters backslash, '*', '(', ')' and NUL as hex pairs, so
        /// that user input cannot add wildcards or subfilters. Null or empty input is returned as
        /// it is.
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
