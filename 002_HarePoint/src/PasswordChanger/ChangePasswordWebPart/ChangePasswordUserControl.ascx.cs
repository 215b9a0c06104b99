/*
 * Renders and handles a SharePoint form where the signed-in user changes their own password. On
 * first load, Page_Load restores the site settings and checks the user against the configured
 * filter. A rejected user gets a hidden form; otherwise the policy text and the login box are
 * filled in. Render writes a script flag from the same filter check. The change button picks a
 * directory User for logins that contain a backslash and a UserForms member for all others,
 * changes the password and may e-mail a confirmation; its finally block then disposes the User,
 * logs the attempt and starts a configured workflow. The settings field is assigned in Page_Load
 * and read by Render and the click handler, so Page_Load must run before either of them.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using HarePoint.Diagnostics;

namespace HarePoint.PasswordChanger.ChangePasswordWebPart
{
    /// <summary>
    /// Represents the user control for the Password Change web part.
    /// </summary>
    public partial class UserControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Restored on every request in Page_Load and null until then.
        /// </summary>
        private AppSettings settings;

        /// <summary>
        /// Gets the AccessDeniedMessage property representing a custom "Access Denied" message shown to unauthorized users who have been restricted from managing their own passwords.
        /// </summary>
        public string AccessDeniedMessage
        {
            get
            {
                // When customization is off, the default text from Globals is returned even if a
                // custom message is stored.
                if (settings.IsCustomizeAccessDenied)
                {
                    return settings.AccessDeniedMessage;
                }
                return Globals.GetDefaultAccessDeniedMessage();
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // After the base markup, a global accessDenied script variable is emitted for
            // client-side use. The filter is evaluated again here rather than read back from
            // hiddenFilterResult.
            base.Render(writer);
            // The User is built with a null password because it is only needed for filtering; the
            // using block disposes it.
            using (User appCurrentUser = new User(SPContext.Current.Web.CurrentUser.LoginName, null, settings.ActiveDirectoryUser, settings.PossibleTypes))
            {
                if (!settings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, appCurrentUser))
                {
                    Response.Write("<script type='text/javascript'>var accessDenied = true;</script>");
                }
                else
                {
                    Response.Write("<script type='text/javascript'>var accessDenied = false;</script>");
                }
            }
        }

        /// <summary>
        /// Handles the Load event of the Page.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            WebPart currentWebPart = this.Parent as WebPart;

            // While the page is being designed, or the form is in Edit or New mode, the
            // required-field and compare validators are switched off so that empty password boxes
            // do not block saving the page.
            if (currentWebPart != null && WebPartManager.GetCurrentWebPartManager(currentWebPart.Page).DisplayMode.AllowPageDesign
                ||
                SPContext.Current.FormContext.FormMode == SPControlMode.Edit
                ||
                SPContext.Current.FormContext.FormMode == SPControlMode.New)
            {
                currentPasswordValidator.Enabled = false;
                newPasswordValidator.Enabled = false;
                confirmNewPasswordValidator.Enabled = false;
                comparePasswordsValidator.Enabled = false;
            }

            // Runs on postbacks too, because cmdChange_Click and Render read settings.
            settings = AppSettings.Restore(SPContext.Current.Site.Url);

            if (!IsPostBack)
            {
                string loginName = SPContext.Current.Web.CurrentUser.LoginName;

                using (User appCurrentUser = new User(SPContext.Current.Web.CurrentUser.LoginName, null, settings.ActiveDirectoryUser, settings.PossibleTypes))
                {
                    if (!settings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, appCurrentUser))
                    {
                        // Hiding tblMain removes the whole form, and hiddenFilterResult carries
                        // "Fail" or "Success" to the page. The early return also leaves txtLogin
                        // empty.
                        tblMain.Visible = false;
                        hiddenFilterResult.Value = "Fail";
                        return;
                    }

                    hiddenFilterResult.Value = "Success";

                    if (settings.GeneratePolicies)
                    {
                        // A backslash, as in DOMAIN\name, takes the directory policies from the
                        // User; other logins are treated as membership-provider accounts.
                        // cmdChange_Click makes the same split.
                        if (loginName.Contains("\\"))
                        {
                            lblPasswordPolicies.Text = GeneratePolicies(appCurrentUser);
                        }
                        else
                        {
                            UserForms user = new UserForms(loginName);
                            lblPasswordPolicies.Text = GeneratePolicies(user);
                        }
                    }
                    else
                    {
                        lblPasswordPolicies.Text = settings.PasswordPolicies;
                    }
                }
                // Drops everything up to the last '|'; for example "i:0#.f|members|alice" shows
                // "alice". With no '|', LastIndexOf returns -1 and the full login is kept.
                txtLogin.Text = loginName.Substring(loginName.LastIndexOf('|') + 1);
            }
        }

        /// <summary>
        /// Generates the password policies table.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>An HTML table containing the password policies.</returns>
        private string GeneratePolicies(User user)
        {
            // Adds one paragraph per rule that is set. A user with no minimum length, no history
            // and no complexity yields an empty string and a blank label.
            StringBuilder s = new StringBuilder();

            if (user.MinPasswordLength > 0)
            {
                s.Append(string.Format("<p>Password must be at least {0} characters in length.</p>", user.MinPasswordLength));
            }
            if (user.PasswordHistoryLength > 0)
            {
                // A history length of 1 reads "the last password"; a length of 3 reads "one of the
                // last 3 passwords".
                s.Append(string.Format("<p>Password must be not equal to {0}.</p>", user.PasswordHistoryLength == 1 ? "the last password" : string.Format("one of the last {0} passwords", user.PasswordHistoryLength)));
            }
            if (user.UsePasswordComplexity)
            {
                // A fixed complexity text is used; only the on/off flag comes from the user.
                s.Append(
                            "<p>Password must not contain the user's account name or parts of the user's full name that exceed two consecutive characters.<br />\r\n" +
                            "                                     Password must contain characters from three of the following four categories:<br />\r\n" +
                            "                                     <ol>\r\n" +
                            "                                        <li>English uppercase characters (A through Z)</li>\r\n" +
                            "                                        <li>English lowercase characters (a through z)</li>\r\n" +
                            "                                        <li>Base 10 digits (0 through 9)</li>\r\n" +
                            "                                        <li>Non-alphabetic characters (for example, !, $, #, %)</li>\r\n" +
                            "                                     </ol>\r\n" +
                            "                                </p>"
                        );
            }
            return s.ToString();
        }

        /// <summary>
        /// Generates the password policies table.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>An HTML table containing the password policies.</returns>
        private string GeneratePolicies(UserForms user)
        {
            // The membership-provider variant can only report minimum length and the count of
            // non-alphanumeric characters.
            StringBuilder s = new StringBuilder();

            if (user.MinPasswordLength > 0)
            {
                s.Append(string.Format("<p>Password must be at least {0} characters in length.</p>", user.MinPasswordLength));
            }
            if (user.MinNonAlphanumericCharacters > 0)
            {
                // A count of 1 gives "character" and a count of 2 gives "characters".
                s.Append(string.Format("<p>Password must contain at least {0} non alphanumeric character{1}.</p>", user.MinNonAlphanumericCharacters, user.MinNonAlphanumericCharacters == 1 ? "" : "s"));
            }
            return s.ToString();
        }

        /// <summary>
        /// Handles the Click event of the cmdChange control. Performs a password chage for the current user.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void cmdChange_Click(object sender, EventArgs e)
        {
            // Clears messages from an earlier attempt so only this outcome is shown.
            lblStatus.Text = lblError.Text = "";
            string login = SPContext.Current.Web.CurrentUser.LoginName;
            // Declared as IUser so both account kinds share one code path. Only the User kind is
            // disposed later, in the finally block.
            var user = (IUser)null;
            if (login.Contains("\\"))
            {
                user = new User(login, txtCurrentPassword.Text, settings.ActiveDirectoryUser, settings.PossibleTypes);
            }
            else
            {
                user = new UserForms(login, txtCurrentPassword.Text);
            }

            // Replaced by the error message on failure. The finally block logs it and turns it
            // into the Success flag 1 or 0 sent to the workflow.
            string result = "Success";

            try
            {
                user.ChangePassword(txtNewPassword.Text);
                lblStatus.Text = Globals.GetLocalizedString("PasswordChanged");
                if (settings.ChangeConfirmation.Enabled)
                {
                    // Membership-provider users always get the confirmation. Directory users get
                    // it only if a filter passes: the main UserFilter when the confirmation filter
                    // is Inherited, otherwise the confirmation filter itself.
                    if (user is UserForms
                        || (settings.ChangeConfirmation.UserFilter.FilterType == UserFilterType.Inherited && settings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, user as User))
                        || (settings.ChangeConfirmation.UserFilter.FilterType != UserFilterType.Inherited && settings.ChangeConfirmation.UserFilter.Filter(SPContext.Current.Web.CurrentUser, user as User)))
                    {
                        try
                        {
                            // Any e-mail failure is caught and only logged, so a password that was
                            // changed is still reported as changed.
                            SPSecurity.RunWithElevatedPrivileges(() =>
                            {
                                EmailUtils.SendEmail(SPContext.Current.Site, SPContext.Current.Web.CurrentUser, settings.ChangeConfirmation, settings.SMTP, settings.DisableDebug);
                            });
                        }
                        catch (Exception ex)
                        {
                            LogOS log_os = new LogOS("HarePoint Password Change", settings.DisableDebug);
                            log_os.WriteError(string.Format("Can't send confirmation e-mail to {0}.", user.Login), ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when there is one, otherwise the outer one.
                if (ex.InnerException == null)
                {
                    // The greedy pattern removes everything from the first '(' to the last ')';
                    // for example "Access denied (code 5)." shows as "Access denied .". The
                    // unstripped message is kept in result.
                    lblError.Text = Regex.Replace(ex.Message, @"\(.*\)", "");
                    result = ex.Message;
                }
                else
                {
                    lblError.Text = Regex.Replace(ex.InnerException.Message, @"\(.*\)", "");
                    result = ex.InnerException.Message;
                }
                LogOS log_os = new LogOS("HarePoint Password Change", settings.DisableDebug);
                log_os.WriteError(string.Format("Password for user {0} has not been changed.", user.Login), ex);
                // Returning inside try still runs the finally block, so failed attempts are also
                // logged and passed to the workflow.
                return;
            }
            finally
            {
                // Releases the User's resources on success and on failure alike.
                if (user is User)
                {
                    (user as User).Dispose();
                }
                // Records every attempt with its result text when logging is enabled.
                if (settings.EnableLogs)
                    AppLog.Write(new Attempt(SPContext.Current.Site.Url, SPContext.Current.Web.CurrentUser, result));

                if (!string.IsNullOrEmpty(settings.OnChangeWorkflowName))
                {
                    // Only a root-web association that allows manual start and whose name matches
                    // exactly is used; if none is found, an error is logged below.
                    SPWorkflowAssociation workflow = SPContext.Current.Site.RootWeb.WorkflowAssociations.Cast<SPWorkflowAssociation>().FirstOrDefault(w => w.AllowManual && w.Name == settings.OnChangeWorkflowName);
                    if (workflow != null)
                    {
                        SPSecurity.RunWithElevatedPrivileges(() =>
                        {
                            // The site is reopened by ID inside the elevated delegate, so the
                            // workflow runs under the elevated identity instead of the SPContext
                            // objects opened for the current user.
                            using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                            {
                                // Every value is XML-escaped before it is placed in the data
                                // string. DN is null for membership-provider users, and Success is
                                // 1 only when result is still "Success".
                                elevatedSite.WorkflowManager.StartWorkflow(elevatedSite, workflow,
                                    string.Format("<Data><Login>{0}</Login><Password>{1}</Password><Email>{2}</Email><DN>{3}</DN><Success>{4}</Success></Data>",
                                    System.Security.SecurityElement.Escape(user.Login),
                                    System.Security.SecurityElement.Escape(user.Password),
                                    System.Security.SecurityElement.Escape(SPContext.Current.Web.CurrentUser.Email),
                                    System.Security.SecurityElement.Escape(user is User ? (user as User).DN : null),
                                    result == "Success" ? 1 : 0),
                                    SPWorkflowRunOptions.Synchronous | SPWorkflowRunOptions.Asynchronous);
                            }
                        });
                    }
                    else
                    {
                        LogOS log_os = new LogOS("HarePoint Password Change", settings.DisableDebug);
                        log_os.WriteError(string.Format("Can't find workflow {0}.", settings.OnChangeWorkflowName));
                    }
                }
            }
        }
    }
}
