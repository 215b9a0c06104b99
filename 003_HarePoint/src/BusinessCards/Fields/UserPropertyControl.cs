/*
 * Renders the edit control for a user-attribute field. The user first picks a directory or
 * SharePoint source, then one attribute from a grouped drop-down for that source.
 * CreateChildControls finds the radio buttons and lists in the rendering template. It fills the
 * directory list from the forest schema or a fixed common set, and the SharePoint list from the
 * site user information list, then wires both radios to a client script. Value joins the chosen
 * source and the list text as AD:text or SP:text; setting it reverses this by checking the
 * matching radio, selecting the item and hiding the other list.
 */
namespace HarePoint.BusinessCards.Fields
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.ActiveDirectory;
    using System.Web.UI.WebControls;
    using BelreTia.Algorithms;
    using HarePoint.PasswordChanger;
    using HarePoint.Web.UI;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;

    public class UserPropertyControl : BaseFieldControl
    {
        private RadioButton _radioAD;
        private RadioButton _radioSP;
        /// <summary>
        /// Both lists hold items whose text and value are internalName(Syntax), grouped as Common
        /// attributes or Advanced attributes.
        /// </summary>
        private DropDownListWithGroups _listAD;
        private DropDownListWithGroups _listSP;

        protected override string DefaultTemplateName
        {
            get { return "HarePointBusinessCardsUserPropertyRenderingTemplate"; }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            _radioAD = (RadioButton)TemplateContainer.FindControl("radioAD");
            _radioSP = (RadioButton)TemplateContainer.FindControl("radioSP");

            // When the template has no radioAD, nothing else is looked up or filled and no script
            // is attached.
            if (_radioAD == null)
            {
                return;
            }

            _listAD = (DropDownListWithGroups)TemplateContainer.FindControl("listAD");

            AddAllADProperties();

            _listSP = (DropDownListWithGroups)TemplateContainer.FindControl("listSP");

            AddAllSPProperties();

            // Both lists must exist at this point, because their client ids are passed to
            // switchLists, with the clicked source's list first.
            _radioAD.Attributes.Add("onclick", string.Format("switchLists('{0}', '{1}')", _listAD.ClientID, _listSP.ClientID));
            _radioSP.Attributes.Add("onclick", string.Format("switchLists('{0}', '{1}')", _listSP.ClientID, _listAD.ClientID));
        }

        private void AddAllADProperties()
        {
            AppSettings settings = AppSettings.Restore(SPContext.Current.Site);
            // Without configured reader credentials the schema is not queried, and only the common
            // attributes are offered.
            if (settings.ADReader.IsNullOrEmpty())
            {
                foreach (Property property in Globals.CommonADProperties)
                {
                    AddDropDownListItem(_listAD, property, "Common attributes");
                }
                return;
            }

            bool supported;
            PropertySyntax syntax;
            System.Collections.Generic.List<Property> properties;
            try
            {
                // Reads the current forest's schema with the stored reader login and password. Any
                // exception in this block, such as an unreachable forest or refused credentials,
                // goes to the catch, which offers only the common attributes.
                DirectoryContext context = new DirectoryContext(DirectoryContextType.Forest, Forest.GetCurrentForest().Name,
                settings.ADReader.Login, settings.ADReader.Password);

                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(context))
                using (ActiveDirectorySchemaClass schemaClass = schema.FindClass("user"))
                {
                    properties = new System.Collections.Generic.List<Property>();

                    foreach (ActiveDirectorySchemaProperty schemaProperty in schemaClass.GetAllProperties())
                    {
                        // Only single-valued attributes are considered, and only when their syntax
                        // has a case below; other syntaxes, such as Int64, are dropped.
                        if (schemaProperty.IsSingleValued)
                        {
                            supported = true;
                            syntax = PropertySyntax.String;
                            switch (schemaProperty.Syntax)
                            {
                                case ActiveDirectorySyntax.Bool:
                                    syntax = PropertySyntax.Bool;
                                    break;
                                case ActiveDirectorySyntax.CaseExactString:
                                case ActiveDirectorySyntax.CaseIgnoreString:
                                case ActiveDirectorySyntax.NumericString:
                                case ActiveDirectorySyntax.DirectoryString:
                                    syntax = PropertySyntax.String;
                                    break;
                                case ActiveDirectorySyntax.DN:
                                    syntax = PropertySyntax.DN;
                                    break;
                                case ActiveDirectorySyntax.GeneralizedTime:
                                case ActiveDirectorySyntax.UtcTime:
                                    syntax = PropertySyntax.DateTime;
                                    break;
                                case ActiveDirectorySyntax.Int:
                                    syntax = PropertySyntax.Int;
                                    break;
                                case ActiveDirectorySyntax.OctetString:
                                    syntax = PropertySyntax.Binary;
                                    break;
                                default:
                                    supported = false;
                                    break;
                            }

                            if (supported)
                            {
                                properties.Add(new Property(string.Empty, schemaProperty.Name, PropertyType.ActiveDirectory, syntax));
                            }
                        }
                        // Every schema property is disposed after inspection, whether it was kept
                        // or not.
                        schemaProperty.Dispose();
                    }

                    properties.Sort();

                    // The sorted discovered list goes through Algo.Difference against the common
                    // set, and whatever it yields is shown under Advanced attributes after the
                    // common ones.
                    List<Property> advancedProperties = new List<Property>(Algo.Difference(properties, Globals.CommonADProperties));

                    // Common attributes appear in their fixed array order, not sorted.
                    foreach (var property in Globals.CommonADProperties)
                    {
                        AddDropDownListItem(_listAD, property, "Common attributes");
                    }

                    foreach (var property in advancedProperties)
                    {
                        AddDropDownListItem(_listAD, property, "Advanced attributes");
                    }
                }
            }
            catch
            {
                foreach (Property property in Globals.CommonADProperties)
                {
                    AddDropDownListItem(_listAD, property, "Common attributes");
                }
            }
        }

        private void AddAllSPProperties()
        {
            System.Collections.Generic.List<Property> properties = new System.Collections.Generic.List<Property>();
            // The SharePoint candidates are the fields of the site user information list; unlike
            // the directory path there is no fallback, so errors here reach the caller.
            SPList userList = SPContext.Current.Web.SiteUserInfoList;
            bool supported;
            PropertySyntax syntax;
            foreach (SPField field in userList.Fields)
            {
                supported = true;
                syntax = PropertySyntax.String;

                // Types without a case, such as Lookup or Counter, are left out; Choice, Computed
                // and Calculated fields are offered as strings.
                switch (field.Type)
                {
                    case SPFieldType.Boolean:
                        syntax = PropertySyntax.Bool;
                        break;
                    case SPFieldType.Text:
                    case SPFieldType.Note:
                    case SPFieldType.Choice:
                    case SPFieldType.Currency:
                    case SPFieldType.Computed:
                    case SPFieldType.Calculated:
                        syntax = PropertySyntax.String;
                        break;
                    case SPFieldType.DateTime:
                        syntax = PropertySyntax.DateTime;
                        break;
                    case SPFieldType.Integer:
                        syntax = PropertySyntax.Int;
                        break;
                    case SPFieldType.Number:
                        syntax = PropertySyntax.Number;
                        break;
                    case SPFieldType.URL:
                        syntax = PropertySyntax.Url;
                        break;
                    case SPFieldType.User:
                        syntax = PropertySyntax.User;
                        break;
                    default:
                        supported = false;
                        break;
                }

                if (supported)
                {
                    properties.Add(new Property(string.Empty, field.InternalName, PropertyType.SharePoint, syntax));
                }
            }

            properties.Sort();

            List<Property> advancedProperties = new List<Property>(Algo.Difference(properties, Globals.CommonSPProperties));

            foreach (var property in Globals.CommonSPProperties)
            {
                AddDropDownListItem(_listSP, property, "Common attributes");
            }

            foreach (var property in advancedProperties)
            {
                AddDropDownListItem(_listSP, property, "Advanced attributes");
            }
        }

        private static void AddDropDownListItem(DropDownListWithGroups list, Property property, string group)
        {
            // Only the text is set, so the item's value equals it: givenName with String syntax
            // becomes givenName(String), the string that Value and SelectItem work with.
            ListItem item = new ListItem(string.Format("{0}({1})", property.InternalName, property.Syntax));
            item.SetOptionGroup(group);
            list.Items.Add(item);
        }


        public override object Value
        {
            get
            {
                EnsureChildControls();
                // With AD checked and displayName(String) selected, this yields
                // AD:displayName(String), the field's default value.
                return string.Format("{0}:{1}", _radioAD.Checked ? "AD" : "SP", _radioAD.Checked ? _listAD.SelectedValue : _listSP.SelectedValue);
            }
            set
            {
                EnsureChildControls();
                string selectedProperty = (string)value;

                // A new item has no value yet, so both lists stay as the template shows them.
                if (selectedProperty == null)
                    return;

                // Any value that does not start with AD is treated as SharePoint.
                if (selectedProperty.StartsWith("AD"))
                {
                    _radioAD.Checked = true;
                    // Substring(3) drops the two-letter source and the colon, so
                    // AD:displayName(String) selects displayName(String).
                    SelectItem(_listAD, selectedProperty.Substring(3));
                    // The other list is hidden by an inline style, so only the chosen source's
                    // list shows.
                    _listSP.Attributes.Add("style", "display: none");
                }
                else
                {
                    _radioSP.Checked = true;
                    SelectItem(_listSP, selectedProperty.Substring(3));
                    _listAD.Attributes.Add("style", "display: none");
                }
            }
        }

        private static void SelectItem(ListControl list, string value)
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                // Matching ignores case; the first match wins, and no match leaves the current
                // selection unchanged.
                if (list.Items[i].Value.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                {
                    list.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
