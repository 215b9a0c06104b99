using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using HarePoint.Extensions;
using Microsoft.SharePoint;

namespace HarePoint.BusinessCards.Layouts
{
    /// <summary>
    /// The web part's settings in the editor part, each with its Inherit switch and the web's
    /// values beside it.
    /// </summary>
    public partial class EditorPartControl : UserControl
    {
        private EditorPart _parentEditorPart;

        public AppSettings Settings;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Parent must be an EditorPart: the as-cast gives null otherwise and the next line
            // throws.
            _parentEditorPart = Parent as EditorPart;

            // SyncChanges runs before Settings is read, so the controls are filled from the editor
            // part's current settings.
            _parentEditorPart.SyncChanges();

            Settings = _parentEditorPart.Settings;

            // The hidden field reads "0" only on the first render, so the controls are filled once
            // and later postbacks keep what the user typed.
            if (hiddenPostbackDetector.Value == "0")
            {
                hiddenPostbackDetector.Value = "1";

                FillControls();
            }
        }

        private void FillControls()
        {
            // Both the own and the inherited controls are filled; the Inherit switch only hides
            // one of them, so the page can swap them without a postback.
            chkInheritIncluded.Checked = Settings.InheritIncludedList;
            (Settings.InheritIncludedList ? includedCell : includedInheritedCell).Style.Add(HtmlTextWriterStyle.Display, "none");

            if (Settings.IncludedList != null)
                foreach (UserUnitData user in Settings.IncludedList)
                    peIncluded.CommaSeparatedAccounts += "," + user.Name;

            // Settings must be a web part's, with Parent set; a site collection's settings have no
            // Parent and this would throw.
            if (Settings.Parent.ActualIncludedList != null)
                foreach (UserUnitData user in Settings.Parent.ActualIncludedList)
                    peIncludedInherited.CommaSeparatedAccounts += "," + user.Name;

            chkInheritExcluded.Checked = Settings.InheritExcludedList;
            (Settings.InheritExcludedList ? excludedCell : excludedInheritedCell).Style.Add(HtmlTextWriterStyle.Display, "none");

            if (Settings.ExcludedList != null)
                foreach (UserUnitData user in Settings.ExcludedList)
                    peExcluded.CommaSeparatedAccounts += "," + user.Name;

            if (Settings.Parent.ActualExcludedList != null)
                foreach (UserUnitData user in Settings.Parent.ActualExcludedList)
                    peExcludedInherited.CommaSeparatedAccounts += "," + user.Name;

            chkInheritOnlineStatus.Checked = Settings.InheritOnlineStatusOptions;
            (Settings.InheritOnlineStatusOptions ? chkUseCommunicatorStatus : chkUseCommunicatorStatusInherited).Style.Add(HtmlTextWriterStyle.Display, "none");
            // The own checkbox shows the effective value, so turning Inherit off starts from what
            // was in force.
            chkUseCommunicatorStatus.Checked = Settings.ActualUseCommunicatorStatus;
            chkUseCommunicatorStatusInherited.Checked = Settings.Parent.ActualUseCommunicatorStatus;

            chkInheritSort.Checked = Settings.InheritSortOptions;            
            foreach (var c in Settings.InheritSortOptions ? new WebControl[] { lstSortKeys, radioSortAsc, radioSortDesc } : new WebControl[] { lstSortKeysInherited, radioSortAscInherited, radioSortDescInherited})
                c.Style.Add(HtmlTextWriterStyle.Display, "none");

            var properties = new List<String>();
            // Only these syntaxes can be sort keys; properties of any other syntax are left out of
            // both lists.
            foreach (var field in Settings.AllProperties)
                switch (field.Syntax)
                {
                    case PropertySyntax.Bool:
                    case PropertySyntax.Int:
                    case PropertySyntax.Number:
                    case PropertySyntax.DateTime:
                    case PropertySyntax.String:
                        properties.Add(field.DisplayName);

                        break;
                }

            properties.Sort();
            lstSortKeys.Items.Clear();
            lstSortKeysInherited.Items.Clear();
            foreach (var property in properties)
            {
                // The key must match a display name exactly, case included; with no match nothing
                // is marked and the list shows its first item.
                var item = new ListItem(property) { Selected = String.Equals(property, Settings.ActualSortOptions.Key, StringComparison.InvariantCulture) };
                lstSortKeys.Items.Add(item);
                item = new ListItem(property) { Selected = String.Equals(property, Settings.Parent.ActualSortOptions.Key, StringComparison.InvariantCulture) };
                lstSortKeysInherited.Items.Add(item);
            }

            radioSortAsc.Checked = (Settings.ActualSortOptions.Direction == SortDirection.Ascending);
            radioSortAscInherited.Checked = (Settings.Parent.ActualSortOptions.Direction == SortDirection.Ascending);
            radioSortDesc.Checked = (Settings.ActualSortOptions.Direction == SortDirection.Descending);
            radioSortDescInherited.Checked = (Settings.Parent.ActualSortOptions.Direction == SortDirection.Descending);

            chkInheritTemplate.Checked = Settings.InheritCardTemplate;

            foreach (var control in Settings.InheritCardTemplate ? new WebControl[] { lstPatterns, htmlCardTemplatePanel, lstBorderStyle, lstBorderColor, txtBorderWidth, borderWidthValidator, txtCardMargin, cardMarginValidator, txtCardPadding, cardPaddingValidator, txtCardWidth, cardWidthValidator, txtCardHeight, cardHeightValidator, txtPhotoWidth, photoWidthValidator, txtPhotoHeight, photoHeightValidator } : new WebControl[] { htmlCardTemplateInheritedPanel, lstBorderStyleInherited, lstBorderColorInherited, txtBorderWidthInherited, txtCardMarginInherited, txtCardPaddingInherited, txtCardWidthInherited, txtCardHeightInherited, txtPhotoWidthInherited, txtPhotoHeightInherited})
                control.Style.Add(HtmlTextWriterStyle.Display, "none");

            lstPatterns.Items.Clear();
            // Item "0" is the current template and pattern i is item i + 1, matching the unshift
            // below, so an item's value is its index in the script's patterns array; e.g. value
            // "3" is Globals.Patterns[2] and patterns[3].
            lstPatterns.Items.Add(new ListItem(Settings.ActualCardTemplate.Name, "0")); //custom

            for (var i = 0; i < Globals.Patterns.Length; i++)
                lstPatterns.Items.Add(new ListItem(Globals.Patterns[i].Name, (i + 1).ToString(CultureInfo.InvariantCulture)));

            var javaScriptDescriptions = new StringBuilder("<script type='text/javascript'>");

            // ToDictionary throws if two properties share a display name.
            javaScriptDescriptions.Append("adProperties = ").Append(Newtonsoft.Json.JsonConvert.SerializeObject(Settings.ADProperties.ToDictionary(x => x.DisplayName))).Append(';');
            javaScriptDescriptions.Append("spProperties = ").Append(Newtonsoft.Json.JsonConvert.SerializeObject(Settings.SPProperties.ToDictionary(x => x.DisplayName))).Append(';');
            // The JSON is a format argument, so its braces are not read as format items.
            javaScriptDescriptions.Append(String.Format("patterns = {0};", Newtonsoft.Json.JsonConvert.SerializeObject(Globals.Patterns)));
            javaScriptDescriptions.Append(String.Format("patterns.unshift({0});", Newtonsoft.Json.JsonConvert.SerializeObject(Settings.ActualCardTemplate)));
            javaScriptDescriptions.Append("</script>");

            variablesDiv.InnerHtml = javaScriptDescriptions.ToString();

            htmlCardTemplate.Text = Settings.ActualCardTemplate.Text;

            htmlCardTemplateInherited.Text = Settings.Parent.ActualCardTemplate.Text;

            // "SP Default Photo" is offered beside the properties although it is none of them.
            var variablesList = new List<String> { "SP Default Photo" };
            variablesList.AddRange(Settings.ADProperties.Select(property => property.DisplayName));
            variablesList.AddRange(Settings.SPProperties.Select(property => property.DisplayName));
            variablesList.Sort();
            htmlCardTemplate.Templates = String.Join(",", variablesList.ToArray());
            htmlCardTemplate.HelpUrl = String.Format("{0}/_layouts/HarePointBusinessCards/TemplateHelp.htm", SPContext.Current.Web.Url);

            lstBorderStyle.Items.Clear();
            lstBorderStyleInherited.Items.Clear();

            // The value is the enum's number, which ApplyChanges parses back; BorderStyle.NotSet
            // lies below None and is not offered.
            for (var i = (int)BorderStyle.None; i <= (int)BorderStyle.Outset; i++)
            {
                var bs = (BorderStyle)i;
                var item = new ListItem(bs.ToString(), i.ToString(CultureInfo.InvariantCulture)) { Selected = (Settings.ActualCardTemplate.Border.Style == bs) };
                lstBorderStyle.Items.Add(item);
                var itemInherited = new ListItem(bs.ToString(), i.ToString(CultureInfo.InvariantCulture)) { Selected = (Settings.Parent.ActualCardTemplate.Border.Style == bs) };
                lstBorderStyleInherited.Items.Add(itemInherited);
            }

            lstBorderColor.Items.Clear();
            lstBorderColorInherited.Items.Clear();

            // Only KnownColor values 28 to 167 are listed; a border color outside that range
            // selects no item.
            for (var i = 28; i < 168; i++)
            {
                var c = (KnownColor)i;
                var item = new ListItem(c.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));
                item.Attributes.Add("rgb", c.ToHexRgbString());
                item.Selected = (Settings.ActualCardTemplate.Border.Color == c);
                lstBorderColor.Items.Add(item);
                var itemInherited = new ListItem(c.ToString().SeparateWords(), i.ToString(CultureInfo.InvariantCulture));
                itemInherited.Attributes.Add("rgb", c.ToHexRgbString());
                itemInherited.Selected = (Settings.Parent.ActualCardTemplate.Border.Color == c);
                lstBorderColorInherited.Items.Add(itemInherited);
            }

