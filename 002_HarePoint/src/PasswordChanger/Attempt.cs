using Microsoft.SharePoint;

namespace HarePoint.PasswordChanger
{
	/// <summary>
	/// Immutable record handed to the AppLog thread.
	/// </summary>
	internal class Attempt
	{
		public string SiteCollectionUrl { get; private set; }
		public SPUser User { get; private set; }
		public string Result { get; private set; }

		public Attempt(string siteCollectionUrl, SPUser user, string result)
		{
			SiteCollectionUrl = siteCollectionUrl;
			User = user;
			Result = result;
		}
	}
}
