// Stand-in for the site collection, its webs, users, groups and property bags (Microsoft.SharePoint).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly XElement Element;

        /// <summary>Opens the site collection that holds the URL; a URL the farm lacks throws FileNotFoundException.</summary>
        public SPSite(string requestUrl)
        {
            string url = Normalize(requestUrl);
            Element = FarmStore.Load().Root.Elements("WebApplication").Elements("Site")
                .Where(s => url == Normalize(FarmStore.Attr(s, "Url")) || url.StartsWith(Normalize(FarmStore.Attr(s, "Url")) + "/"))
                .OrderByDescending(s => FarmStore.Attr(s, "Url").Length).FirstOrDefault();
            if (Element == null) throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", requestUrl));
        }

        internal SPSite(XElement element) { Element = element; }

        public SPSite(Guid id)
        {
            Element = FarmStore.Load().Root.Elements("WebApplication").Elements("Site").FirstOrDefault(s => new SPSite(s).ID == id);
            if (Element == null) throw new FileNotFoundException(string.Format("The site with the id {0} could not be found.", id));
        }

        public Guid ID { get { return FarmStore.IdOf(Element, Url); } }

        /// <summary>The root web and the webs below it.</summary>
        public IEnumerable<SPWeb> AllWebs { get { return Element.Descendants("Web").Select(w => new SPWeb(this, w)).ToList(); } }

        internal static string Normalize(string url) { return url.Trim().TrimEnd('/').ToLowerInvariant(); }

        public string Url { get { return FarmStore.Attr(Element, "Url").TrimEnd('/'); } }

        public SPFeatureCollection Features { get { return new SPFeatureCollection(this, Element); } }

        public SPWeb RootWeb { get { return new SPWeb(this, Element.Element("Web")); } }

        /// <summary>
        /// This flag is never checked here. SharePoint refuses updates during a GET request unless
        /// it is set.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public SPWebApplication WebApplication { get { return new SPWebApplication(Element.Parent); } }

        public SPWorkflowManager WorkflowManager { get { return new SPWorkflowManager(); } }

        /// <summary>
        /// This stub always gives the root web, while SharePoint opens the web named by the URL the
        /// site was opened with.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }

        /// <summary>The web of the site collection with that ID.</summary>
        public SPWeb OpenWeb(Guid gWebId) { return AllWebs.First(w => w.ID == gWebId); }

        /// <summary>The root web's gallery of that kind; SharePoint creates it with the site collection.</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog) { return RootWeb.Lists.Ensure(typeCatalog.ToString(), typeCatalog.ToString()); }

        /// <summary>
        /// This releases nothing, unlike SharePoint's Dispose, which frees the site's unmanaged
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal readonly XElement Element;

        internal SPWeb(SPSite site, XElement element)
        {
            Site = site;
            Element = element;
        }

        public SPSite Site { get; private set; }

        public string Url { get { return Site.Url; } }

        public Guid ID { get { return FarmStore.IdOf(Element, Site.Url + "#" + Site.Element.Descendants("Web").ToList().IndexOf(Element)); } }

        public string Title { get { return FarmStore.Attr(Element, "Title"); } }

        public SPFeatureCollection Features { get { return new SPFeatureCollection(this, Element); } }

        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(Site.Element.Elements("Group").Select(g => new SPGroup(g))); } }

        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>
        /// This is always the invariant culture here, whereas SharePoint gives the web's own UI
        /// language.
        /// </summary>
        public CultureInfo UICulture { get { return CultureInfo.InvariantCulture; } }

        public SPPropertyBag Properties { get { return new SPPropertyBag(Element); } }

        public SPListCollection Lists { get { return new SPListCollection(this); } }

        /// <summary>The list templates of the features active on the site collection and this web.</summary>
        public SPListTemplateCollection ListTemplates
        {
            get
            {
                var active = Site.Features.Select(f => f.DefinitionId).ToList();
                return new SPListTemplateCollection(SPFeatureDefinition.All().Where(d => active.Contains(d.Id))
                    .SelectMany(d => d.Elements("ListTemplate")).Select(t => new SPListTemplate(t)));
            }
        }

        /// <summary>The users of the site collection.</summary>
        public SPUserCollection SiteUsers { get { return new SPUserCollection(Site.Element.Elements("User").Select(u => new SPUser(this, u))); } }

        static readonly string[] userInfoFields = { "Name:Text", "Title:Text", "EMail:Text", "IsActive:Boolean", "IsSiteAdmin:Boolean", "Department:Text", "JobTitle:Text", "MobilePhone:Text", "Notes:Note", "Picture:URL", "SipAddress:Text" };

        /// <summary>
        /// The site collection's user information list, kept in the root web: an item a site user
        /// (the user's ID), with Name (the login), Title (the name), EMail, IsActive, and the user's
        /// other attributes of the fields' names (Department, JobTitle, Picture, ...); a field added
        /// to the list and the values written to its items stay in the farm.
        /// </summary>
        public SPList SiteUserInfoList
        {
            get
            {
                XElement root = Site.Element.Element("Web");
                XElement list = root.Elements("List").FirstOrDefault(l => FarmStore.Attr(l, "Title") == "User Information List");
                if (list == null)
                    root.Add(list = new XElement("List", new XAttribute("Id", Guid.NewGuid()), new XAttribute("Title", "User Information List"), new XAttribute("Template", "UserInformation"),
                        userInfoFields.Select(f => new XElement("Field", new XAttribute("Name", f.Split(':')[0]), new XAttribute("Type", f.Split(':')[1])))));
                foreach (SPUser u in SiteUsers.Where(u => !list.Elements("Item").Any(i => (int)i.Attribute("Id") == u.ID)))
                {
                    var values = new Dictionary<string, string> { { "Name", u.LoginName }, { "Title", u.Name }, { "EMail", u.Email }, { "IsActive", "True" } };
                    foreach (XAttribute a in u.Element.Attributes().Where(a => !values.ContainsKey(a.Name.LocalName) && list.Elements("Field").Any(f => FarmStore.Attr(f, "Name") == a.Name.LocalName)))
                        values[a.Name.LocalName] = a.Value;
                    string now = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                    list.Add(new XElement("Item", new XAttribute("Id", u.ID), new XAttribute("Created", now), new XAttribute("Modified", now),
                        values.Select(v => new XElement("Value", new XAttribute("Name", v.Key), v.Value))));
                }
                return new SPList(this, list);
            }
        }

        /// <summary>The user signed in to this request (see SPContext).</summary>
        public SPUser CurrentUser { get; internal set; }

        /// <summary>Gives the site user of that login; a login the site lacks throws.</summary>
        public SPUser EnsureUser(string logonName)
        {
            SPUser user = SiteUsers.FirstOrDefault(u => string.Equals(u.LoginName, logonName, StringComparison.OrdinalIgnoreCase));
            if (user == null) throw new SPException(string.Format("The user with the specified logonName cannot be found in Active Directory: {0}", logonName));
            return user;
        }

        public SPWorkflowAssociationCollection WorkflowAssociations { get { return new SPWorkflowAssociationCollection(Element.Elements("WorkflowAssociation").Select(w => new SPWorkflowAssociation(w))); } }

        public void Dispose() { }
    }

    public class SPUser
    {
        internal readonly XElement Element;
        readonly SPWeb web;

        internal SPUser(SPWeb web, XElement element)
        {
            this.web = web;
            Element = element;
        }

        public int ID { get { return Element.Parent.Elements("User").ToList().IndexOf(Element) + 1; } }
        public string LoginName { get { return FarmStore.Attr(Element, "Login"); } }
        public string Name { get { return FarmStore.Attr(Element, "Name") ?? LoginName; } }
        public string Email { get { return FarmStore.Attr(Element, "Email") ?? ""; } }
        public bool IsSiteAdmin { get { return (bool?)Element.Attribute("IsSiteAdmin") ?? false; } }
        public bool IsDomainGroup { get { return (bool?)Element.Attribute("IsDomainGroup") ?? false; } }
        public bool IsApplicationPrincipal { get { return (bool?)Element.Attribute("IsApplicationPrincipal") ?? false; } }

        /// <summary>The site collection's groups that have this user as a member.</summary>
        public SPGroupCollection Groups
        {
            get
            {
                return new SPGroupCollection(Element.Parent.Elements("Group")
                    .Where(g => g.Elements("Member").Any(m => string.Equals(m.Value, LoginName, StringComparison.OrdinalIgnoreCase)))
                    .Select(g => new SPGroup(g)));
            }
        }
    }

    public class SPGroup
    {
        internal readonly XElement Element;

        internal SPGroup(XElement element) { Element = element; }

        public string Name { get { return FarmStore.Attr(Element, "Name"); } }

        /// <summary>The site users named by the group's Member elements.</summary>
        public SPUserCollection Users
        {
            get
            {
                SPWeb web = new SPSite(Element.Parent).RootWeb;
                return new SPUserCollection(web.SiteUsers.Where(u => Element.Elements("Member").Any(m => string.Equals(m.Value, u.LoginName, StringComparison.OrdinalIgnoreCase))));
            }
        }
    }

    /// <summary>A web's property bag: the web's Property elements; Update writes them back.</summary>
    public class SPPropertyBag
    {
        readonly XElement web;

        internal SPPropertyBag(XElement web) { this.web = web; }

        XElement Find(string key) { return web.Elements("Property").FirstOrDefault(p => FarmStore.Attr(p, "Key") == key); }

        public bool ContainsKey(string key) { return Find(key) != null; }

        public string this[string key]
        {
            get { XElement p = Find(key); return p == null ? null : FarmStore.Attr(p, "Value"); }
            set
            {
                XElement p = Find(key);
                if (p == null) web.Add(p = new XElement("Property", new XAttribute("Key", key)));
                p.SetAttributeValue("Value", value);
            }
        }

        public void Update() { FarmStore.Save(web); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPUserCollection : SPBaseCollection<SPUser> { internal SPUserCollection(IEnumerable<SPUser> i) : base(i) { } }
    public class SPGroupCollection : SPBaseCollection<SPGroup> { internal SPGroupCollection(IEnumerable<SPGroup> i) : base(i) { } }
}
