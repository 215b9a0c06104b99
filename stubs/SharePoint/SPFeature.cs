// Stand-in for SharePoint features: definitions (Feature.xml files found in the folders listed in
// SHAREPOINT_FEATURES, separated by ':'), their activation on a site collection (recorded in the
// farm, the elements provisioned, the receiver called) and receivers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { ScopeInvalid, Farm, WebApplication, Site, Web }

    public class SPFeatureDefinition
    {
        readonly XElement feature;
        readonly string folder;

        SPFeatureDefinition(string file)
        {
            feature = XDocument.Load(file).Root;
            folder = Path.GetDirectoryName(file);
        }

        /// <summary>Every Feature.xml below the folders named by SHAREPOINT_FEATURES.</summary>
        internal static List<SPFeatureDefinition> All()
        {
            string folders = Environment.GetEnvironmentVariable("SHAREPOINT_FEATURES") ?? "";
            return folders.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Where(Directory.Exists)
                .SelectMany(f => Directory.GetFiles(f, "Feature.xml", SearchOption.AllDirectories)).Select(f => new SPFeatureDefinition(f)).ToList();
        }

        internal static SPFeatureDefinition Find(Guid id)
        {
            SPFeatureDefinition definition = All().FirstOrDefault(d => d.Id == id);
            if (definition == null) throw new SPException(string.Format("Feature with Id '{0}' is not installed in this farm.", id));
            return definition;
        }

        string Attr(string name) { return (string)feature.Attribute(name); }

        public Guid Id { get { return new Guid(Attr("Id")); } }
        public string Name { get { return Path.GetFileName(folder); } }
        public string DisplayName { get { return Attr("Title") ?? Name; } }
        public SPFeatureScope Scope { get { return (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), Attr("Scope") ?? "Site"); } }

        /// <summary>The elements of the feature's element manifests with that name.</summary>
        internal IEnumerable<XElement> Elements(string name)
        {
            return feature.Descendants().Where(e => e.Name.LocalName == "ElementManifest")
                .Select(m => XDocument.Load(Path.Combine(folder, (string)m.Attribute("Location"))).Root)
                .SelectMany(r => r.Elements()).Where(e => e.Name.LocalName == name);
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            if (Attr("ReceiverClass") == null) return null;
            Type type = Type.GetType(Attr("ReceiverClass") + ", " + Attr("ReceiverAssembly"), true);
            return (SPFeatureReceiver)Activator.CreateInstance(type, true);
        }
    }

    public class SPFeatureDefinitionCollection : SPBaseCollection<SPFeatureDefinition>
    {
        internal SPFeatureDefinitionCollection(IEnumerable<SPFeatureDefinition> i) : base(i) { }
    }

    public class SPFeature
    {
        internal readonly XElement Element;

        internal SPFeature(object parent, XElement element)
        {
            Parent = parent;
            Element = element;
        }

        public Guid DefinitionId { get { return new Guid(FarmStore.Attr(Element, "Id")); } }

        /// <summary>The site collection or web the feature is active on.</summary>
        public object Parent { get; private set; }

        public SPFeatureDefinition Definition { get { return SPFeatureDefinition.Find(DefinitionId); } }
    }

    /// <summary>The features active on a site collection or web (its Feature elements).</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        readonly object parent;
        readonly XElement element;

        internal SPFeatureCollection(object parent, XElement element)
        {
            this.parent = parent;
            this.element = element;
        }

        List<SPFeature> Features { get { return element.Elements("Feature").Select(f => new SPFeature(parent, f)).ToList(); } }

        public int Count { get { return Features.Count; } }

        public SPFeature this[Guid featureId] { get { return Features.FirstOrDefault(f => f.DefinitionId == featureId); } }

        /// <summary>Activates a feature: records it, provisions its gallery files and calls its receiver's FeatureActivated.</summary>
        public SPFeature Add(Guid featureId)
        {
            if (this[featureId] != null) throw new SPException(string.Format("Feature '{0}' is already activated at scope '{1}'.", featureId, Url));
            // The definition's scope is not checked here; SharePoint refuses a feature activated
            // at a scope other than its own.
            SPFeatureDefinition definition = SPFeatureDefinition.Find(featureId);
            element.Add(new XElement("Feature", new XAttribute("Id", featureId)));
            SPWeb web = parent as SPWeb ?? ((SPSite)parent).RootWeb;
            // Only files of modules for the web part gallery (113) are provisioned, and only by
            // name; SharePoint also provisions their content and the manifests' other elements.
            foreach (XElement file in definition.Elements("Module").Where(m => (string)m.Attribute("List") == "113").Elements().Where(f => f.Name.LocalName == "File"))
            {
                SPListItem item = web.Site.GetCatalog(SPListTemplateType.WebPartCatalog).Items.Add();
                item["Name"] = (string)file.Attribute("Url");
                item.Update();
            }
            FarmStore.Save(element);
            SPFeature feature = this[featureId];
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(feature));
            return feature;
        }

        /// <summary>Deactivates a feature: calls its receiver's FeatureDeactivating, then removes the record.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null) throw new SPException(string.Format("Feature '{0}' is not activated at this scope.", featureId));
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            element.Elements("Feature").Where(f => new Guid(FarmStore.Attr(f, "Id")) == featureId).Remove();
            FarmStore.Save(element);
        }

        string Url { get { return parent is SPSite ? ((SPSite)parent).Url : ((SPWeb)parent).Url; } }

        public IEnumerator<SPFeature> GetEnumerator() { return Features.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature) { Feature = feature; }

        public SPFeature Feature { get; private set; }
        public SPFeatureDefinition Definition { get { return Feature.Definition; } }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters) { }
    }
}
