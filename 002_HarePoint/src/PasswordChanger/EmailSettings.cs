using System.Collections.Generic;
using System.Xml.Serialization;

namespace HarePoint.PasswordChanger
{
	[System.Serializable]
	public class EmailSettings
	{
		[XmlAttribute]
		public bool Enabled { get; set; }

		/// <summary>
		/// Inherited means the expiration job applies AppSettings.UserFilter instead of this one.
		/// </summary>
		[XmlElement]
		public UserFilter UserFilter { get; set; }

		[XmlAttribute]
		public string Subject { get; set; }

		[XmlAttribute]
		public string Message { get; set; }

		[XmlAttribute]
		public bool SendMessageInHTML { get; set; }

		[XmlAttribute]
		public CarbonCopyType CarbonCopy { get; set; }

		[XmlArray]
		public List<string> CarbonCopyAddresses { get; set; }

		public EmailSettings()
		{
			Enabled = false;
			UserFilter = new UserFilter(UserFilterType.Inherited, "");

			Subject = "";
			Message = "";
			SendMessageInHTML = false;

			CarbonCopy = CarbonCopyType.None;
			CarbonCopyAddresses = new List<string>();
		}

		public EmailSettings(string subject, string message, bool sendMessageInHtml)
			: this()
		{
			Subject = subject;
			Message = message;
			SendMessageInHTML = sendMessageInHtml;
		}

		/// <summary>
		/// CarbonCopyAddresses is copied into a new list. UserFilter is shared with the source, not
		/// copied.
		/// </summary>
		public object Clone()
		{
			var newSettings = new EmailSettings();
			newSettings.Enabled = Enabled;
			newSettings.UserFilter = UserFilter;
			newSettings.Subject = Subject;
			newSettings.Message = Message;
			newSettings.SendMessageInHTML = SendMessageInHTML;
			newSettings.CarbonCopy = CarbonCopy;
			newSettings.CarbonCopyAddresses = new List<string>();
			foreach (var address in CarbonCopyAddresses)
				newSettings.CarbonCopyAddresses.Add(address);

			return newSettings;
		}
	}

	[System.Serializable]
	public class NotificationEmailSettings : EmailSettings
	{
		[XmlAttribute]
		public bool Optional { get; set; }

		/// <summary>
		/// First and Second are exact remaining-day counts that trigger a mail. The job sends on
		/// any day count up to EveryDay. Defaults: 10 days left only; -1 matches only if the
		/// remaining days are negative.
		/// </summary>
		[XmlAttribute]
		public int First { get; set; }

		[XmlAttribute]
		public int Second { get; set; }

		[XmlAttribute]
		public int EveryDay { get; set; }

		public NotificationEmailSettings()
		{
			// Optional sites are processed after mandatory ones and skip users already mailed in
			// this run.
			Optional = true;
			First = 10;
			Second = -1;
			EveryDay = -1;
		}
	}
}
