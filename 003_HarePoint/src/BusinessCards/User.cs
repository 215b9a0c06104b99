/*
 * Holds one user's login and a flat map from property name to text, filled from Active Directory
 * search results and from the SharePoint user information item. The login is lowered and split
 * into domain and name when it is set. Every stored value is reduced to a single string, so values
 * of any type end up in the same JSON-serializable dictionary.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using BelreTia.Algorithms;
using Microsoft.SharePoint;
using Iterator = BelreTia.Algorithms.Set<string>;
using Newtonsoft.Json;


namespace HarePoint.BusinessCards
{
    [JsonObject]
    public class User : IEquatable<User>, IComparable<User>
    {
        private string _domain;
        private string _name;
        private string _login;
        [JsonIgnore]
        public string Domain
        {
            get { return _domain; }
        }
        [JsonIgnore]
        public string Name
        {
            get { return _name; }
        }
        [JsonProperty]
        public string Login
        {
            get { return _login; }
            private set
            {
                // Lowering here makes Equals, which compares ordinally, effectively
                // case-insensitive. For "i:0#.w|Dom\Ann" the lowered text is "i:0#.w|dom\ann", and
                // the part after the last '|' is "dom\ann", giving domain "dom" and name "ann".
                // With no '|', LastIndexOf returns -1 and the whole login is kept.
                _login = value.ToLower();
                if (_login.Contains(@"\")) _login = _login.Substring(_login.LastIndexOf('|') + 1);
                ParseLogin(_login, out _domain, out _name);
            }
        }
        [JsonProperty]
        public Dictionary<string, string> Properties { get; private set; }
        public User(string login)
        {
            Login = login;
            Properties = new Dictionary<string, string>();
        }

        public bool Equals(User other)
        {
            return other != null && Login.Equals(other.Login);
        }

        public int CompareTo(User other)
        {
            // Unlike Equals, CompareTo needs a non-null argument.
            return string.Compare(Login, other.Login, StringComparison.InvariantCulture);
        }

        public void AddADProperties(ResultPropertyCollection properties)
        {
            foreach (string adProp in properties.PropertyNames)
            {
                // Only the first value of each property is kept. Binary values such as images
                // become "1", which records only that a value exists.
                if (properties[adProp][0] is byte[])
                {
                    Properties[adProp] = "1";
                    continue;
                }
                Properties[adProp] = properties[adProp][0].ToString();
            }
        }

        public void AddADProperties(ResultPropertyCollection properties, Iterator needed)
        {
            foreach (string adProp in properties.PropertyNames)
            {
                if (needed.Contains(adProp))
                {
                    if (properties[adProp][0] is byte[])
                    {
                        Properties[adProp] = "1";
                        continue;
                    }
                    if (properties[adProp][0] is DateTime)
                    {
                        // The "r" format writes dates in RFC 1123 form, which reads the same
                        // regardless of the current culture.
                        Properties[adProp] = ((DateTime)properties[adProp][0]).ToString("r");
                        continue;
                    }
                    Properties[adProp] = properties[adProp][0].ToString();
                }
            }
        }

        public void AddSPProperties(SPListItem userItem, Iterator needed)
        {
            foreach (string spProp in needed)
            {
                SPField field = userItem.Fields.TryGetFieldByStaticName(spProp);
                // Names with no matching field, or fields with no value on this item, are skipped
                // and leave no entry.
                if (field != null && userItem[spProp] != null)
                {
                    switch (field.Type)
                    {
                        case SPFieldType.URL:
                            {
                                // URL values are parsed from their stored text, and only the
                                // address is kept; the description is dropped.
                                var val = (SPFieldUrlValue)field.GetFieldValue(userItem[field.Id].ToString());
                                Properties[spProp] = val.Url;
                            }
                            break;
                        case SPFieldType.User:
                            {
                                var val = (SPFieldUserValue)field.GetFieldValue(userItem[field.Id].ToString());
                                // User values keep the name of the referenced user rather than the
                                // raw stored lookup text.
                                Properties[spProp] = val.User.Name;
                            }
                            break;
                        case SPFieldType.DateTime:
                            {
                                var val = (DateTime)userItem[field.Id];
                                Properties[spProp] = val.ToString("r");
                            }
                            break;
                        default:
                            Properties[spProp] = userItem[field.Id].ToString();
                            break;
                    }
                }
            }
        }

        private static void ParseLogin(string login, out string domain, out string name)
        {
            // Splits at the first backslash, so "dom\ann" gives domain "dom" and name "ann". A
            // login without a backslash gets an empty domain.
            if (login.Contains("\\"))
            {
                domain = login.Substring(0, login.IndexOf('\\'));
                name = login.Substring(login.IndexOf('\\') + 1);
            }
            else
            {
                domain = "";
                name = login;
            }
        }
    }
}
