/*
 * Adds a password-change entry to the personal actions menu for the current user when the site's
 * filter allows it. Settings are restored for the current site, and a MenuItemTemplate is built
 * with localized texts and an icon. Its click target comes from the settings, and the item is
 * added only if the user filter passes. Each step is logged, and any exception is caught and
 * logged so the menu still renders.
 */
namespace HarePoint.PasswordChanger
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;


    public class PersonalActionsMenuItem : WebControl
    {
        private MenuItemTemplate _action;

        protected override void CreateChildControls()
        {
            try
            {
                AppSettings appSettings = AppSettings.Restore(SPContext.Current.Site.Url);
                HarePoint.Diagnostics.LogOS oS = new HarePoint.Diagnostics.LogOS("HarePoint Password Change", appSettings.DisableDebug);
                oS.Write("Context Url:", System.Diagnostics.EventLogEntryType.Information);
                oS.Write("Loading PA settings..", System.Diagnostics.EventLogEntryType.Information);
                oS.Write("Loading PA settings..", System.Diagnostics.EventLogEntryType.Information);
                oS.Write("Settings loaded successfully.", System.Diagnostics.EventLogEntryType.Information);
                if (appSettings != null)
                {
                    oS.Write("Building PA action...", System.Diagnostics.EventLogEntryType.Information);
                    this._action = new MenuItemTemplate();
                    this._action.Title = Globals.GetLocalizedString("PersonalActionTitle");
                    this._action.Text = Globals.GetLocalizedString("PersonalActionText");
                    this._action.Description = Globals.GetLocalizedString("PersonalActionDescription");
                    // The icon URL is the current web's URL plus the _layouts/15 folder; a web URL
                    // W gives W/_layouts/15/Images/HarePointPasswordChange/key.png.
                    this._action.ImageUrl = string.Format("{0}/{1}/Images/HarePointPasswordChange/key.png", SPContext.Current.Web.Url, "_layouts/15");
                    this._action.Sequence = 0x7b;
                    oS.Write("Building of PA action completed.", System.Diagnostics.EventLogEntryType.Information);
                    // For the default type the URL from the settings is used as client-side script
                    // run on click; for any other type it is a URL the item navigates to.
                    if (appSettings.PersonalActionType == PersonalActionUrlType.Default)
                    {
                        oS.Write("Default PA. Getting Url...", System.Diagnostics.EventLogEntryType.Information);
                        this._action.ClientOnClickScript = appSettings.GetPersonalActionUrl(SPContext.Current.Web);
                        oS.Write("Default PA. Ready.", System.Diagnostics.EventLogEntryType.Information);
                    }
                    else
                    {
                        oS.Write("Custom PA. Getting Url...", System.Diagnostics.EventLogEntryType.Information);
                        this._action.ClientOnClickNavigateUrl = appSettings.GetPersonalActionUrl(SPContext.Current.Web);
                        oS.Write("Custom PA. Ready.", System.Diagnostics.EventLogEntryType.Information);
                    }
                    // The User wrapper combines the current login name with the configured Active
                    // Directory user and account types, and UserFilter decides from both whether
                    // the item is added; when it returns false the menu item is built but never
                    // shown.
                    using (User user = new User(SPContext.Current.Web.CurrentUser.LoginName, null, appSettings.ActiveDirectoryUser, appSettings.PossibleTypes))
                    {
                        if (appSettings.UserFilter.Filter(SPContext.Current.Web.CurrentUser, user))
                        {
                            oS.Write("Adding PA control...", System.Diagnostics.EventLogEntryType.Information);
                            base.Controls.Add(this._action);
                            oS.Write("PA control is added successfully.", System.Diagnostics.EventLogEntryType.Information);
                        }
                    }
                }
             }
            catch (Exception exx)
            {
                HarePoint.Diagnostics.LogOS oss = new HarePoint.Diagnostics.LogOS("HarePoint Password Change", false);
                oss.WriteError("PA error.", exx);
            }
            }
        }
}
