namespace HarePoint.PasswordChanger.ChangePasswordWebPart
{
    public partial class UserControl
    {
        protected global::System.Web.UI.WebControls.Table tblMain;
        protected global::System.Web.UI.WebControls.TextBox txtLogin;
        protected global::System.Web.UI.WebControls.TextBox txtCurrentPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator currentPasswordValidator;
        protected global::System.Web.UI.WebControls.TextBox txtNewPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator newPasswordValidator;
        protected global::System.Web.UI.WebControls.TextBox txtConfirmNewPassword;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator confirmNewPasswordValidator;
        protected global::System.Web.UI.WebControls.CompareValidator comparePasswordsValidator;
        protected global::System.Web.UI.WebControls.Button cmdChange;
        protected global::System.Web.UI.WebControls.Label lblPasswordPolicies;
        protected global::System.Web.UI.WebControls.Label lblStatus;
        protected global::System.Web.UI.WebControls.Label lblError;
        protected global::System.Web.UI.WebControls.HiddenField hiddenFilterResult;
    }
}
