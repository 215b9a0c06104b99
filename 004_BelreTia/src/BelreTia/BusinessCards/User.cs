using System;
using System.Collections.Generic;
using System.DirectoryServices;
using BelreTia.Algorithms;
using Microsoft.SharePoint;
using Newtonsoft.Json;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Represents a user
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class User : IEquatable<User>, IComparable<User>
    {
        #region Private fields

        /// <summary>
        /// Store the user domain name
        /// </summary>
        private string _domain;

        /// <summary>
        /// Store the user name
        /// </summary>
        private string _name;

        /// <summary>
        /// Store the login of a user
        /// </summary>
        private string _login;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the user domain.
        /// </summary>
        /// <value>The user domain name.</value>
        [JsonIgnore]
        public string Domain
        {
            get { return _domain; }
        }

        /// <summary>
        /// Gets the name without domain.
        /// </summary>
        /// <value>The user name without domain.</value>
        [JsonIgnore]
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the login.
        /// </summary>
        /// <value>The login (DOMAIN\user format).</value>
        [JsonProperty]
        public string Login
        {
            get { return _login; }
            private set
            {
                _login = value.ToLower();
                if (_login.Contains("\\"))
                {
                    _login = _login.Substring(_login.LastIndexOf('|') + 1);
                }
                // Domain and Name are only set here, so they always match Login.
                ParseLogin(_login, out _domain, out _name);
            }
        }

        /// <summary>
        /// Gets the user properties.
        /// </summary>
        /// <value>The properties dictionary.</value>
        [JsonProperty]
        public Dictionary<string, string> Properties { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="User"/> class.
        /// </summary>
        /// <param name="login">The login.</param>
        public User(string login)
        {
            Login = login;
            Properties = new Dictionary<string, string>();
        }

        #endregion

        #region IEquatable & IComparable

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(User other)
        {
            // Both logins are already lowercased, so an exact comparison is enough.
            return other != null && Login.Equals(other.Login);
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <returns>
        /// Value Condition Less than zero This instance precedes <paramref name="other"/> in the sort order.  Zero This instance occurs in the same position in the sort order as <paramref name="other"/>. Greater than zero This instance follows <paramref name="other"/> in the sort order. 
        /// </returns>
        /// <param name="other">An object to compare with this instance. </param>
        public int CompareTo(User other)
        {
            // other must not be null. Users sort by their normalized login.
            return String.Compare(Login, other.Login, StringComparison.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// Adds the properties from <see cref="ResultPropertyCollection"/> to the <see cref="Properties"/> dictionary.
        /// </summary>
        /// <param name="properties">The directory properties collection.</param>
        public void AddADProperties(ResultPropertyCollection properties)
        {
            // Keeps every returned attribute. Dates use their default text here, not the "r" form
            // used by the filtered overload.
            foreach (string propertyName in properties.PropertyNames)
            {
                // Only the first value of a multi-valued attribute is kept. A binary value becomes
                // "1", which marks that it is present without copying the bytes.
                if (properties[propertyName][0] is byte[])
                    Properties[propertyName] = "1";
                else
                    Properties[propertyName] = properties[propertyName][0].ToString();
            }
        }

        /// <summary>
        /// Adds the properties from <see cref="ResultPropertyCollection"/> to the <see cref="Properties"/> dictionary.
        /// </summary>
        /// <param name="properties">The directory properties collection.</param>
        /// <param name="needed">The needed properties.</param>
        public void AddADProperties(ResultPropertyCollection properties, Set<string> needed)
        {
            foreach (string propertyName in properties.PropertyNames)
            {
                if (needed.Contains(propertyName))
                {
                    if (properties[propertyName][0] is byte[])
                        Properties[propertyName] = "1";
                    else if (properties[propertyName][0] is DateTime)
                    {
                        // The "r" format writes RFC 1123 text with a GMT suffix. It does not
                        // convert to UTC, so the time appears exactly as stored.
                        Properties[propertyName] = ((DateTime)properties[propertyName][0]).ToString("r");
                    }
                    else
                        Properties[propertyName] = properties[propertyName][0].ToString();
                }
            }
        }

        /// <summary>
        /// Adds the SharePoint user-profile.
        /// </summary>
        /// <param name="userItem">The SharePoint user item.</param>
        /// <param name="needed">The needed properties.</param>
        public void AddSPProperties(SPListItem userItem, Set<string> needed)
        {
            // Loops over the requested names, not the item's fields. GetFieldByInternalName throws
            // for an unknown name, and the catch leaves field null so that name is skipped.
            foreach (var propertyName in needed)
            {
                SPField field = null;
                try
                {
                    field = userItem.Fields.GetFieldByInternalName(propertyName);
                }
                catch {}
                // An empty value is skipped, so any earlier entry for that name stays in place.
                if (field != null && userItem[propertyName] != null)
                {
                    switch (field.Type)
                    {
                        case SPFieldType.URL:
                            // URL fields keep only the address and drop the description.
                            var urlValue = (SPFieldUrlValue) field.GetFieldValue(userItem[field.Id].ToString());
                            Properties[propertyName] = urlValue.Url;
                            // continue skips the generic ToString below.
                            continue;
                        case SPFieldType.User:
                            var userValue = (SPFieldUserValue) field.GetFieldValue(userItem[field.Id].ToString());
                            // User fields keep the display name of the referenced user.
                            Properties[propertyName] = userValue.User.Name;
                            continue;
                        case SPFieldType.DateTime:
                            Properties[propertyName] = ((DateTime)userItem[field.Id]).ToString("r");
                            continue;
                    }
                    Properties[propertyName] = userItem[field.Id].ToString();
                }
            }
        }

        /// <summary>
        /// Parse a user login to a domain and user components
        /// </summary>
        /// <param name="login">The login.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="name">The name.</param>
        private static void ParseLogin(string login, out string domain, out string name)
        {            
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
