/*
 * Edits a HarePointBusinessCardsUserProperty value: two radio buttons choose the source, and a
 * grouped drop-down list for that source chooses the property. CreateChildControls finds the
 * controls in the template and fills the AD list from the forest schema, or from the built-in list
 * only. It fills the SP list from the fields of the site's user info list and wires each radio
 * button to client script that swaps the lists. The Value getter joins the chosen source and the
 * selected entry text as "AD:..." or "SP:...". The setter splits such a string back, checks the
 * matching radio button, selects the entry and hides the other list.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using BelreTia.Algorithms;
using HarePoint.PasswordChanger;
using BelreTia.Web.UI;
using HarePoint.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace BelreTia.BusinessCards
{
    public class HarePointBusinessCardsUserPropertyControl : BaseFieldControl
    {
        protected override string DefaultTemplateName
        {
            get
            {
                return "HarePointBusinessCardsUserPropertyRenderingTemplate";
            }
        }
        /// <summary>
        /// These four are found in the rendering template by id in CreateChildControls and stay
        /// null until then.
        /// </summary>
        private RadioButton _radioAD;
        private RadioButton _radioSP;
        private DropDownListWithGroups _listAD;
        private DropDownListWithGroups _listSP;

        protected override void CreateChildControls()
        {
            // Loads the rendering template named by DefaultTemplateName, which supplies the
            // controls found below.
            base.CreateChildControls();
            _radioAD = (RadioButton)TemplateContainer.FindControl("radioAD");
            _radioSP = (RadioButton)TemplateContainer.FindControl("radioSP");
            // When the template has no radioAD, the method returns here, and the lists are neither
            // found nor filled.
            if (_radioAD == null)
                return;
            _listAD = (DropDownListWithGroups)TemplateContainer.FindControl("listAD");
            AddAllADProperties();

            _listSP = (DropDownListWithGroups)TemplateContainer.FindControl("listSP");
            AddAllSPProperties();

            // Each radio button passes its own list first and the other list second to
            // switchLists, a client-side function the page must supply. The lists must be found
            // before this line, because their ClientIDs are read here.
            _radioAD.Attributes.Add("onclick", string.Format("switchLists('{0}', '{1}')", _listAD.ClientID, _listSP.ClientID));
            _radioSP.Attributes.Add("onclick", string.Format("switchLists('{0}', '{1}')", _listSP.ClientID, _listAD.ClientID));
        }

        private void AddAllADProperties()
        {
            var settings = AppSettings.Restore(SPContext.Current.Site);
            // With no AD reader account stored in the site settings, only the built-in attribute
            // list is offered; otherwise the forest schema is read under that account.
            if (Credentials.IsNullOrEmpty(settings.ADReader))
            {
                foreach (var property in Globals.CommonADProperties)
                {
                    AddDropDownListItem(_listAD, property, "Common attributes");
                }
            }
            else
            {
                try
                {
                    // Binds to the current forest by its name, but with the stored login and
                    // password.
                    var context = new DirectoryContext(DirectoryContextType.Forest, Forest.GetCurrentForest().Name, settings.ADReader.Login, settings.ADReader.Password);
                    using (var schema = ActiveDirectorySchema.GetSchema(context))
                    {
                        using (var cl = schema.FindClass("user"))
                        {
                            var userProperties = new List<Property>();
                            // Only single-valued attributes whose schema syntax is mapped below
                            // are offered; multi-valued attributes and syntaxes that fall to
                            // default are skipped.
                            foreach (ActiveDirectorySchemaProperty property in cl.GetAllProperties())
                            {
                                if (property.IsSingleValued)
                                {
                                    bool addItem = true;
                                    var syntax = PropertySyntax.String;
                                    switch (property.Syntax)
                                    {
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.Bool: syntax = PropertySyntax.Bool; break;
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.CaseExactString:
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.CaseIgnoreString:
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.NumericString:
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.DirectoryString: syntax = PropertySyntax.String; break;
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.DN: syntax = PropertySyntax.DN; break;
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.GeneralizedTime:
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.UtcTime: syntax = PropertySyntax.DateTime; break;
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.Int: syntax = PropertySyntax.Int; break;
                                        case System.DirectoryServices.ActiveDirectory.ActiveDirectorySyntax.OctetString: syntax = PropertySyntax.Binary; break;
                                        default: addItem = false; break;
                                    }
                                    if (addItem)
                                    {
                                        // The display name stays empty because the drop-down shows
                                        // only the attribute name and the syntax.
                                        userProperties.Add(new Property("", property.Name, PropertyType.ActiveDirectory, syntax));
                                    }
                                }
                                // Every schema property object is disposed after it is checked,
                                // whether it was kept or not.
                                property.Dispose();
                            }
                            // The list is sorted by Property's own comparison. Difference then
                            // drops the entries it matches in CommonADProperties, so a common
                            // attribute appears once, in the first group.
                            userProperties.Sort();
                            var rest = new List<Property>(userProperties.Difference(Globals.CommonADProperties));

                            foreach (var property in Globals.CommonADProperties)
                            {
                                AddDropDownListItem(_listAD, property, "Common attributes");
                            }
                            foreach (var property in rest)
                            {
                                AddDropDownListItem(_listAD, property, "Advanced attributes");
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception while reading the schema, such as a rejected account or an
                    // unreachable forest, falls back to the built-in list only.
                    foreach (var property in Globals.CommonADProperties)
                    {
                        AddDropDownListItem(_listAD, property, "Common attributes");
                    }
                }
            }
        }
        private void AddAllSPProperties()
        {
            var properties = new List<Property>();
            // Every field of the current web's user info list goes through the type switch; types
            // not listed there, such as Lookup, are left out.
            var siteUserInfo = SPContext.Current.Web.SiteUserInfoList;
            bool addItem;
            PropertySyntax syntax;
            foreach (SPField field in siteUserInfo.Fields)
            {
                addItem = true;
                syntax = PropertySyntax.String;
                switch (field.Type)
                {
                    case SPFieldType.Boolean: syntax = PropertySyntax.Bool; break;
                    case SPFieldType.Choice:
                    case SPFieldType.Computed:
                    case SPFieldType.Currency:
                    case SPFieldType.Note:
                    case SPFieldType.Text:
                    case SPFieldType.Calculated: syntax = PropertySyntax.String; break;
                    case SPFieldType.DateTime: syntax = PropertySyntax.DateTime; break;
                    case SPFieldType.Integer: syntax = PropertySyntax.Int; break;
                    case SPFieldType.Number: syntax = PropertySyntax.Number; break;
                    case SPFieldType.URL: syntax = PropertySyntax.Url; break;
                    case SPFieldType.User: syntax = PropertySyntax.User; break;
                    default: addItem = false; break;
                }
                if (addItem)
                {
                    properties.Add(new Property("", field.InternalName, PropertyType.SharePoint, syntax));
                }
            }
            properties.Sort();
            // As in the AD list, entries that Difference matches in the common list are shown only
            // under "Common attributes".
            var rest = new List<Property>(properties.Difference(Globals.CommonSPProperties));

            foreach (var property in Globals.CommonSPProperties)
            {
                AddDropDownListItem(_listSP, property, "Common attributes");
            }
            foreach (var property in rest)
            {
                AddDropDownListItem(_listSP, property, "Advanced attributes");
            }
        }
        private static void AddDropDownListItem(DropDownListWithGroups list, Property property, string group)
        {
            // A ListItem built from text alone uses that text as its Value too. So SelectedValue
            // returns strings like "mail(Email)", and SelectItem matches against the same form.
            var item = new ListItem(string.Format("{0}({1})", property.InternalName, property.Syntax));
            // The group name is what separates Common entries from Advanced entries in the list.
            item.SetOptionGroup(group);
            list.Items.Add(item);
        }

        public override object Value
        {
            get
            {
                // Both accessors need the template controls, so they build them first.
                this.EnsureChildControls();
                // Example: with AD checked and "title(String)" selected, the result is
                // "AD:title(String)". When SP is checked, the AD selection is ignored.
                return string.Format("{0}:{1}", _radioAD.Checked ? "AD" : "SP", _radioAD.Checked ? _listAD.SelectedValue : _listSP.SelectedValue);
            }
            set
            {
                this.EnsureChildControls();
                // Any value not starting with "AD" is treated as SP; a new item has no value yet, so
                // both lists stay as the template shows them.
                var valueString = (string)value;
                if (valueString == null)
                {
                    return;
                }
                // The prefix test is case-sensitive. Substring(3) drops the three-character "AD:"
                // or "SP:" prefix, so "SP:EMail(Email)" leaves "EMail(Email)".
                if (valueString.StartsWith("AD"))
                {
                    _radioAD.Checked = true;
                    SelectItem(_listAD, valueString.Substring(3));
                    // The unused list is hidden with an inline style, so the page opens showing
                    // only the list for the chosen source.
                    _listSP.Attributes.Add("style", "display: none");
                }
                else
                {
                    _radioSP.Checked = true;
                    SelectItem(_listSP, valueString.Substring(3));
                    _listAD.Attributes.Add("style", "display: none");
                }
            }
        }

        private static void SelectItem(System.Web.UI.WebControls.ListControl list, string value)
        {
            for (int i = 0; i < list.Items.Count; ++i)
            {
                // Matching ignores case. When nothing matches, the selection stays as it was; this
                // happens, for example, with an advanced AD attribute after the AD list fell back
                // to the common set.
                if (list.Items[i].Value.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    list.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
