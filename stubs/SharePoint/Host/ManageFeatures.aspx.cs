// Stand-in for SharePoint's site collection features page (/_layouts/15/ManageFeatures.aspx?Scope=Site):
// lists the site-scoped feature definitions and activates or deactivates them on the current site
// collection inside the web request (POST activate=<id> or deactivate=<id>), so the receivers run
// as they do in SharePoint. Only a site collection administrator may use it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class ManageFeaturesPage : Page
    {
        protected SPSite Site { get { return SPContext.Current.Site; } }

        protected IEnumerable<SPFeatureDefinition> Definitions
        {
            get { return SPFarm.Local.FeatureDefinitions.Where(d => d.Scope == SPFeatureScope.Site).OrderBy(d => d.DisplayName); }
        }

        protected bool IsActive(Guid id) { return Site.Features.Any(f => f.DefinitionId == id); }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                Response.StatusCode = 403;
                Response.Write("Access denied: only a site collection administrator may manage its features.");
                Response.End();
            }
            if (Request.Form["activate"] != null) Site.Features.Add(new Guid(Request.Form["activate"]));
            if (Request.Form["deactivate"] != null) Site.Features.Remove(new Guid(Request.Form["deactivate"]));
        }
    }
}
