/*
 * Provides a page, restricted to site collection administrators, for editing one of two email
 * templates. The templates are the expiration notification and the change confirmation, chosen by
 * the requestType parameter. Page_Load restores the settings and picks the template, and on the
 * first request it fills the controls. On postback, ValidateFilter runs before cmdOK_Click, which
 * writes the controls back into the template and saves the settings. Render then emits a script
 * that closes the dialog and passes the saved values to its opener. Render leaves out that script
 * when validation failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.PasswordChanger.Layouts
{
    public class EmailSettingsPage : LayoutsPageBase
    {
        /// <summary>
        /// Set on every request from the requestType parameter, because the page class keeps no
        /// state between postbacks.
        /// </summary>
        RequestType requestType;
        AppSettings appSettings;
        EmailSettings emailSettings;
        bool validationFailed;

        protected ScriptLink ScriptLink1;
        protected ScriptLink ScriptLink2;
        protected ScriptLink ScriptLink3;
        protected Table Table1;
        protected TableRow TableRow1;
        protected TableCell TableCell1;
        protected RadioButton radioInheritedFilter;
        protected RadioButton radioExcludeFilter;
        protected PeopleEditor userFilter;
        protected CustomValidator CustomValidator1;
        protected TableRow TableRow2;
        protected TableCell TableCell2;
        protected TextBox txtSubject;
        protected InputFormTextBox htmlMessage;
        protected TextBox txtMessage;
        protected CheckBox chkHTML;
        protected TableRow TableRow3;
        protected TableCell TableCell3;
        protected CheckBox chkCCorBCC;
        protected RadioButton radioCC;
        protected RadioButton radioBCC;
        protected TextBox txtAdminEmails;
        protected CustomValidator txtAdminEmailsValidator;
        protected TableRow TableRow4;
        protected TableCell TableCell4;
        protected Button cmdOK;

        /// <summary>
        /// Returning true makes LayoutsPageBase allow only site collection administrators to open
        /// the page.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
            get {
                return true;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Enum.Parse throws when the parameter is missing or names no RequestType member.
            // Values it accepts but that are neither member of the switch reach the default case
            // below.
            requestType = (RequestType)Enum.Parse(typeof(RequestType), Request.Params["requestType"]);

            appSettings = AppSettings.Restore(SPContext.Current.Site.Url);

            switch (requestType)
            {
                case RequestType.Notification:
                    emailSettings = appSettings.ExpirationNotification;
                    break;
                case RequestType.Confirmation:
                    emailSettings = appSettings.ChangeConfirmation;
                    break;
                default:
                    throw new Exception("Unknown type of request.");
            }

            // Controls are filled only on the first request, so posted values are not overwritten
            // before cmdOK_Click reads them.
            if (!IsPostBack)
            {
                if (emailSettings.UserFilter.FilterType == UserFilterType.Inherited)
                    radioInheritedFilter.Checked = true;
                else if (emailSettings.UserFilter.FilterType == UserFilterType.Exclude)
                    radioExcludeFilter.Checked = true;

                userFilter.CommaSeparatedAccounts = emailSettings.UserFilter.CommaSeparatedAccounts;

                txtSubject.Text = emailSettings.Subject;

                // Both editors get the same text, so switching the HTML checkbox on the client
                // shows the current message in either one.
                txtMessage.Text = emailSettings.Message;
                htmlMessage.Text = emailSettings.Message;

                chkHTML.Checked = emailSettings.SendMessageInHTML;


                chkCCorBCC.Checked = (emailSettings.CarbonCopy != CarbonCopyType.None);
                // With no carbon copy, the CC radio is still preselected, so one option is ready
                // if the checkbox is ticked.
                if (emailSettings.CarbonCopy == CarbonCopyType.BCC)
                    radioBCC.Checked = true;
                else
                    radioCC.Checked = true;
                txtAdminEmails.Text = string.Join(", ", emailSettings.CarbonCopyAddresses.ToArray());
            }
        }

        protected void cmdOK_Click(object sender, EventArgs e)
        {

            // Set by ValidateFilter when a group is picked, or here when another validator of the
            // page fails; nothing is saved then.
            validationFailed = validationFailed || !IsValid;
            if (validationFailed)
                return;

            if (radioInheritedFilter.Checked)
                emailSettings.UserFilter = new UserFilter(UserFilterType.Inherited, "");
            else if (radioExcludeFilter.Checked)
                emailSettings.UserFilter = new UserFilter(UserFilterType.Exclude, userFilter.ResolvedEntities);

            emailSettings.Subject = txtSubject.Text;

            emailSettings.SendMessageInHTML = chkHTML.Checked;
            if (chkHTML.Checked)
            {
                emailSettings.Message = htmlMessage.Text;
            }
            else
                emailSettings.Message = txtMessage.Text;


            // Cleared before the optional refill, so unticking the checkbox saves an empty address
            // list.
            emailSettings.CarbonCopyAddresses.Clear();
            if (chkCCorBCC.Checked)
            {
                if (radioCC.Checked)
                    emailSettings.CarbonCopy = CarbonCopyType.CC;
                else
                    emailSettings.CarbonCopy = CarbonCopyType.BCC;

                emailSettings.CarbonCopyAddresses.AddRange(txtAdminEmails.Text.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            else emailSettings.CarbonCopy = CarbonCopyType.None;
            appSettings.Update(SPContext.Current.Site);
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void Render(HtmlTextWriter writer)
        {
            // The script is written after the page markup, so it runs once the dialog content is
            // loaded.
            base.Render(writer);
            if (validationFailed)
                return;

            if (IsPostBack)
            {
                // Doubled braces are literal braces for string.Format. The script retries
                // closePopup every second until SP.UI.ModalDialog is loaded.
                Response.Write(string.Format(@"<script type='text/javascript'>

                    var emailSettings = {{
                        subject: '{0}',
                        message: '{1}',
                        sendInHtml: {2},
                        carbonCopyType: '{3}',
                        adminEmails: '{4}'
                    }};

                    try {{
                        SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog', function () {{ }});
                    }} catch (ex) {{
                    }}

                    function closePopup() {{
                        if (SP && SP.UI && SP.UI.ModalDialog && SP.UI.ModalDialog.commonModalDialogClose && SP.UI.DialogResult)
                            SP.UI.ModalDialog.commonModalDialogClose(SP.UI.DialogResult.OK, emailSettings);
                        else
                            setTimeout(closePopup, 1000);
                    }}

                    closePopup();

                </script>",
emailSettings.Subject.Replace("\\","\\\\").Replace("'", "\\'"),
emailSettings.Message.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("'", "\\'"),
emailSettings.SendMessageInHTML.ToString().ToLower(), emailSettings.CarbonCopy, string.Join(", ", emailSettings.CarbonCopyAddresses.ToArray()).Replace("\\", "\\\\").Replace("'", "\\'")));
            }
        }


        protected void ValidateFilter(object sender, ServerValidateEventArgs args)
        {
            // Inherited filters pass without checks, and so does any filter when Active Directory
            // credentials are configured.
            if (radioInheritedFilter.Checked || !Credentials.IsNullOrEmpty(appSettings.ActiveDirectoryUser))
            {
                args.IsValid = true;
                return;
            }

            foreach (var entity in userFilter.ResolvedEntities)
            {
                var resolvedEntity = entity as PickerEntity;
#pragma warning disable 612, 618
                // A picked entity counts as a group or distribution list either by its
                // PrincipalType entity data or by its entity type or group name. Any such match
                // fails validation.
                if (resolvedEntity.EntityData.Contains("PrincipalType") && (string.Equals(resolvedEntity.EntityData["PrincipalType"].ToString(), "DistributionList", StringComparison.InvariantCultureIgnoreCase) || string.Equals(resolvedEntity.EntityData["PrincipalType"].ToString(), "SecurityGroup", StringComparison.InvariantCultureIgnoreCase)) ||
                    (resolvedEntity.EntityType == "SecGroup" || resolvedEntity.EntityType == "DL" || resolvedEntity.EntityGroupName == "Security Group" || resolvedEntity.EntityGroupName == "Distribution List"))
#pragma warning restore 612, 618
                {
                    // Recorded in a field as well, so cmdOK_Click skips saving and Render skips
                    // the closing script.
                    validationFailed = true;
                    args.IsValid = false;
                    return;
                }
            }

            args.IsValid = true;
        }
    }
}
