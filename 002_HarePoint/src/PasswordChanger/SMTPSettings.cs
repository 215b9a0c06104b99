using System.Net;
using System.Net.Mail;
using System.Xml.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace HarePoint.PasswordChanger
{
	[System.Serializable]
	public class SMTPSettings
	{
	    [XmlAttribute]
		public bool Enabled { get; set; }


		[XmlAttribute]
		public string Host { get; set; }

		[XmlAttribute]
		public int Port { get; set; }


		[XmlAttribute]
		public string SenderDisplayName { get; set; }

		[XmlAttribute]
		public string SenderAddress { get; set; }

		[XmlAttribute]
		public string ReplyToAddress { get; set; }


		[XmlAttribute]
		public bool UseDefaultCredentials { get; set; }

		[XmlElement]
		public Credentials Credentials { get; set; }

        [XmlAttribute]
        public bool EnableSSL { get; set; }

        #region Warnings

        [XmlAttribute]
	    public bool isSSLWarning { get; set; }
	    /// <summary>
	    /// Fixed text. Only isSSLWarning is stored.
	    /// </summary>
	    public string SSLWarning
        {
            get { return "The remote certificate is invalid according to the validation procedure."; }
        }

        #endregion

	    public SMTPSettings()
		{
			Enabled = false;
			Host = "";
			Port = 25;

			SenderDisplayName = "";
			SenderAddress = "";
			ReplyToAddress = "";

			UseDefaultCredentials = true;
			Credentials = new Credentials();

            EnableSSL = false;
            isSSLWarning = false;
		}

		public SmtpClient GetSmtpClient()
		{
			var smptClient = new SmtpClient(Host);
			smptClient.Port = Port;
			smptClient.UseDefaultCredentials = UseDefaultCredentials;
			// Explicit credentials apply only when default credentials are off. Password here is
			// the decoded plain text.
			if (!UseDefaultCredentials)
				smptClient.Credentials = new NetworkCredential(Credentials.Login, Credentials.Password);
            smptClient.EnableSsl = EnableSSL;
            
            return smptClient;
		}

		/// <summary>
		/// Returns null when SharePoint has no outgoing mail server. The result keeps constructor
		/// defaults for the rest, such as port 25 and Enabled false.
		/// </summary>
		public static SMTPSettings GetWebAppSmtpClient(SPWeb spWeb)
		{
			if (!SPUtility.IsEmailServerSet(spWeb))
				return null;

			SPWebApplication spWebApplication = spWeb.Site.WebApplication;
			var smtpClient = new SMTPSettings();
			smtpClient.Host = spWebApplication.OutboundMailServiceInstance.Server.Address;

			// The sender and reply-to addresses are replaced only when the web application defines
			// them; otherwise they stay empty.
			if (!string.IsNullOrEmpty(spWebApplication.OutboundMailSenderAddress))
				smtpClient.SenderAddress = spWebApplication.OutboundMailSenderAddress;

			if (!string.IsNullOrEmpty(spWebApplication.OutboundMailReplyToAddress))
				smtpClient.ReplyToAddress = spWebApplication.OutboundMailReplyToAddress;

			return smtpClient;
		}

		public static SMTPSettings GetWebAppSmtpClient(SPSite siteCollection)
		{
			// The web is disposed on return. The returned settings hold only copied strings.
			using (SPWeb spWeb = siteCollection.OpenWeb())
			{
				return GetWebAppSmtpClient(spWeb);
			}
		}
	}
}
