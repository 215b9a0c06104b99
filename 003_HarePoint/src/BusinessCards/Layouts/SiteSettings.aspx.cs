/*
 * Edits the business-card settings of the current SharePoint web: the included and excluded users,
 * the online status source, the sort key and direction, and the card template with its border and
 * sizes, each either inherited from the parent or set here. Page_Load restores one AppSettings per
 * request, and on the first load FillControls shows each group twice, with the web's own values
 * and the parent's effective values, hiding whichever half is not in use. cmdOK_Click copies the
 * posted controls back into that same object and stores null wherever the inherit box is checked.
 * It then saves with Update and returns to settings.aspx. ValidateWholeNumber guards the numeric
 * boxes, and an embedded script hands property and pattern data to client code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Routing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Newtonsoft.Json;
using HarePoint.BusinessCards;
using HarePoint.Extensions;
using HarePoint.Web.UI;
using WebTextBox = System.Web.UI.WebControls.TextBox;

namespace HarePoint.BusinessCards.Layouts
{
    public partial class SiteSettings : LayoutsPageBase
    {
        /// <summary>
        /// Restored on every request, postbacks included, because cmdOK_Click writes into this
        /// object and saves it.
        /// </summary>
        private AppSettings _settings;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Pressing Enter in the form submits through OK, so the validators and the save run.
            Page.Form.DefaultButton = cmdOK.UniqueID;
            _settings = AppSettings.Restore(SPContext.Current.Web);

            // On postback the controls keep their posted state, so refilling them here would
            // overwrite what the user entered.
            if (!IsPostBack)
                FillControls();
        }

        protected void cmdOK_Click(object sender, EventArgs e)
        {                          
            // False when any validator failed, for example ValidateWholeNumber on a non-numeric
            // box, and nothing is saved.
            if (!IsValid)
                return;

            _settings.InheritIncludedList = chkInheritIncluded.Checked;
            // When the box is inherited, the stored list is cleared to null rather than kept.
            _settings.IncludedList = _settings.InheritIncludedList ? null : UserUnitData.GetUserUnitsFromPickerEntities(peIncluded.ResolvedEntities);

            _settings.InheritExcludedList = chkInheritExcluded.Checked;
            _settings.ExcludedList = _settings.InheritExcludedList ? null : UserUnitData.GetUserUnitsFromPickerEntities(peExcluded.ResolvedEntities);

            _settings.InheritSortOptions = chkInheritSort.Checked;
            // The key is the selected option's value, which FillControls sets to the property's
            // display name.
            _settings.SortOptions = _settings.InheritSortOptions ? null :
                new SortOptions(lstSortKeys.SelectedValue, radioSortAsc.Checked ? System.Web.UI.WebControls.SortDirection.Ascending : System.Web.UI.WebControls.SortDirection.Descending);

            _settings.InheritOnlineStatusOptions = chkInheritOnlineStatus.Checked;
            _settings.UseCommunicatorStatus = chkUseCommunicatorStatus.Checked;

            _settings.InheritCardTemplate = chkInheritTemplate.Checked;
            // int.Parse throws FormatException on empty or non-integer text; ValidateWholeNumber
            // has made sure every size and width box holds integer text at this point. The dropdown
            // values are the enum integers that FillControls writes.
            _settings.CardTemplate = _settings.InheritCardTemplate ? null : new Template("Custom",
    htmlCardTemplate.Text,
    new BorderOptions((BorderStyle)int.Parse(lstBorderStyle.SelectedValue), (KnownColor)int.Parse(lstBorderColor.SelectedValue), int.Parse(txtBorderWidth.Text)),
    new SizeOptions(int.Parse(txtCardMargin.Text), int.Parse(txtCardPadding.Text), int.Parse(txtCardWidth.Text), int.Parse(txtCardHeight.Text), int.Parse(txtPhotoWidth.Text), int.Parse(txtPhotoHeight.Text)));

            // Persists the edited settings. The redirect after it ends the request, so the page is
            // not rendered again.
            _settings.Update(SPContext.Current.Web);
            Response.Redirect(string.Format("{0}/_layouts/settings.aspx", SPContext.Current.Web.Url));
        }

        /// <summary>
        /// Server handler for the size and width CustomValidators. int.TryParse accepts what
        /// int.Parse in cmdOK_Click accepts, so " 12" and "-3" pass and "1.5" fails.
        /// </summary>
        protected void ValidateWholeNumber(object source, ServerValidateEventArgs args)
        {
            int number;
            // An inherited template's boxes are not read.
            args.IsValid = chkInheritTemplate.Checked || int.TryParse(args.Value, out number);
        }

        protected void cmdCancel_Click(object sender, EventArgs e)
        {
            // Leaves without saving, because _settings was only restored and never written.
            Response.Redirect(string.Format("{0}/_layouts/settings.aspx", SPContext.Current.Web.Url));
        }

        /// <summary>
        /// Runs only on the first load. Each setting group has an own control and an inherited,
        /// read-only twin, and both are rendered. The one not in use is hidden with display:none
        /// instead of being removed, so it stays in the page.
        /// </summary>
        private void FillControls()
        {
            chkInheritIncluded.Checked = _settings.InheritIncludedList;
            (_settings.InheritIncludedList ? includedCell : includedInheritedCell).Style.Add(HtmlTextWriterStyle.Display, "none");
            
            // Each account name is appended behind a comma, so accounts A and B add ",A,B".
            if (_settings.IncludedList != null)
                foreach (var item in _settings.IncludedList)
                    peIncluded.CommaSeparatedAccounts += string.Format(",{0}", item.Name);

            // The inherited picker shows the parent's effective list, not this web's stored value.
            if (_settings.Parent.ActualIncludedList != null)
                foreach (var item in _settings.Parent.ActualIncludedList)
                    peIncludedInherited.CommaSeparatedAccounts += string.Format(",{0}", item.Name);

            chkInheritExcluded.Checked = _settings.InheritExcludedList;
            (_settings.InheritExcludedList ? excludedCell : excludedInheritedCell).Style.Add(HtmlTextWriterStyle.Display, "none");
            
            if (_settings.ExcludedList != null)
                foreach (var item in _settings.ExcludedList)
                    peExcluded.CommaSeparatedAccounts += string.Format(",{0}", item.Name);

            if (_settings.Parent.ActualExcludedList != null)
                foreach (var item in _settings.Parent.ActualExcludedList)
                    peExcludedInherited.CommaSeparatedAccounts += string.Format(",{0}", item.Name);

            chkInheritOnlineStatus.Checked = _settings.InheritOnlineStatusOptions;
            (_settings.InheritOnlineStatusOptions ? chkUseCommunicatorStatus : chkUseCommunicatorStatusInherited).Style.Add(HtmlTextWriterStyle.Display, "none");
            // Shows the effective value, so the own box starts from the inherited setting when the
            // user switches from inheriting to a local value.
            chkUseCommunicatorStatus.Checked = _settings.ActualUseCommunicatorStatus;
            chkUseCommunicatorStatusInherited.Checked = _settings.Parent.ActualUseCommunicatorStatus;

            chkInheritSort.Checked = _settings.InheritSortOptions;
            foreach (var item in _settings.InheritSortOptions ?
                new WebControl[] { lstSortKeys, radioSortAsc, radioSortDesc } :
                new WebControl[] { lstSortKeysInherited, radioSortAscInherited, radioSortDescInherited })
                item.Style.Add(HtmlTextWriterStyle.Display, "none");
            {
                var keys = new List<string>();
                // Only properties of the five listed syntaxes become sort keys; any other syntax
                // is left out.
                foreach (var item in _settings.AllProperties)
                    switch (item.Syntax)
                    {
                        case PropertySyntax.Bool:
                        case PropertySyntax.Int:
                        case PropertySyntax.Number:
                        case PropertySyntax.DateTime:
                        case PropertySyntax.String:
                            keys.Add(item.DisplayName);
                            break;
                    }
                keys.Sort();
                lstSortKeys.Items.Clear();
                lstSortKeysInherited.Items.Clear();
                foreach (var item in keys)
                {
                    // Option text and value are both the display name. If no name equals the
                    // effective key, no item is selected, the dropdown shows its first item, and
                    // saving would post that first key.
                    var li = new ListItem(item) { Selected = string.Equals(item, _settings.ActualSortOptions.Key, StringComparison.InvariantCulture) };
                    lstSortKeys.Items.Add(li);
                    var liInherited = new ListItem(item) { Selected = string.Equals(item, _settings.Parent.ActualSortOptions.Key, StringComparison.InvariantCulture) };
                    lstSortKeysInherited.Items.Add(liInherited);
                }
            }
            // Exactly one radio in each pair is checked when the direction is Ascending or
            // Descending.
            radioSortAsc.Checked = _settings.ActualSortOptions.Direction == System.Web.UI.WebControls.SortDirection.Ascending;
            radioSortAscInherited.Checked = _settings.Parent.ActualSortOptions.Direction == System.Web.UI.WebControls.SortDirection.Ascending;
            radioSortDesc.Checked = _settings.ActualSortOptions.Direction == System.Web.UI.WebControls.SortDirection.Descending;
            radioSortDescInherited.Checked = _settings.Parent.ActualSortOptions.Direction == System.Web.UI.WebControls.SortDirection.Descending;

            chkInheritTemplate.Checked = _settings.InheritCardTemplate;

            // When inheriting, the editable controls and their validators are hidden. The
            // validators still run on the server, which is why ValidateWholeNumber passes whenever
            // chkInheritTemplate is checked.
            foreach (var item in _settings.InheritCardTemplate ?
                new WebControl[] { lstPatterns, htmlCardTemplatePanel, lstBorderStyle, lstBorderColor, txtBorderWidth, borderWidthValidator, txtCardMargin, cardMarginValidator, txtCardPadding, cardPaddingValidator, txtCardWidth, cardWidthValidator, 
                    txtCardHeight, cardHeightValidator, txtPhotoWidth, photoWidthValidator, txtPhotoHeight, photoHeightValidator } :
                new WebControl[] { htmlCardTemplateInheritedPanel, lstBorderStyleInherited, lstBorderColorInherited, txtBorderWidthInherited, txtCardMarginInherited, txtCardPaddingInherited, 
                    txtCardWidthInherited, txtCardHeightInherited, txtPhotoWidthInherited, txtPhotoHeightInherited })
                item.Style.Add(HtmlTextWriterStyle.Display, "none");
            lstPatterns.Items.Clear();
            // Option "0" is the current effective template and options 1..n are Globals.Patterns.
            // This matches the script below, which puts the same template at index 0 of patterns,
            // so each option value is an index into that array.
            lstPatterns.Items.Add(new ListItem(_settings.ActualCardTemplate.Name, "0"));
            int i;
            for (i = 0; i < Globals.Patterns.Length; i++)
                lstPatterns.Items.Add(new ListItem(Globals.Patterns[i].Name, (i + 1).ToString(CultureInfo.InvariantCulture)));

            var script = new StringBuilder("<script type='text/javascript'>");
            // Dictionaries keyed by display name; ToDictionary throws ArgumentException if two
            // properties share one.
            script.Append("adProperties = ").Append(JsonConvert.SerializeObject(_settings.ADProperties.ToDictionary(x => x.DisplayName))).Append(';');
            script.Append("spProperties = ").Append(JsonConvert.SerializeObject(_settings.SPProperties.ToDictionary(x => x.DisplayName))).Append(';');
            script.Append(string.Format("patterns = {0};", JsonConvert.SerializeObject(Globals.Patterns)));
            // Template.Name carries [JsonIgnore], so only Text, Border and Size reach the client.
            script.Append(string.Format("patterns.unshift({0});", JsonConvert.SerializeObject(_settings.ActualCardTemplate)));
            script.Append("</script>");
            variablesDiv.InnerHtml = script.ToString();

            htmlCardTemplate.Text = _settings.ActualCardTemplate.Text;
            htmlCardTemplateInherited.Text = _settings.Parent.ActualCardTemplate.Text;

            // Gives the insertable expression names. InputFormTextBoxWithTemplates splits this
            // list on commas, so a display name containing a comma would show up as two entries.
            List<string> templates = new List<string> { "SP Default Photo" };
            templates.AddRange(_settings.ADProperties.Select(property => property.DisplayName));
            templates.AddRange(_settings.SPProperties.Select(property => property.DisplayName));
            templates.Sort();
            htmlCardTemplate.Templates = string.Join(",", templates.ToArray());
            htmlCardTemplate.HelpUrl = string.Format("{0}/_layouts/HarePointBusinessCards/TemplateHelp.htm", SPContext.Current.Web.Url);

            lstBorderStyle.Items.Clear();
            lstBorderStyleInherited.Items.Clear();
            // Values 1 to 9 of WebControls.BorderStyle run from None to Outset, which leaves out
            // NotSet (0). The option value is the integer that cmdOK_Click casts back.
            for (i = 1; i < 10; i++)
            {
                var style = (BorderStyle)i;
                var li = new ListItem(style.ToString(), i.ToString(CultureInfo.InvariantCulture)) { Selected = _settings.ActualCardTemplate.Border.Style == style };
                lstBorderStyle.Items.Add(li);
                var liInherited = new ListItem(style.ToString(), i.ToString(CultureInfo.InvariantCulture)) { Selected = _settings.Parent.ActualCardTemplate.Border.Style == style };
                lstBorderStyleInherited.Items.Add(liInherited);
            }

            lstBorderColor.Items.Clear();
            lstBorderColorInherited.Items.Clear();
            // KnownColor values 28 to 167 run from AliceBlue to YellowGreen. The "rgb" attribute
            // carries each color's ToHexRgbString text, and the option value is the integer that
            // cmdOK_Click casts back.
            for (i = 28; i < 168; i++)
            {
                var color = (KnownColor)i;
                var li = new ListItem(color.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));
                li.Attributes.Add("rgb", color.ToHexRgbString());
                li.Selected = _settings.ActualCardTemplate.Border.Color == color;
                lstBorderColor.Items.Add(li);
                var liInherited = new ListItem(color.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));
                liInherited.Attributes.Add("rgb", color.ToHexRgbString());
                liInherited.Selected = _settings.Parent.ActualCardTemplate.Border.Color == color;
                lstBorderColorInherited.Items.Add(liInherited);
            }

            // Numbers are written as invariant-culture integer text, which is the form that
            // ValidateWholeNumber and int.Parse read back.
            txtBorderWidth.Text = _settings.ActualCardTemplate.Border.Width.ToString(CultureInfo.InvariantCulture);
            txtBorderWidthInherited.Text = _settings.Parent.ActualCardTemplate.Border.Width.ToString(CultureInfo.InvariantCulture);
            txtCardMargin.Text = _settings.ActualCardTemplate.Size.CardMargin.ToString(CultureInfo.InvariantCulture);
            txtCardPadding.Text = _settings.ActualCardTemplate.Size.CardPadding.ToString(CultureInfo.InvariantCulture);
            txtCardWidth.Text = _settings.ActualCardTemplate.Size.CardSize.Width.ToString(CultureInfo.InvariantCulture);
            txtCardHeight.Text = _settings.ActualCardTemplate.Size.CardSize.Height.ToString(CultureInfo.InvariantCulture);
            txtPhotoWidth.Text = _settings.ActualCardTemplate.Size.PhotoSize.Width.ToString(CultureInfo.InvariantCulture);
            txtPhotoHeight.Text = _settings.ActualCardTemplate.Size.PhotoSize.Height.ToString(CultureInfo.InvariantCulture);
            txtCardMarginInherited.Text = _settings.Parent.ActualCardTemplate.Size.CardMargin.ToString(CultureInfo.InvariantCulture);
            txtCardPaddingInherited.Text = _settings.Parent.ActualCardTemplate.Size.CardPadding.ToString(CultureInfo.InvariantCulture);
            txtCardWidthInherited.Text = _settings.Parent.ActualCardTemplate.Size.CardSize.Width.ToString(CultureInfo.InvariantCulture);
            txtCardHeightInherited.Text = _settings.Parent.ActualCardTemplate.Size.CardSize.Height.ToString(CultureInfo.InvariantCulture);
            txtPhotoWidthInherited.Text = _settings.Parent.ActualCardTemplate.Size.PhotoSize.Width.ToString(CultureInfo.InvariantCulture);
            txtPhotoHeightInherited.Text = _settings.Parent.ActualCardTemplate.Size.PhotoSize.Height.ToString(CultureInfo.InvariantCulture);
        }
    }
}
