using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using HarePoint.Diagnostics;
using Microsoft.SharePoint;
using HarePoint.PasswordChanger.Resources;
using Microsoft.SharePoint.Administration;

namespace HarePoint.PasswordChanger.ExpirationWarningWebPart
{
    [ToolboxItem(false)]
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/15/HarePointPasswordChange/ExpirationWarningUserControl.ascx";

        /// <summary>
        /// Loads the user control and hides the whole web part, title included, when the control
        /// wrote "Fail" to its hidden filter field.
        /// </summary>
        protected override void CreateChildControls()
        {
            Control control = Page.LoadControl(_ascxPath);
            Controls.Add(control);

            HiddenField hf = control.FindControl("hiddenFilterResult") as HiddenField;
            if (hf.Value == "Fail")
                Hidden = true;
        }
    }
}
