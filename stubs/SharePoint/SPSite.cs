// Stand-in for the site collection, its webs, users and features (Microsoft.SharePoint).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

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

        internal static string Normalize(string url) { return url.Trim().TrimEnd('/').ToLowerInvariant(); }

        public string Url { get { return FarmStore.Attr(Element, "Url").TrimEnd('/'); } }

        public SPFeatureCollection Features { get { return new SPFeatureCollection(Element.Elements("Feature").Select(f => new SPFeature(f))); } }

        public SPWeb RootWeb { get { return new SPWeb(this, Element.Element("Web")); } }

        public SPWeb OpenWeb() { return RootWeb; }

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

        /// <summary>The users of the site collection.</summary>
        public SPUserCollection SiteUsers { get { return new SPUserCollection(Site.Element.Elements("User").Select(u => new SPUser(u))); } }

        public void Dispose() { }
    }

    public class SPUser
    {
        internal readonly XElement Element;

        internal SPUser(XElement element) { Element = element; }

        public string LoginName { get { return FarmStore.Attr(Element, "Login"); } }
    }

    public class SPFeature
    {
        internal readonly XElement Element;

        internal SPFeature(XElement element) { Element = element; }

        public Guid DefinitionId { get { return new Guid(FarmStore.Attr(Element, "Id")); } }
    }

    public class SPUserCollection : SPBaseCollection<SPUser> { internal SPUserCollection(IEnumerable<SPUser> i) : base(i) { } }
    public class SPFeatureCollection : SPBaseCollection<SPFeature> { internal SPFeatureCollection(IEnumerable<SPFeature> i) : base(i) { } }
}
