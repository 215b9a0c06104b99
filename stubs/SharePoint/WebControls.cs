// Stand-in for the SharePoint web controls the parts' pages use (Microsoft.SharePoint.WebControls).
using System;
using System.Collections;
using System.DirectoryServices;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The base of the pages under _layouts: a page that requires a site collection administrator refuses anyone else.</summary>
    public class LayoutsPageBase : Page
    {
        protected virtual bool RequireSiteAdministrator { get { return false; } }

        public SPWeb Web { get { return SPContext.Current.Web; } }
        public SPSite Site { get { return SPContext.Current.Site; } }

        protected override void OnPreInit(EventArgs e)
        {
            if (RequireSiteAdministrator && !SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                Response.StatusCode = 403;
                Response.Write("Access denied: only a site collection administrator may open this page.");
                Response.End();
            }
            base.OnPreInit(e);
        }
    }

    /// <summary>Includes a script of the SharePoint script library; the stand-in loads it from /_layouts/.</summary>
    public class ScriptLink : Control
    {
        public string Name { get; set; }
        public bool Localizable { get; set; }
        public bool OnDemand { get; set; }

        /// <summary>A name that begins with '/' is the script's own path.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<script type=\"text/javascript\" src=\"{0}\"></script>", Name.StartsWith("/") ? Name : "/_layouts/" + Name);
        }
    }

    public class InputFormTextBox : TextBox
    {
        public bool RichText { get; set; }
    }

    public class PickerEntity
    {
        public PickerEntity() { EntityData = new Hashtable(); }

        public string Key { get; set; }
        public string Description { get; set; }
        public string EntityType { get; set; }
        public string EntityGroupName { get; set; }
        public Hashtable EntityData { get; set; }
    }

    /// <summary>
    /// The people picker: a box of comma-separated accounts, resolved against the site collection's
    /// users and groups and the directory's users and groups.
    /// </summary>
    public class PeopleEditor : TextBox
    {
        public string CommaSeparatedAccounts { get { return Text; } set { Text = value; } }

        /// <summary>The entities of the accounts that resolve; the others are left out.</summary>
        public ArrayList ResolvedEntities
        {
            get
            {
                var entities = new ArrayList();
                foreach (string account in Text.Split(',', ';').Select(a => a.Trim()).Where(a => a.Length > 0))
                {
                    PickerEntity entity = Resolve(account);
                    if (entity != null) entities.Add(entity);
                }
                return entities;
            }
        }

        static PickerEntity Entity(string key, string entityType, string principalType)
        {
            var entity = new PickerEntity { Key = key, Description = key, EntityType = entityType };
            entity.EntityData["PrincipalType"] = principalType;
            return entity;
        }

        static PickerEntity Resolve(string account)
        {
            SPWeb web = SPContext.Current.Web;
            SPUser user = web.SiteUsers.FirstOrDefault(u => string.Equals(u.LoginName, account, StringComparison.OrdinalIgnoreCase));
            if (user != null) return Entity(user.LoginName, "User", "User");
            SPGroup group = web.Site.Element.Elements("Group").Select(g => new SPGroup(g)).FirstOrDefault(g => string.Equals(g.Name, account, StringComparison.OrdinalIgnoreCase));
            if (group != null) return Entity(group.Name, "SPGroup", "SharePointGroup");
            if (!account.Contains("\\")) return null;
            string domain = account.Substring(0, account.IndexOf('\\')), name = account.Substring(account.IndexOf('\\') + 1);
            try
            {
                using (var root = new DirectoryEntry("LDAP://" + domain))
                using (var searcher = new DirectorySearcher(root, string.Format("(sAMAccountName={0})", name), new[] { "objectClass", "groupType" }, SearchScope.Subtree))
                {
                    SearchResult found = searcher.FindOne();
                    if (found == null) return null;
                    string key = domain.ToUpperInvariant() + "\\" + name;
                    if (!found.Properties["objectClass"].Cast<object>().Contains("group")) return Entity(key, "User", "User");
                    // A group without the security bit of groupType is a distribution list.
                    bool security = found.Properties["groupType"].Count == 0 || (Convert.ToInt64(found.Properties["groupType"][0]) & 0x80000000) != 0;
                    return security ? Entity(key, "SecGroup", "SecurityGroup") : Entity(key, "DL", "DistributionList");
                }
            }
            catch (Exception) { return null; }
        }

    }

    public class MenuItemTemplate : Control
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int Sequence { get; set; }
        public string ClientOnClickScript { get; set; }
        public string ClientOnClickNavigateUrl { get; set; }

        /// <summary>The menu entry: a link with its image and text that runs the script or goes to the URL.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Href, ClientOnClickNavigateUrl ?? "#");
            if (ClientOnClickScript != null) writer.AddAttribute(HtmlTextWriterAttribute.Onclick, ClientOnClickScript + " return false;");
            writer.AddAttribute(HtmlTextWriterAttribute.Title, Description);
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, ImageUrl);
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.WriteEncodedText(Text);
            writer.RenderEndTag();
        }
    }
}
