using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using HarePoint.Diagnostics;
using HarePoint.Licensing;
using HarePoint.PasswordChanger.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Drawing;
using Microsoft.SharePoint.Security;


namespace HarePoint.PasswordChanger.ExpirationWarningWebPart
{
    public class UserControl : System.Web.UI.UserControl
    {
        protected global::System.Web.UI.WebControls.Table tblMain;
        protected global::System.Web.UI.WebControls.Label lblTrial;
        protected global::System.Web.UI.WebControls.Label lblExpiration;
        protected global::System.Web.UI.WebControls.Label lblCanChange;
        protected global::System.Web.UI.WebControls.HiddenField hiddenFilterResult;

        /// <summary>
        /// The order matters: user filter first, then license, then AD password details. Each step
        /// can stop early with a message.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            AppSettings settings = AppSettings.Restore(SPContext.Current.Site.Url);
            // Filter throws when the site's filter is Inherited.
            using (var curUser = new User(SPContext.Current.Web.CurrentUser.LoginName,
                                          null, settings.ActiveDirectoryUser, settings.PossibleTypes))
                if (!settings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, curUser))
                {
                    tblMain.Visible = false;
                    // WebPart compares against this exact string to hide itself.
                    hiddenFilterResult.Value = "Fail";
                    return;
                }
                else
                    hiddenFilterResult.Value = "Success";

            if (!settings.LicenseInfo.Licensed)
            {
                lblTrial.Text = Globals.GetLocalizedString("TrialExpiredWebPart");
                return;
            }

            if (settings.LicenseInfo.Licensed)
            {
                if (settings.LicenseInfo.Type == LicenseType.Trial || settings.LicenseInfo.Type == LicenseType.None)
                {
                    // The plural suffix is "s" for every count except exactly 1.
                    lblTrial.Text = String.Format(Globals.GetLocalizedString("TrialLeftWebPart"), settings.LicenseInfo.TrialDaysLeft, settings.LicenseInfo.TrialDaysLeft == 1 ? "" : "s");
                }
            }

            string LoginName = SPContext.Current.Web.CurrentUser.LoginName;
            // Logins without a domain backslash get no password details at all.
            if (!LoginName.Contains(@"\"))
                return;

            PasswordInfo pi = null;
            using (User currentUser = new User(SPContext.Current.Web.CurrentUser.LoginName,
                                               null, settings.ActiveDirectoryUser, settings.PossibleTypes))
            {
                pi = currentUser.GetPasswordInfo();
            }

            // A null result means the AD lookup failed. The message depends on whether AD
            // credentials are configured at all.
            if (pi == null)
            {
                lblExpiration.ForeColor = Color.Red;
                if (Credentials.IsNullOrEmpty(settings.ActiveDirectoryUser))
                {
                    lblExpiration.Text = Globals.GetLocalizedString("ADCredentialsFillNotification");
                }
                else
                    lblExpiration.Text = Globals.GetLocalizedString("ADCredentialsBadNotification");
                return;
            }

            // Disabled is checked first. Zero means already expired and MaxValue means never
            // expires.
            if (!pi.Enabled)
                lblExpiration.Text = String.Format(Globals.GetLocalizedString("AccountDisabled"));
            else if (pi.Expiration == TimeSpan.Zero) //this account has already expired
            {
                lblExpiration.Text = Globals.GetLocalizedString("PasswordExpired");
            }
            else if (pi.Expiration == TimeSpan.MaxValue)
            {
                lblExpiration.Text = Globals.GetLocalizedString("PasswordNeverExpire");
            }
            else
            {
                lblExpiration.Text = String.Format(Globals.GetLocalizedString("PasswordExpirationNotification"), pi.Expiration.Days);
                // Turns red at 3 whole days or fewer. Days truncates, so 3.9 days counts as 3.
                if (pi.Expiration.Days <= 3)
                    lblExpiration.ForeColor = Color.Red;
            }

            // MaxValue means the password may never be changed. A future date means not yet, and
            // the date is shown. Anything else offers the change link.
            if (pi.CanChange == DateTime.MaxValue)
            {
                lblCanChange.Text = Globals.GetLocalizedString("PasswordCantChange");
            }
            else if (pi.CanChange > DateTime.Now)
            {
                lblCanChange.Text = String.Format(Globals.GetLocalizedString("PasswordCanChangeAfter"), pi.CanChange);
            }
            else
            {
                // The pop-up link is built only when the control is hosted by this WebPart. It
                // opens UserPage.aspx under _layouts/15 of the current web.
                if (this.Parent is WebPart)
                    lblCanChange.Text = String.Format(Globals.GetLocalizedString("LinkToPopup"),
                        String.Format(@"<a href='' onclick=""SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', function () {{ SP.UI.ModalDialog.showModalDialog({{ url: '{0}/{1}/HarePointPasswordChange/UserPage.aspx', title: '{2}', allowMaximize: false }}); }}); return false;"">",
                SPContext.Current.Web.Url, "_layouts/15", HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(settings.PopupTitle))), "</a>");
            }
        }
    }
}
