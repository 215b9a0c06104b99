/*
 * Drives the site collection's settings page for the password change feature: each request
 * restores the saved AppSettings for the current site, and the first GET copies them into the
 * page's controls through FillControls. On Save, cmdSave_Click copies the controls back into that
 * same settings object, checks license keys in SaveLicenseKeys, persists with Update and then
 * redirects, or re-renders when license messages must stay visible. The ValidateCredentials and
 * ValidateFilter server validators set a shared validationFailed flag that cmdSave_Click checks
 * before doing anything. A fixed constant string is written into the two password boxes whenever a
 * credential is stored, and both saving and the test e-mail compare against it to decide whether
 * to keep the stored credential. Separate handlers toggle a site feature for a menu icon and send
 * a test e-mail with the SMTP values as currently typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using HarePoint.Diagnostics;
using HarePoint.Extensions;
using HarePoint.Licensing;
using HarePoint.BusinessCards.Layouts;

namespace HarePoint.PasswordChanger.Layouts
{
    public partial class SettingsPage : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        #region Fields

        /// <summary>
        /// Restored in every Page_Load, postbacks included, so each click handler works on a
        /// freshly loaded copy rather than one kept between requests.
        /// </summary>
        AppSettings settings;

        /// <summary>
        /// Set by either server validator when it rejects input; cmdSave_Click then returns without
        /// saving anything.
        /// </summary>
        bool validationFailed;
        /// <summary>
        /// Set by SaveLicenseKeys when key changes produce a message, so cmdSave_Click re-renders
        /// the page instead of redirecting away from that message.
        /// </summary>
        bool messageShown;

        #endregion

        /// <summary>
        /// Returning true makes the LayoutsPageBase infrastructure restrict this page to site
        /// collection administrators.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
            get
            {
                return true;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            settings = AppSettings.Restore(SPContext.Current.Site.Url);

            // Controls are filled only on the first GET; on postback their values come from view
            // state and posted data, which the click handlers then read.
            if (!IsPostBack)
            {
                // "None" is always index 0, which cmdSave_Click relies on to store no workflow.
                lstWorkflow.Items.Add("None");
                // Only root web workflow associations that allow manual start are listed, sorted
                // by name.
                lstWorkflow.Items.AddRange(
                    (from workflow in SPContext.Current.Site.RootWeb.WorkflowAssociations.Cast<SPWorkflowAssociation>()
                    where workflow.AllowManual
                    orderby workflow.Name
                    select new ListItem(workflow.Name)).ToArray()
                );

                FillControls();
            }
        }

        private void FillControls()
        {
            txtADUsername.Text = settings.ActiveDirectoryUser.Login;

            // ASP.NET does not render the Text of a password-mode TextBox, so the constant string
            // is set as the value attribute to show a filled box; the save and test-mail code
            // detect this same constant to mean the password was left as is.
            if(!Credentials.IsNullOrEmpty(settings.ActiveDirectoryUser))
            {
                txtADPassword.Attributes.Add("value", "56B808D3");
            }

            // The box is checked when the ActiveDirectory flag is missing from PossibleTypes, for
            // example when the types were saved as LocalMachine only.
            chkDoNotSearchInAD.Checked = (settings.PossibleTypes & UserType.ActiveDirectory) != UserType.ActiveDirectory;

            if (chkDoNotSearchInAD.Checked)
            {
                txtADUsername.Attributes.Add("disabled", "disabled");
                txtADPassword.Attributes.Add("disabled", "disabled");
            }

            txtPopupTitle.Text = settings.PopupTitle;
            chkGeneratePolicies.Checked = settings.GeneratePolicies;
            this.htmlPasswordPolicies.Text = settings.PasswordPolicies;

            chkEnableNotification.Checked = settings.ExpirationNotification.Enabled;
            chkOptionalNotification.Checked = settings.ExpirationNotification.Optional;
            txtFirstNotification.Text = settings.ExpirationNotification.First.ToString();
            // A value of -1 means the reminder is not set and is shown as an empty box;
            // cmdSave_Click maps an empty box back to -1.
            txtSecondNotification.Text = (settings.ExpirationNotification.Second != -1) ? settings.ExpirationNotification.Second.ToString() : string.Empty;
            txtEverydayNotification.Text = (settings.ExpirationNotification.EveryDay != -1) ? settings.ExpirationNotification.EveryDay.ToString() : string.Empty;

            lblSubjectNotification.Text = "<b>Subject:</b>&nbsp" + settings.ExpirationNotification.Subject;
            lblMessageNotification.Text = settings.ExpirationNotification.Message;
            // Plain-text messages have their newlines turned into <br /> so the label, which
            // renders HTML, keeps the line breaks.
            if (!settings.ExpirationNotification.SendMessageInHTML)
            {
                lblMessageNotification.Text = lblMessageNotification.Text.Replace("\n", "<br />");
            }
            if (settings.ExpirationNotification.CarbonCopy != CarbonCopyType.None)
            {
                lblCarbonCopyEmailsNotification.Text = "<b>" + settings.ExpirationNotification.CarbonCopy + ":</b>&nbsp" + string.Join("; ", settings.ExpirationNotification.CarbonCopyAddresses.ToArray());
            }

            chkEnableConfirmation.Checked = settings.ChangeConfirmation.Enabled;

            lblSubjectConfirmation.Text = "<b>Subject:</b>&nbsp" + settings.ChangeConfirmation.Subject;
            lblMessageConfirmation.Text = settings.ChangeConfirmation.Message;
            if (!settings.ChangeConfirmation.SendMessageInHTML)
            {
                lblMessageConfirmation.Text = lblMessageConfirmation.Text.Replace("\n", "<br />");
            }
            if (settings.ChangeConfirmation.CarbonCopy != CarbonCopyType.None)
            {
                lblCarbonCopyEmailsConfirmation.Text = "<b>" + settings.ChangeConfirmation.CarbonCopy + ":</b>&nbsp" + string.Join("; ", settings.ChangeConfirmation.CarbonCopyAddresses.ToArray());
            }

            // A stored workflow name that is no longer in the list, such as one removed or no
            // longer manual, falls back to "None" instead of failing on SelectedValue.
            lstWorkflow.SelectedValue = (lstWorkflow.Items.FindByValue(settings.OnChangeWorkflowName) == null) ? "None" : settings.OnChangeWorkflowName;

            chkEnableLogs.Checked = settings.EnableLogs;

            switch (settings.SendLogSummary)
            {
                case SendLogSummaryPeriod.Daily:     radioLogSummaryDaily.Checked = true;   break;
                case SendLogSummaryPeriod.Weekly:    radioLogSummaryWeekly.Checked = true;   break;
                case SendLogSummaryPeriod.Monthly:   radioLogSummaryMonthly.Checked = true;   break;
                case SendLogSummaryPeriod.Never:     radioLogSummaryNever.Checked = true;   break;
            }

            txtLogSummaryMail.Text = string.Join(", ", settings.LogSummaryReceivers.ToArray());
            txtLogEntryMaxAge.Text = settings.LogEntryMaxAge.ToString();
            txtLogEntryMaxCount.Text = settings.LogEntryMaxCount.ToString();

            // If the log list cannot be found on the root web, the view button is disabled and a
            // localized error is shown in its place.
            SPList list = SPContext.Current.Site.RootWeb.Lists.TryGetList("HarePoint Password Change Log List");
            if (list == null)
            {
                cmdViewLogs.Enabled = false;
                lblLogsError.Text = Globals.GetLocalizedString("SettingsPageLogListError");
            }
            else
            {
                // The client click returns the result of viewLogList, given the list's default
                // view URL.
                cmdViewLogs.OnClientClick = string.Format("return viewLogList('{0}')", list.DefaultViewUrl);
            }

            // The button caption reflects whether the menu icon feature is currently active at
            // site collection scope, matching what ShowOrHideIconInMenu will do on click.
            if (SPContext.Current.SiteFeatures.Contains(Globals.MenuIconFeatureId))
            {
                cmdShowHideIcon.Text = Globals.GetLocalizedString("SettingsPageDeActivate");
            }
            else
            {
                cmdShowHideIcon.Text = Globals.GetLocalizedString("SettingsPageActivate");
            }

            if (settings.UserFilter.FilterType == UserFilterType.Include)
            {
                radioIncludeFilter.Checked = true;
            }
            else if (settings.UserFilter.FilterType == UserFilterType.Exclude)
            {
                radioExcludeFilter.Checked = true;
            }

            usersEditor.CommaSeparatedAccounts = settings.UserFilter.CommaSeparatedAccounts;

            chkEnableCustomSMTP.Checked = settings.SMTP.Enabled;

            txtSMTPDomainName.Text = settings.SMTP.Host;
            txtSMTPPort.Text = settings.SMTP.Port.ToString();
            txtSMTPSenderDisplayName.Text = settings.SMTP.SenderDisplayName;
            txtSMTPSenderAddress.Text = settings.SMTP.SenderAddress;
            txtSMTPReplyToAddress.Text = settings.SMTP.ReplyToAddress;
            radioSMTPDefaultCredentials.Checked = settings.SMTP.UseDefaultCredentials;
            radioSMTPCustomCredentials.Checked = !settings.SMTP.UseDefaultCredentials;
            txtSMTPUserName.Text = settings.SMTP.Credentials.Login;
            if (!Credentials.IsNullOrEmpty(settings.SMTP.Credentials))
            {
                txtSMTPPassword.Attributes.Add("value", "56B808D3");
            }
            chkSMTPEnableSSLConnection.Checked = settings.SMTP.EnableSSL;

            lblSendingResult.Text = string.Empty;

            lblVersion.Text = "Version " + Globals.Version;

            lblTrialStatus.Text = string.Empty;
            lblLicenseStatus.Text = string.Empty;

            // The first branch covers unlicensed, keyless and trial states and always shows trial
            // status; the second covers valid paid licenses.
            if (!settings.LicenseInfo.Licensed ||
                settings.LicenseInfo.Type == LicenseType.None ||
                settings.LicenseInfo.Type == LicenseType.Trial)
            {
                // The expired text is used only when the install is unlicensed and the trial has
                // run out; otherwise the remaining trial days are formatted in.
                lblTrialStatus.Text = (!settings.LicenseInfo.Licensed && settings.LicenseInfo.TrialIsExpired) ? Globals.GetLocalizedString("TrialExpiredAdmin") : string.Format(Globals.GetLocalizedString("TrialLeftAdmin"), settings.LicenseInfo.TrialDaysLeft);
                switch (settings.LicenseInfo.Type)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        // The last argument is a plural suffix: 1 deployed server gives an empty
                        // suffix, 3 give "s".
                        lblLicenseStatus.Text = string.Format(Globals.GetLocalizedString("HasNotLicense"), settings.LicenseInfo.DeployedServersCount, (settings.LicenseInfo.DeployedServersCount == 1) ? string.Empty : "s");
                        break;
                    case LicenseType.People:
                        lblLicenseStatus.Text = string.Format(Globals.GetLocalizedString("PeopleLicenseBad"), settings.LicenseInfo.Count);
                        break;
                    case LicenseType.Server:
                        // Two suffixes are built, one for the licensed count and one for the
                        // deployed count; with Count 2 and 1 deployed the result is "s" and empty.
                        lblLicenseStatus.Text = string.Format(Globals.GetLocalizedString("ServerLicenseBad"), settings.LicenseInfo.Count, (settings.LicenseInfo.Count == 1) ? string.Empty : "s", settings.LicenseInfo.DeployedServersCount, (settings.LicenseInfo.DeployedServersCount == 1) ? string.Empty : "s");
                        break;
                }
            }
            else
            {
                switch (settings.LicenseInfo.Type)
                {
                    case LicenseType.People:
                        lblLicenseStatus.Text = string.Format(Globals.GetLocalizedString("PeopleLicenseGood"), settings.LicenseInfo.Count);
                        break;
                    case LicenseType.Server:
                        lblLicenseStatus.Text = string.Format(Globals.GetLocalizedString("ServerLicenseGood"), settings.LicenseInfo.Count, (settings.LicenseInfo.Count == 1) ? string.Empty : "s");
                        break;
                }
            }

            // Keys are joined with "; ", which SaveLicenseKeys splits back apart since both ';'
            // and ' ' are among its separators.
            txtLicenseKeys.Text = string.Join("; ", settings.LicenseInfo.Keys);

            switch (settings.PersonalActionType)
            {
                case PersonalActionUrlType.Default:
                    radioPersonalActionDefaultUrl.Checked = true;
                    break;
                case PersonalActionUrlType.Relative:
                    radioPersonalActionRelativeUrl.Checked = true;
                    txtPersonalActionUrl.Text = settings.PersonalActionUrl;
                    break;
                case PersonalActionUrlType.Absolute:
                    radioPersonalActionAbsoluteUrl.Checked = true;
                    txtPersonalActionUrl.Text = settings.PersonalActionUrl;
                    break;
            }

            chkDisableDebug.Checked = settings.DisableDebug;
            customizeAccessDenied.Checked = settings.IsCustomizeAccessDenied;

            // When customizing is off, the editor shows the default message so the administrator
            // starts from it when switching customizing on.
            if (settings.IsCustomizeAccessDenied)
            {
                this.accessDeniedHtml.Text = settings.AccessDeniedMessage;
            }
            else
            {
                this.accessDeniedHtml.Text = Globals.GetDefaultAccessDeniedMessage();
            }
        }

        protected void cmdSave_Click(object sender, EventArgs e)
        {
            // The server validators run before this click handler on postback and set the flag
            // when they reject input.
            if (validationFailed)
                return;

            try
            {
                // Turning the directory search off drops the stored directory account and limits
                // lookups to local machine users.
                if (chkDoNotSearchInAD.Checked)
                {
                    settings.ActiveDirectoryUser = null;
                    settings.PossibleTypes = UserType.LocalMachine;
                }
                else
                {
                    if(string.IsNullOrEmpty(txtADUsername.Text))
                    {
                        txtADPassword.Attributes.Add("value", string.Empty);
                    }
                    // A new credential is built only when the login changed or the password box no
                    // longer holds the constant set by FillControls; otherwise the stored password
                    // is kept.
                    if (txtADUsername.Text != settings.ActiveDirectoryUser.Login || txtADPassword.Text != "56B808D3")
                    {
                        settings.ActiveDirectoryUser = new Credentials(txtADUsername.Text, txtADPassword.Text);
                    }
                    settings.PossibleTypes = UserType.Any;
                }

                settings.PopupTitle = txtPopupTitle.Text;
                settings.GeneratePolicies = chkGeneratePolicies.Checked;
                // Policy text is taken from the editor only when generation is off; otherwise the
                // previously stored text is left untouched.
                if (!settings.GeneratePolicies)
                    settings.PasswordPolicies = this.htmlPasswordPolicies.Text;

                // With notifications off only the flag is cleared, so the stored reminder days
                // survive for the next time they are switched on.
                if (chkEnableNotification.Checked)
                {
                    settings.ExpirationNotification.Enabled = true;
                    settings.ExpirationNotification.Optional = chkOptionalNotification.Checked;
                    settings.ExpirationNotification.First = int.Parse(txtFirstNotification.Text);
                    settings.ExpirationNotification.Second = (txtSecondNotification.Text != string.Empty) ? int.Parse(txtSecondNotification.Text) : -1;
                    settings.ExpirationNotification.EveryDay = (txtEverydayNotification.Text != string.Empty) ? int.Parse(txtEverydayNotification.Text) : -1;
                }
                else
                {
                    settings.ExpirationNotification.Enabled = false;
                }

                settings.ChangeConfirmation.Enabled = chkEnableConfirmation.Checked;

                // Index 0 is the "None" entry added in Page_Load, stored as null.
                settings.OnChangeWorkflowName = (lstWorkflow.SelectedIndex == 0) ? null : lstWorkflow.SelectedValue;

                var userFilter = new UserFilter(radioIncludeFilter.Checked ? UserFilterType.Include : UserFilterType.Exclude, usersEditor.ResolvedEntities);

                // The license check time is reset to DateTime.MinValue only when the filter type
                // or the account list actually changed.
                if (settings.UserFilter.FilterType != userFilter.FilterType ||
                    settings.UserFilter.CommaSeparatedAccounts != userFilter.CommaSeparatedAccounts)
                {
                    settings.LicenseInfo.LastCheck = DateTime.MinValue;
                }

                settings.UserFilter = userFilter;

                settings.EnableLogs = chkEnableLogs.Checked;
                // With logs disabled, the summary schedule, receivers and limits keep their stored
                // values.
                if (settings.EnableLogs)
                {
                    if (radioLogSummaryDaily.Checked)
                    {
                        // The last-send date is moved only when the period changes, so re-saving
                        // with the same period does not shift the schedule.
                        if (settings.SendLogSummary != SendLogSummaryPeriod.Daily)
                        {
                            settings.LastLogSummarySend = DateTime.Today;
                        }
                        settings.SendLogSummary = SendLogSummaryPeriod.Daily;
                    }
                    else if (radioLogSummaryWeekly.Checked)
                    {
                        if (settings.SendLogSummary != SendLogSummaryPeriod.Weekly)
                        {
                            // Walks back to the most recent Monday; on a Thursday that is three
                            // steps back, on a Monday none.
                            var thisDay = DateTime.Today;
                            while (thisDay.DayOfWeek != DayOfWeek.Monday)
                                thisDay = thisDay.AddDays(-1);
                            settings.LastLogSummarySend = thisDay.Date;
                        }
                        settings.SendLogSummary = SendLogSummaryPeriod.Weekly;
                    }
                    else if (radioLogSummaryMonthly.Checked)
                    {
                        if (settings.SendLogSummary != SendLogSummaryPeriod.Monthly)
                        {
                            // The first day of the current month, so saving on the 17th stores the
                            // 1st.
                            settings.LastLogSummarySend = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                        }
                        settings.SendLogSummary = SendLogSummaryPeriod.Monthly;
                    }
                    else if (radioLogSummaryNever.Checked)
                    {
                        settings.SendLogSummary = SendLogSummaryPeriod.Never;
                    }

                    if (settings.SendLogSummary != SendLogSummaryPeriod.Never)
                    {
                        settings.LogSummaryReceivers = new List<string>(txtLogSummaryMail.Text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    }

                    // These parses are inside the try, but the catch below handles only
                    // SaveSettingsException, so a non-numeric value leaves this method as a
                    // FormatException.
                    settings.LogEntryMaxAge = int.Parse(txtLogEntryMaxAge.Text);
                    settings.LogEntryMaxCount = int.Parse(txtLogEntryMaxCount.Text);
                }

                if (chkEnableCustomSMTP.Checked)
                {
                    settings.SMTP.Enabled = true;
                    settings.SMTP.Host = txtSMTPDomainName.Text;
                    settings.SMTP.Port = int.Parse(txtSMTPPort.Text);
                    settings.SMTP.SenderDisplayName = txtSMTPSenderDisplayName.Text;
                    settings.SMTP.SenderAddress = txtSMTPSenderAddress.Text.Trim();
                    settings.SMTP.ReplyToAddress = txtSMTPReplyToAddress.Text.Trim();
                    settings.SMTP.UseDefaultCredentials = radioSMTPDefaultCredentials.Checked;
                    if (!settings.SMTP.UseDefaultCredentials)
                    {
                        // Same rule as the directory account: an unchanged login with the constant
                        // still in the box keeps the stored SMTP credential.
                        if (txtSMTPUserName.Text == settings.SMTP.Credentials.Login && txtSMTPPassword.Text == "56B808D3")
                        {
                            settings.SMTP.Credentials = settings.SMTP.Credentials;
                        }
                        else
                        {
                            settings.SMTP.Credentials = new Credentials(txtSMTPUserName.Text, txtSMTPPassword.Text);
                        }
                    }
                    settings.SMTP.EnableSSL = chkSMTPEnableSSLConnection.Checked;
                }
                else
                {
                    // With custom SMTP off only the flag changes, so the stored host, port and
                    // credentials remain.
                    settings.SMTP.Enabled = false;
                }

                // Runs before Update, so when SaveLicenseKeys throws for mixed key types none of
                // the changes above are persisted.
                SaveLicenseKeys(settings);

                // The three radio buttons share a group, so at most one of these blocks applies;
                // the URL text is stored only for relative or absolute types.
                if (radioPersonalActionDefaultUrl.Checked)
                {
                    settings.PersonalActionType = PersonalActionUrlType.Default;
                    settings.PersonalActionUrl = string.Empty;
                }
                if (radioPersonalActionRelativeUrl.Checked)
                {
                    settings.PersonalActionType = PersonalActionUrlType.Relative;
                    settings.PersonalActionUrl = txtPersonalActionUrl.Text;
                }
                if (radioPersonalActionAbsoluteUrl.Checked)
                {
                    settings.PersonalActionType = PersonalActionUrlType.Absolute;
                    settings.PersonalActionUrl = txtPersonalActionUrl.Text;
                }

                settings.DisableDebug = chkDisableDebug.Checked;

                settings.IsCustomizeAccessDenied = customizeAccessDenied.Checked;
                if (settings.IsCustomizeAccessDenied)
                {
                    settings.AccessDeniedMessage = this.accessDeniedHtml.Text;
                }
                else
                {
                    settings.AccessDeniedMessage = "";
                }

                // Persists every change made above to the current site in one call.
                settings.Update(SPContext.Current.Site);
                
                // When license messages were produced, the page is refilled and shown again so the
                // administrator can read them; otherwise it goes back to site settings.
                if(messageShown)
                {
                    FillControls();
                }
                else
                {
                    Response.Redirect(string.Format("{0}/{1}/settings.aspx", SPContext.Current.Site.Url, "_layouts/15"));
                }
            }
            catch (SaveSettingsException)
            {
            }
        }

        /// <summary>
        /// Server validator for the directory account. An empty login passes, as does an unchanged
        /// login with the constant password; any other pair is tried against the directory through
        /// the User class.
        /// </summary>
        protected void ValidateCredentials(object sender, ServerValidateEventArgs args)
        {
            CustomValidator validator = sender as CustomValidator;

            if (string.IsNullOrEmpty(txtADUsername.Text))
            {
                args.IsValid = true;
                return;
            }

            // Restores a fresh copy into a local that shadows the field, only to compare against
            // the stored login.
            AppSettings settings = AppSettings.Restore(SPContext.Current.Site.Url);

            if (txtADUsername.Text == settings.ActiveDirectoryUser.Login &&
                txtADPassword.Text == "56B808D3")
            {
                args.IsValid = true;
                return;
            }

            Credentials testCredentials = new Credentials(txtADUsername.Text, txtADPassword.Text);

            using (var user = new HarePoint.PasswordChanger.User(testCredentials.Login, testCredentials.Password, testCredentials))
            {
                // An account resolved as a local machine user is rejected, since this box is for a
                // directory account.
                if (user.Type == UserType.LocalMachine)
                {
                    validator.Text = Globals.GetLocalizedString("ADCredentialsLocal");

                    validationFailed = true;
                    args.IsValid = false;
                    return;
                }

                // Accounts that are invalid or fail authentication are rejected with the domain
                // and name in the message; a directory access exception, if one occurred, is also
                // written to the log.
                if (user.Type == UserType.Invalid || user.IsAuthenticated() == false)
                {
                    validator.Text = string.Format(Globals.GetLocalizedString("ADCredentialsInvalid"), user.Domain, user.Name);

                    validationFailed = true;
                    args.IsValid = false;

                    if (user.DomainAccessException != null)
                    {
                        var log = new LogOS("HarePoint Password Change", settings.DisableDebug);
                        log.WriteError(validator.Text, user.DomainAccessException);
                    }
                    return;
                }

                args.IsValid = true;
            }
        }

        /// <summary>
        /// Server validator for the user filter, applied only when no directory login is entered;
        /// with one entered it always passes.
        /// </summary>
        protected void ValidateFilter(object sender, ServerValidateEventArgs args)
        {
            if (!string.IsNullOrEmpty(txtADUsername.Text))
            {
                args.IsValid = true;
                return;
            }

            PickerEntity entity;
            foreach (var item in usersEditor.ResolvedEntities)
            {
                entity = item as PickerEntity;
                // An entity counts as a group if its PrincipalType is DistributionList or
                // SecurityGroup, ignoring case, or if its entity type or group name marks it as a
                // security group or distribution list; any one such entity fails validation.
                if ((entity.EntityData.Contains("PrincipalType") && string.Equals(entity.EntityData["PrincipalType"].ToString(), "DistributionList", StringComparison.InvariantCultureIgnoreCase)) ||
                    (entity.EntityData.Contains("PrincipalType") && string.Equals(entity.EntityData["PrincipalType"].ToString(), "SecurityGroup", StringComparison.InvariantCultureIgnoreCase)) ||
                    (entity.EntityType == "SecGroup" || entity.EntityType == "DL" || entity.EntityGroupName == "Security Group" || entity.EntityGroupName == "Distribution List"))
                {
                    validationFailed = true;
                    args.IsValid = false;
                    return;
                }
            }

            args.IsValid = true;
        }

        /// <summary>
        /// Builds a LicenseInfo from the typed keys, carrying over the stored installation time and
        /// used trial keys, and replaces the stored license only when the set of valid keys
        /// changed.
        /// </summary>
        private void SaveLicenseKeys(AppSettings settings)
        {
            // Splits on whitespace, ';', ',' and '.', dropping empties, so "A; B,C" gives three
            // keys.
            string[] keys = txtLicenseKeys.Text.Split(new char[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            LicenseInfo licenseInfo = new LicenseInfo(keys, SPContext.Current.Site.Url, settings.LicenseInfo.InstallationTime, settings.LicenseInfo.UsedTrialKeys);

            // Keys of different license types cannot be mixed; the exception aborts cmdSave_Click
            // before Update, and its catch swallows it, leaving this label as the only feedback.
            if (licenseInfo.Type == LicenseType.Multiple)
            {
                lblLicenseStatus.Text = Globals.GetLocalizedString("DifferentKeysTypes");
                throw new SaveSettingsException(Globals.GetLocalizedString("DifferentKeysTypes"));
            }

            // Messages are built for keys newly added, keys removed, and typed keys that
            // LicenseInfo did not accept as valid.
            var changes =
                (from key in licenseInfo.Keys.Except(settings.LicenseInfo.Keys) select string.Format(Globals.GetLocalizedString("KeyAdded"), key))
                    .Concat(from key in settings.LicenseInfo.Keys.Except(licenseInfo.Keys) select string.Format(Globals.GetLocalizedString("KeyRemoved"), key))
                    .Concat(from key in keys.Except(licenseInfo.Keys) select string.Format(Globals.GetLocalizedString("KeyInvalid"), key));

            if (changes.Any())
            {
                messageShown = true;
                lblChangesOfLicense.Text = string.Join(", ", changes.ToArray()) + ".";
            }

            // Checks the symmetric difference of old and new valid keys: old {A,B} and new {B,C}
            // give {A,C}, so the license is replaced; identical sets give nothing and the stored
            // info is kept.
            if (licenseInfo.Keys.Union(settings.LicenseInfo.Keys).Except(licenseInfo.Keys.Intersect(settings.LicenseInfo.Keys)).Any()) //are there changes in keys
            {
                settings.LicenseInfo = licenseInfo;

                // A trial key that was not cleared gets an extra note appended to the change
                // message.
                if (licenseInfo.Type == LicenseType.Trial && licenseInfo.TrialCleared == false)
                {
                    lblChangesOfLicense.Text += Globals.GetLocalizedString("SettingsPageTrialKeyUsed");
                }
            }
        }

        /// <summary>
        /// Toggles the menu icon feature on the site collection, logging any failure, then reloads
        /// this page so FillControls shows the new button caption.
        /// </summary>
        protected void ShowOrHideIconInMenu(object sender, EventArgs e)
        {
            AppSettings settings = new AppSettings();
            SPSite currentSite = SPContext.Current.Site;

            // Unsafe updates are enabled only for the feature change; the previous value is put
            // back after the try, which the catch-all lets the code always reach.
            bool unsafeUpdates = currentSite.AllowUnsafeUpdates;
            currentSite.AllowUnsafeUpdates = true;
            try
            {
                if (SPContext.Current.SiteFeatures.Contains(Globals.MenuIconFeatureId))
                {
                    currentSite.Features.Remove(Globals.MenuIconFeatureId);
                }
                else
                {
                    currentSite.Features.Add(Globals.MenuIconFeatureId);
                }
            }
            catch (Exception ex)
            {
                // A new AppSettings is used here rather than the restored one, so the debug flag
                // is whatever its constructor sets.
                var logOS = new LogOS("HarePoint Password Change", settings.DisableDebug);
                logOS.WriteError(Globals.GetLocalizedString("SettingsPageCannotActivate"), ex);
            }
            currentSite.AllowUnsafeUpdates = unsafeUpdates;

            Response.Redirect(string.Format("{0}/{1}/HarePointPasswordChange/SettingsPage.aspx", SPContext.Current.Site.Url, "_layouts/15"));
        }

        /// <summary>
        /// Sends a test message built from the SMTP fields as currently typed, without saving them,
        /// to the current user's address and shows the result in green or red.
        /// </summary>
        protected void cmdSendTestEmail_Click(object sender, EventArgs e)
        {
            SPSecurity.CodeToRunElevated testEmailSending = null;

            AppSettings settings = AppSettings.Restore(SPContext.Current.Site.Url);

            EmailSettings template = new EmailSettings();
            template.Subject = Globals.GetLocalizedString("TestMessageSubject");
            template.Message = Globals.GetLocalizedString("TestMessageBody");

            SMTPSettings smtp = new SMTPSettings();
            smtp.Enabled = true;
            smtp.Host = txtSMTPDomainName.Text;
            smtp.SenderDisplayName = txtSMTPSenderDisplayName.Text;
            smtp.SenderAddress = txtSMTPSenderAddress.Text;
            smtp.ReplyToAddress = txtSMTPReplyToAddress.Text;
            smtp.UseDefaultCredentials = radioSMTPDefaultCredentials.Checked;
            // Same credential rule as cmdSave_Click: an unchanged login with the constant password
            // reuses the stored credential, otherwise the typed pair is used.
            if (!smtp.UseDefaultCredentials)
            {
                if (txtSMTPUserName.Text == settings.SMTP.Credentials.Login && txtSMTPPassword.Text == "56B808D3")
                {
                    settings.SMTP.Credentials = settings.SMTP.Credentials;
                    smtp.Credentials = settings.SMTP.Credentials;
                }
                else
                {
                    settings.SMTP.Credentials = new Credentials(txtSMTPUserName.Text, txtSMTPPassword.Text);
                    smtp.Credentials = new Credentials(txtSMTPUserName.Text, txtSMTPPassword.Text);                    
                }
            }
            smtp.EnableSSL = chkSMTPEnableSSLConnection.Checked;

            try
            {
                // The port is parsed inside the try so a bad value shows its error text in the
                // result label instead of failing the request.
                smtp.Port = int.Parse(txtSMTPPort.Text);
                // The test goes to the current user's own address, so an empty profile e-mail
                // stops it with a readable message.
                if (String.IsNullOrEmpty(SPContext.Current.Web.CurrentUser.Email))
                    throw new ApplicationException("Can not send test e-mail: an e-mail address in your SharePoint profile is empty.");

                if (testEmailSending == null)
                {
                    testEmailSending = delegate()
                    {
                        EmailUtils.SendEmail(SPContext.Current.Site, SPContext.Current.Web.CurrentUser, template, smtp, settings.DisableDebug);
                    };
                }

                // The send runs under elevated privileges; the delegate reads the template, SMTP
                // values and debug flag captured from this method.
                SPSecurity.RunWithElevatedPrivileges(testEmailSending);

                lblSendingResult.ForeColor = System.Drawing.Color.Green;
                // When the SMTP settings raised an SSL warning during sending, it is shown ahead
                // of the success text.
                if (smtp.isSSLWarning)
                    lblSendingResult.Text = smtp.SSLWarning + Environment.NewLine + Globals.GetLocalizedString("TestMessageSent");
                else
                    lblSendingResult.Text = Globals.GetLocalizedString("TestMessageSent");
            }
            catch (Exception ex)
            {
                lblSendingResult.ForeColor = System.Drawing.Color.Red;
                lblSendingResult.Text = ex.Message;
            }
        }

        /// <summary>
        /// Leaves for site settings without touching the stored settings.
        /// </summary>
        protected void cmdCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(string.Format("{0}/{1}/settings.aspx", SPContext.Current.Site.Url, "_layouts/15"));
        }
    }
}
