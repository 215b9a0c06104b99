/*
 * Composes the user page by loading the expiration warning control and then the change password
 * control into pnlMain, in that order, on every request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.PasswordChanger.Layouts
{
    public class UserPage : LayoutsPageBase
    {
        const string _ascxPath = "~/_CONTROLTEMPLATES/15/HarePointPasswordChange/ExpirationWarningUserControl.ascx";
        const string _ascxPath2 = "~/_CONTROLTEMPLATES/15/HarePointPasswordChange/ChangePasswordUserControl.ascx";

        protected Panel pnlMain;

        protected void Page_Load(object sender, EventArgs e)
        {
            Control control = Page.LoadControl(_ascxPath) as Control;

            pnlMain.Controls.Add(control);

            Control control2 = Page.LoadControl(_ascxPath2) as Control;

            pnlMain.Controls.Add(control2);
        }
    }
}
