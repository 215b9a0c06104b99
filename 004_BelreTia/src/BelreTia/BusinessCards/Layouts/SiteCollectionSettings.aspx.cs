/*
 * Serves a SharePoint site-collection settings page for the card display: credentials for AD
 * lookups, include and exclude lists, sort order, card template, border and sizes, and license
 * keys. Each request restores the site's stored AppSettings into _settings, and the first
 * (non-postback) request copies them into the controls through FillControls. On OK, the server
 * validators ValidateCredentials and ValidateSizes run first. cmdOK_Click then copies the controls
 * back into _settings, merges the license keys, writes the settings to the site and redirects,
 * unless license messages must stay visible. The online status button toggles a site feature at
 * once, apart from OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.PasswordChanger;
using BelreTia.Diagnostics;
using HarePoint.Extensions;
using BelreTia.Web.UI;
using BelreTia.Licensing;
using Newtonsoft.Json;
using HarePoint.BusinessCards;

namespace BelreTia.BusinessCards.Layouts
{
    /// <summary>
    /// Rendered from the Layouts folder, so the controls below are bound by the page markup, and
    /// the validator handlers are attached there too.
    /// </summary>
    public class SiteCollectionSettings : LayoutsPageBase
    {
        /// <summary>
        /// Rebuilt from the site on every request by Page_Load, so changes made to it in a failed
        /// OK click are discarded with the request.
        /// </summary>
        AppSettings _settings;

        /// <summary>
        /// Set by ValidateCredentials when new credentials are rejected; cmdOK_Click checks it
        /// besides IsValid before saving anything.
        /// </summary>
        bool _validationFail;
        /// <summary>
        /// Set by SaveLicenseKeys when there is a license change to report; it keeps cmdOK_Click
        /// from redirecting away before the message is seen.
        /// </summary>
        bool _messageShown;

        protected HyperLink siteRootLink;
        protected TextBox txtADUsername;
        protected TextBox txtADPassword;
        protected Label lblAccessDenied;
        protected PeopleEditor peIncluded;
        protected Label lblIncludedError;
        protected PeopleEditor peExcluded;
        protected Label lblExcludedError;
        protected Button cmdToggleOnlineStatus;
        protected CheckBox chkUseCommunicatorStatus;
        protected DropDownList lstSortKeys;
        protected RadioButton radioSortAsc;
        protected RadioButton radioSortDesc;
        protected HtmlGenericControl variablesDiv;
        protected DropDownList lstPatterns;
        protected InputFormTextBoxWithTemplates htmlCardTemplate;
        protected HtmlGenericControl previewDiv;
        protected DropDownList lstBorderStyle;
        protected DropDownList lstBorderColor;
        protected TextBox txtBorderWidth;
        protected TextBox txtCardMargin;
        protected TextBox txtCardPadding;
        protected TextBox txtCardWidth;
        protected TextBox txtCardHeight;
        protected TextBox txtPhotoWidth;
        protected TextBox txtPhotoHeight;
        protected Button cmdEditProperties;
        protected Label lblPropertiesError;
        protected Label lblVersion;
        protected Label lblTrial;
        protected Label lblLicenseStatus;
        protected TextBox txtLicenseKeys;
        protected Label lblLicenseChanges;
        protected Button cmdOK;
        protected Button cmdCancel;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Pressing Enter in any box submits through OK, so the validators and the save path
            // run.
            this.Page.Form.DefaultButton = cmdOK.UniqueID;

            // Must run before any click handler or validator, since they all read _settings.
            _settings = AppSettings.Restore(SPContext.Current.Site);

            // On postbacks the controls keep the user's edits through view state, so they are
            // filled only once.
            if (!IsPostBack)
                FillControls();
        }

        protected void cmdOK_Click(object sender, EventArgs e)
        {
            // _validationFail covers the credentials check; IsValid covers every validator on the
            // page.
            if (_validationFail || !IsValid)
                return;

            try
            {
                // Keeps the stored credentials when the password box still holds the placeholder
                // written by FillControls.
                SaveCredentials();

                // Only entries the people pickers have resolved are saved; unresolved text is
                // dropped.
                _settings.IncludedList = UserUnitData.GetUserUnitsFromPickerEntities(peIncluded.ResolvedEntities);
                _settings.ExcludedList = UserUnitData.GetUserUnitsFromPickerEntities(peExcluded.ResolvedEntities);
                // Any state other than Ascending checked is saved as Descending.
                _settings.SortOptions = new SortOptions(
                    lstSortKeys.SelectedValue,
                    (radioSortAsc.Checked
                        ? SortDirection.Ascending
                        : SortDirection.Descending));

                _settings.UseCommunicatorStatus = chkUseCommunicatorStatus.Checked;

                // ValidateSizes has made sure that int.Parse reads each box; only
                // SaveSettingsException is caught here.
                _settings.CardTemplate = new Template(
                    "Custom",
                    htmlCardTemplate.Text,
                    new BorderOptions(
                        (BorderStyle)int.Parse(lstBorderStyle.SelectedValue),
                        (KnownColor)int.Parse(lstBorderColor.SelectedValue),
                        int.Parse(txtBorderWidth.Text)),
                    new SizeOptions(
                        int.Parse(txtCardMargin.Text),
                        int.Parse(txtCardPadding.Text),
                        int.Parse(txtCardWidth.Text),
                        int.Parse(txtCardHeight.Text),
                        int.Parse(txtPhotoWidth.Text),
                        int.Parse(txtPhotoHeight.Text)));

                // Throws SaveSettingsException on mixed key types, so Update below is skipped and
                // nothing from this click is written.
                SaveLicenseKeys();

                // Writes every change made above to the site in one call; until then they live
                // only in _settings.
                _settings.Update(SPContext.Current.Site);

                // Response.Redirect(string) ends the response, so the refill below runs only when
                // license messages are being shown.
                if (!_messageShown)
                    Response.Redirect(string.Format("{0}/_layouts/settings.aspx", SPContext.Current.Site.Url));

                // Refreshes the controls from the updated settings, for example the license status
                // and key list.
                FillControls();
            }
            catch (SaveSettingsException)
            {
            }
        }

        /// <summary>
        /// Leaves without saving; no validation result is checked.
        /// </summary>
        protected void cmdCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(string.Format("{0}/_layouts/settings.aspx", SPContext.Current.Site.Url));
        }

        /// <summary>
        /// Adds the online status feature to the site if it is absent and removes it if present,
        /// then relabels the button to match the new state.
        /// </summary>
        protected void cmdToggleOnlineStatus_Click(object sender, EventArgs e)
        {
            var site = SPContext.Current.Site;

            // Saved so the site's own setting is put back afterwards.
            var allowUnsafeUpdates = site.AllowUnsafeUpdates;

            // Lets the feature change go through during this request without SharePoint refusing
            // it as an unsafe update.
            site.AllowUnsafeUpdates = true;

            try
            {
                if (site.Features.Contains(Globals.OnlineStatusFeatureGuid))
                {
                    site.Features.Remove(Globals.OnlineStatusFeatureGuid);

                    cmdToggleOnlineStatus.Text = "Enable Online Status";
                }
                else
                {
                    site.Features.Add(Globals.OnlineStatusFeatureGuid);

                    cmdToggleOnlineStatus.Text = "Disable Online Status";
                }
            }
            catch (Exception ex)
            {
                var logErr = new LogOS("HarePoint Business Cards");

                // The failure is only logged, and the button text stays as it was, so the label
                // still matches the feature state.
                logErr.WriteError("Can't activate/deactivate online status feature.", ex);
            }

            // Runs after both the success and the logged-failure paths.
            site.AllowUnsafeUpdates = allowUnsafeUpdates;
        }

        /// <summary>
        /// Copies _settings into every control and emits the client-side data used by the template
        /// designer.
        /// </summary>
        void FillControls()
        {
            siteRootLink.Text = SPContext.Current.Site.RootWeb.Title;

            // The password box gets its value through a rendered attribute rather than Text; it
            // defaults to empty when no credentials are stored.
            txtADPassword.Attributes.Add("value", "");

            // Active Directory credentials

            if (!Credentials.IsNullOrEmpty(_settings.ADReader))
            {
                txtADUsername.Text = _settings.ADReader.Login;
                // Shows a placeholder instead of the stored password: the first N characters of
                // the constant string, where N is the stored password's length capped at the
                // constant's length. For example, a stored 8-character password shows the
                // constant's first 8 characters.
                txtADPassword.Attributes.Add("value", "14EA9AD0-F0AF-4535-9C9C-9203CF901F6B".Substring(0, Math.Min(_settings.ADReader.Password.Length, "14EA9AD0-F0AF-4535-9C9C-9203CF901F6B".Length)));
            }

            // include/exclude lists
            foreach (var included in _settings.IncludedList)
                peIncluded.CommaSeparatedAccounts += "," + included.Name;

            foreach (var excluded in _settings.ExcludedList)
                peExcluded.CommaSeparatedAccounts += "," + excluded.Name;

            // properties

            var list = new List<string>();

            // Only properties of the five listed syntaxes can be sort keys; any other syntax falls
            // through the switch and is skipped.
            foreach (var property in _settings.AllProperties)
            {
                switch (property.Syntax)
                {
                    case PropertySyntax.Bool:
                    case PropertySyntax.Int:
                    case PropertySyntax.Number:
                    case PropertySyntax.DateTime:
                    case PropertySyntax.String:
                        list.Add(property.DisplayName);
                        break;
                }
            }

            // Sorted so the drop-down lists the keys alphabetically.
            list.Sort();

            lstSortKeys.Items.Clear();
            // The stored key is preselected by an exact, case-sensitive invariant-culture match;
            // if none matches, no item is marked selected.
            lstSortKeys.Items.AddRange(
                list.Select(
                    key => new ListItem(key)
                           {
                               Selected =
                                   string.Equals(key, _settings.SortOptions.Key, StringComparison.InvariantCulture)
                           })
                    .ToArray());

            radioSortAsc.Checked = (_settings.SortOptions.Direction == SortDirection.Ascending);
            radioSortDesc.Checked = (_settings.SortOptions.Direction == SortDirection.Descending);

            // Border and color

            lstBorderStyle.Items.Clear();

            // Lists WebControls BorderStyle values 1 to 9, None through Outset, leaving out
            // NotSet; the item value is the integer that cmdOK_Click casts back.
            for (var i = 1; i < 10; i++)
            {
                var style = ((BorderStyle)i);
                var item = new ListItem(
                    style.ToString(),
                    i.ToString(CultureInfo.InvariantCulture))
                           {
                               Selected = _settings.CardTemplate.Border.Style == style
                           };

                lstBorderStyle.Items.Add(item);
            }

            lstBorderColor.Items.Clear();

            // Values 28 to 167 of KnownColor are the named colors AliceBlue through YellowGreen,
            // leaving out the system colors and Transparent.
            for (var i = 28; i < 168; i++)
            {
                var color = ((KnownColor)i);

                var item = new ListItem(
                    color.ToString().SeparateWords(),
                    i.ToString(CultureInfo.InvariantCulture))
                           {
                               Selected = _settings.CardTemplate.Border.Color == color
                           };

                // Each option carries its color as a hex RGB string in an rgb attribute.
                item.Attributes.Add("rgb", color.ToHexRgbString());

                lstBorderColor.Items.Add(item);
            }

            // sizes

            txtBorderWidth.Text = _settings.CardTemplate.Border.Width.ToString(CultureInfo.InvariantCulture);

            txtCardMargin.Text = _settings.CardTemplate.Size.CardMargin.ToString(CultureInfo.InvariantCulture);
            txtCardPadding.Text = _settings.CardTemplate.Size.CardPadding.ToString(CultureInfo.InvariantCulture);
            txtCardWidth.Text = _settings.CardTemplate.Size.CardSize.Width.ToString(CultureInfo.InvariantCulture);
            txtCardHeight.Text = _settings.CardTemplate.Size.CardSize.Height.ToString(CultureInfo.InvariantCulture);
            txtPhotoWidth.Text = _settings.CardTemplate.Size.PhotoSize.Width.ToString(CultureInfo.InvariantCulture);
            txtPhotoHeight.Text = _settings.CardTemplate.Size.PhotoSize.Height.ToString(CultureInfo.InvariantCulture);

            // other options

            cmdToggleOnlineStatus.Text =
                string.Format(
                    "{0} Online Status",
                    SPContext.Current.SiteFeatures.Contains(Globals.OnlineStatusFeatureGuid)
                        ? "Disable"
                        : "Enable");

            chkUseCommunicatorStatus.Checked = _settings.UseCommunicatorStatus;

            // template designer

            lstPatterns.Items.Clear();
            // The current template takes value 0 and pattern i takes value i+1, matching the
            // script array below, where the current template is unshifted to index 0.
            lstPatterns.Items.Add(new ListItem(_settings.ActualCardTemplate.Name, "0"));

            for (var i = 0; i < Globals.Patterns.Length; i++)
                lstPatterns.Items.Add(new ListItem(Globals.Patterns[i].Name, (i + 1).ToString(CultureInfo.InvariantCulture)));

            htmlCardTemplate.Text = _settings.CardTemplate.Text;

            // These names become the template box's insertable hints; the fixed entry is sorted in
            // with the property names.
            var propertyHintList = new List<string> { "SP Default Photo" };
            propertyHintList.AddRange(_settings.ADProperties.Select(property => property.DisplayName));
            propertyHintList.AddRange(_settings.SPProperties.Select(property => property.DisplayName));
            propertyHintList.Sort();

            htmlCardTemplate.Templates = string.Join(",", propertyHintList.ToArray());
            htmlCardTemplate.HelpUrl = string.Format(
                    "{0}/_layouts/HarePointBusinessCards/TemplateHelp.htm",
                    SPContext.Current.Site.Url);

            // properties

            var sb = new StringBuilder("<script type='text/javascript'>");

            // ToDictionary keys each property by display name, so duplicate display names in
            // either list would throw ArgumentException.
            sb.Append("adProperties = ").Append(JsonConvert.SerializeObject(_settings.ADProperties.ToDictionary(x => x.DisplayName))).Append(';');
            sb.Append("spProperties = ").Append(JsonConvert.SerializeObject(_settings.SPProperties.ToDictionary(x => x.DisplayName))).Append(';');
            // Declares the patterns array, which the next statement extends at the front with the
            // site's current template.
            sb.Append(string.Format("patterns = {0};", JsonConvert.SerializeObject(Globals.Patterns)));
            sb.Append(string.Format("patterns.unshift({0});", JsonConvert.SerializeObject(_settings.ActualCardTemplate)));

            sb.Append("</script>");

            variablesDiv.InnerHtml = sb.ToString();

            var list1 = SPContext.Current.Site.RootWeb.Lists.TryGetList("HarePoint Business Cards Property List");

            // Without the root web's property list the edit button is disabled and an error is
            // shown instead.
            if (list1 == null)
            {
                cmdEditProperties.Enabled = false;
                lblPropertiesError.Text = "Property list does not exist, please reinstall HarePoint Business Cards.";
            }
            else
            {
                // The client handler receives the list's default view URL.
                cmdEditProperties.OnClientClick = string.Format("return viewPropertyList('{0}')", list1.DefaultViewUrl);
            }

            lblVersion.Text = "Version " + Globals.Version;

            // Skipped entirely when no license info is stored, leaving the license labels and key
            // box as they are in the markup.
            if (_settings.LicenseInfo != null)
            {
                if (_settings.LicenseInfo.Type == LicenseType.None
                    || _settings.LicenseInfo.Type == LicenseType.Trial)
                {
                    // For example, 3 days left gives "Trial mode: 3 days left.", 1 gives "Trial
                    // mode: 1 day left.", and 0 or fewer gives the expired text.
                    lblTrial.Text =
                        (_settings.LicenseInfo.TrialDaysLeft > 0
                            ? string.Format(
                                "Trial mode: {0} day{1} left.",
                                _settings.LicenseInfo.TrialDaysLeft,
                                _settings.LicenseInfo.TrialDaysLeft == 1 ? "" : "s")
                            : "Trial mode has expired.");
                }
                else
                {
                    lblTrial.Text = "";
                }
                // For example, a count of 1 gives "1 server was found…" and 3 gives "3 servers
                // were found…".
                lblLicenseStatus.Text =
                    string.Format(
                        "{0} server{1} found where the product is installed.",
                        _settings.LicenseInfo.DeployedServersCount,
                        (_settings.LicenseInfo.DeployedServersCount > 1 ? "s were" : " was"));

                // Shown comma-separated; SaveLicenseKeys splits on commas and other separators, so
                // the text round-trips.
                txtLicenseKeys.Text = string.Join(", ", _settings.LicenseInfo.Keys);
            }
        }

        /// <summary>
        /// Server validator for the credential boxes; an unchanged placeholder passes without
        /// re-checking the stored account.
        /// </summary>
        protected void ValidateCredentials(object sender, ServerValidateEventArgs args)
        {
            // Both boxes empty is accepted, and SaveCredentials then stores those empty
            // credentials.
            if (string.IsNullOrEmpty(txtADUsername.Text) && string.IsNullOrEmpty(txtADPassword.Text))
            {
                args.IsValid = true;
                return;
            }

            var core = new Credentials(txtADUsername.Text, txtADPassword.Text);

            // Same login and the exact placeholder FillControls wrote means the user left the
            // password untouched.
            if (!Credentials.IsNullOrEmpty(_settings.ADReader)
                && core.Login.Equals(_settings.ADReader.Login)
                && core.Password.Length == _settings.ADReader.Password.Length
                && core.Password.Equals("14EA9AD0-F0AF-4535-9C9C-9203CF901F6B".Substring(0, Math.Min(_settings.ADReader.Password.Length, "14EA9AD0-F0AF-4535-9C9C-9203CF901F6B".Length))))
            {
                args.IsValid = true;

                return;
            }

            // Otherwise the result comes from Credentials.IsValid on the new login and password.
            args.IsValid = core.IsValid;

            // Recorded so cmdOK_Click can stop even if it runs without rechecking this validator.
            if (!args.IsValid)
                _validationFail = true;
        }

        /// <summary>
        /// Server validator for the seven size boxes; it checks only that each parses as an int, so
        /// zero and negative values pass.
        /// </summary>
        protected void ValidateSizes(object sender, ServerValidateEventArgs args)
        {
            int number;
            // All stops at the first box that fails to parse.
            args.IsValid = new[] { txtBorderWidth, txtCardMargin, txtCardPadding, txtCardWidth, txtCardHeight, txtPhotoWidth, txtPhotoHeight }
                .All(box => int.TryParse(box.Text, out number));
        }

        /// <summary>
        /// Replaces _settings.ADReader with the posted login and password unless they equal the
        /// stored login plus the placeholder.
        /// </summary>
        void SaveCredentials()
        {
            var credentials = new Credentials(txtADUsername.Text, txtADPassword.Text);

            // Same test as in ValidateCredentials; if it matched, storing the posted values would
            // replace the real password with the placeholder text.
            if (!Credentials.IsNullOrEmpty(_settings.ADReader)
                && credentials.Login.Equals(_settings.ADReader.Login)
                && credentials.Password.Length == _settings.ADReader.Password.Length
                && credentials.Password.Equals("14EA9AD0-F0AF-4535-9C9C-9203CF901F6B".Substring(0, Math.Min(_settings.ADReader.Password.Length, "14EA9AD0-F0AF-4535-9C9C-9203CF901F6B".Length))))
            {
                return;
            }

            _settings.ADReader = credentials;
        }

        /// <summary>
        /// Parses the key box into a new LicenseInfo, reports added, removed and invalid keys, and
        /// replaces the stored license only if the key set changed.
        /// </summary>
        void SaveLicenseKeys()
        {
            // parse license keys

            var keys = txtLicenseKeys.Text.Split(new[] { ' ', '\n', '\t', '\r', ';', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);

            // Installation time and used trial keys carry over from the stored license, so editing
            // keys doesn't reset them.
            var license = new LicenseInfo(
                keys,
                SPContext.Current.Site.Url,
                _settings.LicenseInfo.InstallationTime,
                _settings.LicenseInfo.UsedTrialKeys);

            // Rejects a mix of key types; the exception is caught in cmdOK_Click, which then skips
            // saving.
            if (license.Type == LicenseType.Multiple)
            {
                lblLicenseStatus.Text = "You cannot mix keys of different type.";
                throw new SaveSettingsException("You cannot mix keys of different type.");
            }

            var changes = new List<string>();

            // Example: stored keys A and B, and the user enters "B, C, X" where X is not accepted;
            // this reports C added, then A removed, then X invalid.
            changes.AddRange(license.Keys.Except(_settings.LicenseInfo.Keys).Select(key => string.Format("{0} key was added", key)));
            changes.AddRange(_settings.LicenseInfo.Keys.Except(license.Keys).Select(key => string.Format("{0} key was removed", key)));
            // Keys typed in but missing from the new license's Keys are the ones it did not
            // accept.
            changes.AddRange(keys.Except(license.Keys).Select(key => string.Format("{0} key is invalid and was not accepted", key)));

            if (changes.Any())
            {
                _messageShown = true;

                lblLicenseChanges.Text = string.Join(", ", changes.ToArray()) + @".";
            }

            // Union minus intersection is the symmetric difference; in the example it is {A, C},
            // so the license is replaced. The same set typed in another order leaves the stored
            // license untouched.
            if (license.Keys.Union(_settings.LicenseInfo.Keys).Except(license.Keys.Intersect(_settings.LicenseInfo.Keys)).Any())
            {
                _settings.LicenseInfo = license;

                // The notice is added after the change list, so it shows only when a trial key was
                // entered and the new license reports it as not cleared.
                if (license.Type == LicenseType.Trial && !license.TrialCleared)
                    lblLicenseChanges.Text += @"<br /><b>This trial key is already used.</b>";
            }
        }
    }
}
