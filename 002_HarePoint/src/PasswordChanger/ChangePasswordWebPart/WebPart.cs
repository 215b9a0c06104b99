/*
 * Loads the password-change user control into this web part and hides the whole part when that
 * control reports a failed filter result.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace HarePoint.PasswordChanger.ChangePasswordWebPart
{
    [ToolboxItem(false)]
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        // Visual Studio might automatically update this path when you change the Visual Web Part project item.
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/15/HarePointPasswordChange/ChangePasswordUserControl.ascx";

        protected override void CreateChildControls()
        {
            Control control = Page.LoadControl(_ascxPath);
            Controls.Add(control);

            var hiddenFilterResult = control.FindControl("hiddenFilterResult") as HiddenField;
            // The control records its filter outcome in the hidden field "hiddenFilterResult";
            // only the exact value "Fail" hides the part, so any other value, including an empty
            // one, leaves it shown.
            if (hiddenFilterResult.Value == "Fail")
                this.Hidden = true;

        }
    }
}
