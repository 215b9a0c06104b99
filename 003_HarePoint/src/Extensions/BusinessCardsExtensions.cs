using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace HarePoint.Extensions
{
    /// <summary>
    /// The business cards' helpers beside Extensions (linked from the password change part).
    /// </summary>
    internal static class BusinessCardsExtensions
    {
        /// <summary>
        /// "#RRGGBB", e.g. "#D3D3D3" for LightGray.
        /// </summary>
        public static string ToHexRgbString(this KnownColor knownColor)
        {
            Color color = Color.FromKnownColor(knownColor);
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        /// <summary>
        /// "LightGoldenrodYellow" gives "Light Goldenrod Yellow".
        /// </summary>
        public static string SeparateWords(this string text)
        {
            return Regex.Replace(text, "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// The site group of that name, or null.
        /// </summary>
        public static SPGroup TryGetGroup(this SPWeb web, string name)
        {
            return web.SiteGroups.Cast<SPGroup>().FirstOrDefault(group => string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static SPContentType TryGetContentTypeByParentId(this SPContentTypeCollection contentTypes, SPContentTypeId parentId)
        {
            return contentTypes.Cast<SPContentType>().FirstOrDefault(contentType => contentType.Id.IsChildOf(parentId));
        }

        public static bool Contains(this SPFolderCollection folders, string name)
        {
            return folders.Cast<SPFolder>().Any(folder => string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static SPFile TryGetFile(this SPFileCollection files, string name)
        {
            return files.Cast<SPFile>().FirstOrDefault(file => string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void SetFieldByStaticName(this SPListItem item, string staticName, object value)
        {
            item[item.Fields.TryGetFieldByStaticName(staticName).Id] = value;
        }

        /// <summary>
        /// Whether the domain of that name, NetBIOS ("CONTOSO") or DNS ("contoso.local"), is the forest's root
        /// domain or a domain the root trusts; false for any other name and on a machine outside a domain.
        /// The directory reader's credentials go only to such a domain, never to a server that a request names.
        /// </summary>
        public static bool IsForestDomain(this string name)
        {
            try
            {
                using (Forest forest = Forest.GetCurrentForest())
                using (Domain domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, name)))
                {
                    var domains = new List<string> { forest.RootDomain.Name };
                    domains.AddRange(forest.RootDomain.GetAllTrustRelationships().Cast<TrustRelationshipInformation>().Select(trust => trust.TargetName));
                    return domains.Contains(domain.Name, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
        }
    }
}
