using System;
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
    }
}
