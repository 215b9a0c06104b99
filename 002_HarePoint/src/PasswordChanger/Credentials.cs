using System;
using System.Xml.Serialization;

namespace HarePoint.PasswordChanger
{
	[Serializable]
	public class Credentials : IEquatable<Credentials>
	{
		private string password;

		[XmlAttribute]
		public string Login { get; set; }

		[XmlIgnore]
		public string Password
		{
			get { return password; }
			private set { password = value; }
		}

		[XmlIgnore]
		public string EncryptedPassword
		{
			// EncryptPassword is its own inverse. It XORs each char with 1, 2, 3, 5, 8, 13, …
			// (kept to 0–255), so applying it twice restores the text. The getter yields the
			// encoded form, and the setter decodes it back into the plain password.
			get { return EncryptPassword(password); }
			private set { password = EncryptPassword(value); }
		}

		/// <summary>
		/// Only this encoded byte array is serialized, under the name "Password". Password and
		/// EncryptedPassword are ignored by XmlSerializer.
		/// </summary>
		[XmlArray("Password")]
		public byte[] BytePassword
		{
			get
			{
				string encryprtepassword = EncryptedPassword;
				int length = EncryptedPassword.Length;

				var bytePasword = new byte[length];

				for(var i = 0; i < length; i++)
				{
					bytePasword[i] = (byte)encryprtepassword[i];
				}

				return bytePasword;
			}
			set
			{
				string res = "";

				foreach(byte b in value)
				{
					res += (char) b;
				}

				EncryptedPassword = res;
			}
		}

		public Credentials() : this("", "") {}

		public Credentials(string login, string password)
		{
			Login = login;
			Password = password;
		}

		private static string EncryptPassword(string pwd)
		{
			var newPassword = string.Empty;
			int delta = 1,
			    factor = 2;

			// Example: "ab" (97, 98) becomes 97^1 = 96 and 98^2 = 96.
			for(int c = 0; c < pwd.Length; newPassword += (char) ((pwd[c]) ^ delta), factor += delta, delta = factor - delta, factor &= 255, delta &= 255, c++) {}

			return newPassword;
		}

		public bool Equals(Credentials other)
		{
			return
				Login.Equals(other.Login, StringComparison.InvariantCultureIgnoreCase) &&
				Password.Equals(other.Password, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Only the login is checked. A login with an empty password still counts as set.
		/// </summary>
		public static bool IsNullOrEmpty(Credentials credentials)
		{
			return credentials == null || string.IsNullOrEmpty(credentials.Login);
		}

		public bool IsNullOrEmpty()
		{
			return IsNullOrEmpty(this);
		}

		/// <summary>
		/// Binds to the login's domain (DOMAIN\name) with the login and password; a wrong one fails.
		/// </summary>
		[XmlIgnore]
		public bool IsValid
		{
			get
			{
				try
				{
					using (var entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + Login.Split('\\')[0], Login, Password))
						return entry.NativeObject != null;
				}
				catch
				{
					return false;
				}
			}
		}
	}
}
