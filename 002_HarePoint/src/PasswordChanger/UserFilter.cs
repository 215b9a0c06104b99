using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Resources;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.SessionState;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using HarePoint.Diagnostics;
using System.Collections;
using HarePoint.Licensing;
using HarePoint.PasswordChanger.Resources;
using Microsoft.SharePoint.Security;

namespace HarePoint.PasswordChanger
{
    /// <summary>
    /// Serializable settings value that pairs a filter mode with the accounts and groups it names.
    /// A new instance starts as Inherited with an empty list, which Filter refuses to evaluate.
    /// </summary>
    [Serializable]
    public class UserFilter
    {
        public UserFilterType FilterType { get; set; }
        public string CommaSeparatedAccounts { get; set; }

        public UserFilter()
        {
            FilterType = UserFilterType.Inherited;
            CommaSeparatedAccounts = "";
        }

        public UserFilter(UserFilterType filterType, IEnumerable entities)
        {
            FilterType = filterType;
            CommaSeparatedAccounts = CorrectCommaSeparatedAccounts(entities);
        }

        /// <summary>
        /// Groups are stored by their Description and everyone else by their Key. Any one of the
        /// principal type, entity type or group name marks an entity as a group. Entries are joined
        /// with a comma and no spaces.
        /// </summary>
        private string CorrectCommaSeparatedAccounts(IEnumerable entities)
        {
            var al = new List<string>();
            foreach (var item in entities)
            {
                PickerEntity pe = item as PickerEntity;
                if ((pe.EntityData.Contains("PrincipalType") &&
                     (String.Equals(pe.EntityData["PrincipalType"].ToString(), "DistributionList", StringComparison.InvariantCultureIgnoreCase) ||
                      String.Equals(pe.EntityData["PrincipalType"].ToString(), "SecurityGroup", StringComparison.InvariantCultureIgnoreCase))) ||
                    pe.EntityType == "SecGroup" ||
                    pe.EntityType == "DL" ||
                    pe.EntityGroupName == "Security Group" ||
                    pe.EntityGroupName == "Distribution List"
                    )
                {
                    al.Add(pe.Description);
                }
                else
                {
                    al.Add(pe.Key);
                }
            }

            return string.Join(",", al.ToArray());
        }

        /// <summary>
        /// Inherited throws, so callers must resolve it to Include or Exclude first. An entry
        /// matches on AD group membership, on SharePoint group name or on login name, and the two
        /// name checks ignore case. Include passes only on a match and Exclude only without one.
        /// Any other filter type returns false.
        /// </summary>
        public bool Filter(SPUser spUser, User adUser)
        {
            if (FilterType == UserFilterType.Inherited)
            {
                throw new ApplicationException(Globals.GetLocalizedString("UFinheritedValue"));
            }
            
            // An empty account string splits into one empty entry.
            string[] items = CommaSeparatedAccounts.Split(',');
            bool result = false;
            foreach (string item in items)
            {
                if (adUser != null && adUser.IsMemberOf(item))
                {
                    result = true;
                }

                if (spUser != null)
                {
                    foreach (SPGroup spg in spUser.Groups)
                    {
                        if (string.Equals(spg.Name, item, StringComparison.InvariantCultureIgnoreCase))
                        {
                            result = true;
                        }
                    }
                    if (String.Equals(spUser.LoginName, item, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = true;
                    }
                }

                // The first matching entry settles the result, so the rest are not checked.
                if (result) break;
            }

            return (!result && FilterType == UserFilterType.Exclude) || (result && FilterType == UserFilterType.Include);
        }

    }
}