            // InvariantCulture keeps the text plain digits for int.Parse in ApplyChanges.
            txtBorderWidth.Text = Settings.ActualCardTemplate.Border.Width.ToString(CultureInfo.InvariantCulture);
            txtBorderWidthInherited.Text = Settings.Parent.ActualCardTemplate.Border.Width.ToString(CultureInfo.InvariantCulture);

            txtCardMargin.Text = Settings.ActualCardTemplate.Size.CardMargin.ToString(CultureInfo.InvariantCulture);
            txtCardPadding.Text = Settings.ActualCardTemplate.Size.CardPadding.ToString(CultureInfo.InvariantCulture);
            txtCardWidth.Text = Settings.ActualCardTemplate.Size.CardSize.Width.ToString(CultureInfo.InvariantCulture);
            txtCardHeight.Text = Settings.ActualCardTemplate.Size.CardSize.Height.ToString(CultureInfo.InvariantCulture);
            txtPhotoWidth.Text = Settings.ActualCardTemplate.Size.PhotoSize.Width.ToString(CultureInfo.InvariantCulture);
            txtPhotoHeight.Text = Settings.ActualCardTemplate.Size.PhotoSize.Height.ToString(CultureInfo.InvariantCulture);

            txtCardMarginInherited.Text = Settings.Parent.ActualCardTemplate.Size.CardMargin.ToString(CultureInfo.InvariantCulture);
            txtCardPaddingInherited.Text = Settings.Parent.ActualCardTemplate.Size.CardPadding.ToString(CultureInfo.InvariantCulture);
            txtCardWidthInherited.Text = Settings.Parent.ActualCardTemplate.Size.CardSize.Width.ToString(CultureInfo.InvariantCulture);
            txtCardHeightInherited.Text = Settings.Parent.ActualCardTemplate.Size.CardSize.Height.ToString(CultureInfo.InvariantCulture);
            txtPhotoWidthInherited.Text = Settings.Parent.ActualCardTemplate.Size.PhotoSize.Width.ToString(CultureInfo.InvariantCulture);
            txtPhotoHeightInherited.Text = Settings.Parent.ActualCardTemplate.Size.PhotoSize.Height.ToString(CultureInfo.InvariantCulture);

