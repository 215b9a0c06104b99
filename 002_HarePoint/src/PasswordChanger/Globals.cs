/*
 * Holds product-wide constants: version, feature ids, job, list and template names, URLs and
 * integer flag values. It also provides helpers that read localized resource strings and join URL
 * fragments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace HarePoint.PasswordChanger
{
	public static class Globals
	{
		public static readonly Version Version = new Version("1.6.3726.601");

		public static readonly Guid FeatureId = new Guid("d10d24de-0230-4d3a-a6ae-f00325b25653");

		public static readonly Guid MenuIconFeatureId = new Guid("3d617530-17e4-48a4-931e-85740fed681f");

		/// <summary>
		/// Resolves to "/_layouts/15/HarePointPasswordChange/UserPage.aspx".
		/// </summary>
		public static readonly string UserPageUrl = string.Format("/{0}/HarePointPasswordChange/UserPage.aspx", "_layouts/15");

		public const string ProductTitle = "HarePoint Password Change";

		public const string SolutionName = "HarePoint.PasswordChange.wsp";

		public const string NotificationJobName = "HarePoint Password Expiration Notification";

		public const string LogListTemplate = "HarePointPasswordChange - LogList Definition";

		public const string LogListTitle = "HarePoint Password Change Log List";

		public const string LogJobName = "HarePoint Password Change Log Service";

		public const string SamplePassword = "56B808D3";

		public const string LayoutsFolder = "_layouts/15";

		public const int ACCOUNTDISABLE = 0x0002;

		public const int DONT_EXPIRE_PASSWORD = 0x10000;

		public const int PASSWORD_EXPIRED = 0x800000;

		public const int PASSWD_CANT_CHANGE = 0x0040;

		/// <summary>
		/// Returns default "you can not change password at this time" message.
		/// </summary>
		public static string GetDefaultAccessDeniedMessage()
		{
			// Joins two resource strings: the first is wrapped in bold tags and followed by a
			// space and the second.
			return
				"<b>" + GetLocalizedString("UCChangePwdSatus") + "</b> "
					+ GetLocalizedString("UCChangePwdSatusDesc");
		}


		public static string GetLocalizedString(string source)
		{
			// Language 0 makes the overload below use the current request's resources.
			return GetLocalizedString(source, 0);
		}
		public static string GetLocalizedString(string source, uint language)
		{
			// A nonzero language id goes through SPUtility with a "$Resources:key" expression
			// against the HarePoint.PasswordChanger resource file. Zero reads the same file as a
			// global resource of the current HTTP context.
			if (language != 0)
			{
				// Using Microsoft.SharePoint.Utilities.SPUtility class to access translation from other languages
				return Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString(string.Format(System.Globalization.CultureInfo.InvariantCulture, "$Resources:{0}", source), "HarePoint.PasswordChanger", language);
			}
			else
			{
				return (string)System.Web.HttpContext.GetGlobalResourceObject("HarePoint.PasswordChanger", source);
			}
		}

        /// <summary>
        /// Combines URL parts in one string.
        /// </summary>
        public static string CombineUrls(params string[] parts)
        {
            return string.Join("/", parts.Select(part => part.Trim(new[] { '/' })).ToArray());
        }
	}
}
