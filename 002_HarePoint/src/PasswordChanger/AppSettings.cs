using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using HarePoint.Licensing;
using Microsoft.SharePoint;

namespace HarePoint.PasswordChanger
{
	/// <summary>
	/// Persisted as one XML string in the root web's property bag, keyed by the feature id.
	/// </summary>
	[Serializable]
	public class AppSettings
	{
		#region settings

		[XmlElement]
		public UserFilter UserFilter { get; set; }

		[XmlAttribute]
		public bool EnableLogs { get; set; }

		[XmlAttribute]
		public UserType PossibleTypes { get; set; }

		[XmlAttribute]
		public SendLogSummaryPeriod SendLogSummary { get; set; }

		[XmlAttribute]
		public List<string> LogSummaryReceivers { get; set; }

		[XmlAttribute]
		public DateTime LastLogSummarySend { get; set; }

		[XmlAttribute]
		public int LogEntryMaxCount { get; set; }

		[XmlAttribute]
		public int LogEntryMaxAge { get; set; }

        [XmlElement]
        public LicenseInfo LicenseInfo { get; set; }

        [XmlElement]
        public NotificationEmailSettings ExpirationNotification { get; set; }

        [XmlElement]
        public EmailSettings ChangeConfirmation { get; set; }

        [XmlElement]
        public string OnChangeWorkflowName { get; set; }

		[XmlElement]
		public SMTPSettings SMTP { get; set; }

		[XmlElement]
		public Credentials ActiveDirectoryUser { get; set; }

		[XmlElement]
		public string PopupTitle { get; set; }

		[XmlAttribute]
		public bool GeneratePolicies { get; set; }

		[XmlElement]
		public string PasswordPolicies { get; set; }

		[XmlAttribute]
		public string Version { get; set; }

		[XmlAttribute]
		public PersonalActionUrlType PersonalActionType { get; set; }

        [XmlAttribute]
        public string PersonalActionUrl { get; set; }

        [XmlAttribute]
        public bool DisableDebug { get; set; }

        [XmlAttribute]
	    public bool IsCustomizeAccessDenied { get; set; }

        [XmlAttribute]
        public string AccessDeniedMessage { get; set; }
		#endregion settings

		/// <summary>
		/// XmlSerializer runs this constructor before applying stored values. Any setting absent
		/// from older stored XML therefore keeps the default set here.
		/// </summary>
		public AppSettings()
		{
			ActiveDirectoryUser = new Credentials();

			PopupTitle = "HarePoint Password Change";

			GeneratePolicies = false;
			PasswordPolicies = "";

			ExpirationNotification = new NotificationEmailSettings();
			ExpirationNotification.Subject = Globals.GetLocalizedString("MailPasswordExpirationSubject");
			ExpirationNotification.Message = Globals.GetLocalizedString("MailPasswordExpirationMessage");

			ChangeConfirmation = new EmailSettings();
			ChangeConfirmation.Subject = Globals.GetLocalizedString("MailPasswordChangedSubject");
			ChangeConfirmation.Message = Globals.GetLocalizedString("MailPasswordChangedMessage");

			OnChangeWorkflowName = null;
			UserFilter = new UserFilter(UserFilterType.Exclude, "");
			PossibleTypes = UserType.Any;
			EnableLogs = true;

			SendLogSummary = SendLogSummaryPeriod.Never;
			LogSummaryReceivers = new List<string>();
			LastLogSummarySend = DateTime.Today;

			LogEntryMaxAge = 30;
			LogEntryMaxCount = 1000;

			SMTP = new SMTPSettings();
			LicenseInfo = new LicenseInfo();
			Version = "0.0.0.0";

			DisableDebug = true;
			IsCustomizeAccessDenied = false;
			AccessDeniedMessage = "";
		}

		/// <summary>
		/// Used when nothing is stored yet, so the returned defaults still carry the site URL for
		/// licensing.
		/// </summary>
		private AppSettings(string siteCollectionUrl)
			: this()
		{
			LicenseInfo.SiteCollectionUrl = siteCollectionUrl;
		}

		public static AppSettings Restore(string siteUrl)
		{
			AppSettings settings = null;

			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				using (var siteCollection = new SPSite(siteUrl))
				{
					SPWeb spWeb = siteCollection.RootWeb;

					// A site that never saved settings gets defaults, not an error.
					if (!spWeb.Properties.ContainsKey(Globals.FeatureId.ToString()))
					{
						settings = new AppSettings(siteCollection.Url);
						return;
					}

					string settingsText = spWeb.Properties[Globals.FeatureId.ToString()];

					var xmlSerializer = new XmlSerializer(typeof (AppSettings));

					StringReader textReader;

					using (textReader = new StringReader(settingsText))
					{
						XmlReader xmlReader = XmlReader.Create(textReader);
						settings = xmlSerializer.Deserialize(xmlReader) as AppSettings;
					}

					// Always overwritten after loading, so the stored site URL never reaches
					// LicenseInfo.
					settings.LicenseInfo.SiteCollectionUrl = siteCollection.Url;
				}
			});

			return settings;
		}

		/// <summary>
		/// Not elevated: the caller's identity must be allowed to write the root web's property
		/// bag.
		/// </summary>
		public void Update(SPSite siteCollection)
		{
			SPWeb spWeb = siteCollection.RootWeb;

			bool allowUnsafeUpdates = spWeb.AllowUnsafeUpdates;
			// Lets the property-bag write go through without a form digest. The previous value is
			// put back afterwards.
			spWeb.AllowUnsafeUpdates = true;

			var xmlSerializer = new XmlSerializer(typeof (AppSettings));

			var settingsText = new StringBuilder();
			using (XmlWriter xmlWriter = XmlWriter.Create(settingsText))
			{
				xmlSerializer.Serialize(xmlWriter, this);
			}

			// The same key Restore reads. A different key would make Restore fall back to
			// defaults.
			spWeb.Properties[Globals.FeatureId.ToString()] = settingsText.ToString();
			spWeb.Properties.Update();

			spWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
		}

		public string GetPersonalActionUrl(SPWeb spWeb)
		{
			// Default returns a JavaScript statement that opens the user page in a dialog, not a
			// URL. Braces are doubled for string.Format, and the title is JavaScript-encoded
			// because it sits inside a single-quoted literal.
			switch (PersonalActionType)
			{
				case PersonalActionUrlType.Default:
					return string.Format(
						"SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', function () {{ " +
						"SP.UI.ModalDialog.showModalDialog({{ url: '{0}', title: '{1}', allowMaximize: false }}); " +
						"}});",
					                     Globals.CombineUrls(spWeb.Url, "_layouts/15", "HarePointPasswordChange/UserPage.aspx"),
					                     System.Web.HttpUtility.JavaScriptStringEncode(PopupTitle));

				case PersonalActionUrlType.Relative:
					// Relative is appended to the current web's URL. Absolute is returned
					// unchanged.
					return Globals.CombineUrls(spWeb.Url, PersonalActionUrl);

				case PersonalActionUrlType.Absolute:
					return PersonalActionUrl;
			}

			// Reached only for values outside the three handled cases.
			throw new InvalidEnumArgumentException("PersonalActionUrlType");
		}
	}
}