            chkDebugModeOn.Checked = Settings.DebugModeOn;
        }

        public bool ApplyChanges()
        {
            // Makes sure the child controls exist before they are read.
            EnsureChildControls();

            Settings.InheritIncludedList = chkInheritIncluded.Checked;
            // Inheriting stores null, so the Actual value comes from the parent.
            Settings.IncludedList = Settings.InheritIncludedList ? null : UserUnitData.GetUserUnitsFromPickerEntities(peIncluded.ResolvedEntities);

            Settings.InheritExcludedList = chkInheritExcluded.Checked;
            Settings.ExcludedList = Settings.InheritExcludedList ? null : UserUnitData.GetUserUnitsFromPickerEntities(peExcluded.ResolvedEntities);

            Settings.InheritSortOptions = chkInheritSort.Checked;
            // The list items' values are the display names, so the sort key is stored as a display
            // name.
            Settings.SortOptions = Settings.InheritSortOptions ? null : new SortOptions(lstSortKeys.SelectedValue, radioSortAsc.Checked ? SortDirection.Ascending : SortDirection.Descending);

            Settings.InheritOnlineStatusOptions = chkInheritOnlineStatus.Checked;
            // Stored whichever way the switch stands; ActualUseCommunicatorStatus ignores it while
            // inheriting.
            Settings.UseCommunicatorStatus = chkUseCommunicatorStatus.Checked;

            Settings.InheritCardTemplate = chkInheritTemplate.Checked;
            // int.Parse throws on text that is not a whole number within int's range.
            Settings.CardTemplate = Settings.InheritCardTemplate ? null : new Template("Custom",
                htmlCardTemplate.Text,
                new BorderOptions((BorderStyle)int.Parse(lstBorderStyle.SelectedValue), (KnownColor)int.Parse(lstBorderColor.SelectedValue), int.Parse(txtBorderWidth.Text)),
                new SizeOptions(int.Parse(txtCardMargin.Text), int.Parse(txtCardPadding.Text), int.Parse(txtCardWidth.Text), int.Parse(txtCardHeight.Text), int.Parse(txtPhotoWidth.Text), int.Parse(txtPhotoHeight.Text))
                );

            Settings.DebugModeOn = chkDebugModeOn.Checked;

            // Always true; a parse failure throws instead of returning false.
            return true;
        }
    }
}
