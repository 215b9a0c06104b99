using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using HarePoint.Licensing;
using HarePoint.PasswordChanger;
using Microsoft.SharePoint;

namespace HarePoint.BusinessCards
{
    /// <summary>
    /// The settings of a site collection (its root web's property bag), of a web (the web's
    /// property bag) or of one web part (its WebPartSettings). A web inherits from its site
    /// collection and a web part from its web: each Inherit flag makes the Actual value the
    /// parent's. The reader account, licence, version and properties are the site collection's.
    /// </summary>
    [Serializable]
    public class AppSettings
    {
        [XmlAttribute]
        public bool InheritIncludedList { get; set; }

        public List<UserUnitData> IncludedList { get; set; }

        [XmlAttribute]
        public bool InheritExcludedList { get; set; }

        public List<UserUnitData> ExcludedList { get; set; }

        [XmlAttribute]
        public bool InheritSortOptions { get; set; }

        public SortOptions SortOptions { get; set; }

        [XmlAttribute]
        public bool InheritOnlineStatusOptions { get; set; }

        [XmlAttribute]
        public bool UseCommunicatorStatus { get; set; }

        [XmlAttribute]
        public bool InheritCardTemplate { get; set; }

        public Template CardTemplate { get; set; }

        [XmlAttribute]
        public bool DebugModeOn { get; set; }

        public Credentials ADReader
        {
            // Below the site collection the getter returns the parent's value, so a value set
            // locally is never read. ShouldSerializeADReader keeps it out of the XML as well.
            get { return Parent == null ? _adReader : Parent.ADReader; }
            set { _adReader = value; }
        }

        public LicenseInfo LicenseInfo
        {
            get { return Parent == null ? _licenseInfo : Parent.LicenseInfo; }
            set { _licenseInfo = value; }
        }

        [XmlAttribute]
        public string Version
        {
            get { return Parent == null ? _version : Parent.Version; }
            set { _version = value; }
        }

        // Only the site collection stores these three.
        public bool ShouldSerializeADReader() { return Parent == null; }
        public bool ShouldSerializeLicenseInfo() { return Parent == null; }
        public bool ShouldSerializeVersion() { return Parent == null; }

        private Credentials _adReader;
        private LicenseInfo _licenseInfo;
        private string _version;
        private PropertyCollection _allProperties;

        [XmlIgnore]
        public AppSettings Parent { get; private set; }

        [XmlIgnore]
        public List<UserUnitData> ActualIncludedList { get { return InheritIncludedList ? Parent.ActualIncludedList : IncludedList; } }

        [XmlIgnore]
        public List<UserUnitData> ActualExcludedList { get { return InheritExcludedList ? Parent.ActualExcludedList : ExcludedList; } }

        [XmlIgnore]
        public SortOptions ActualSortOptions { get { return InheritSortOptions ? Parent.ActualSortOptions : SortOptions; } }

        [XmlIgnore]
        public bool ActualUseCommunicatorStatus { get { return InheritOnlineStatusOptions ? Parent.ActualUseCommunicatorStatus : UseCommunicatorStatus; } }

        [XmlIgnore]
        public Template ActualCardTemplate { get { return InheritCardTemplate ? Parent.ActualCardTemplate : CardTemplate; } }

        /// <summary>
        /// The properties of the site's property list, with the default ones it lacks.
        /// </summary>
        [XmlIgnore]
        public PropertyCollection AllProperties { get { return Parent == null ? _allProperties : Parent.AllProperties; } }

        [XmlIgnore]
        public IEnumerable<Property> ADProperties { get { return AllProperties.Where(x => x.PropertyType == PropertyType.ActiveDirectory); } }

        [XmlIgnore]
        public IEnumerable<Property> SPProperties { get { return AllProperties.Where(x => x.PropertyType == PropertyType.SharePoint); } }

        /// <summary>
        /// A web or web part level inherits everything until it is given its own values.
        /// </summary>
        public AppSettings()
        {
            // XmlSerializer runs this constructor before reading attributes, so a flag absent from
            // the XML stays true.
            InheritIncludedList = InheritExcludedList = InheritSortOptions = InheritOnlineStatusOptions = InheritCardTemplate = true;
        }

        public static AppSettings GetDefaultSiteSettings(SPSite site)
        {
            return new AppSettings
            {
                InheritIncludedList = false,
                IncludedList = new List<UserUnitData>(),
                InheritExcludedList = false,
                ExcludedList = new List<UserUnitData>(),
                InheritSortOptions = false,
                SortOptions = new SortOptions("AD Display Name"),
                InheritOnlineStatusOptions = false,
                UseCommunicatorStatus = true,
                InheritCardTemplate = false,
                CardTemplate = Globals.Patterns[0],
                ADReader = new Credentials(),
                LicenseInfo = new LicenseInfo(),
                Version = "0.0.0.0",
                _allProperties = ReadProperties(site)
            };
        }

        public static AppSettings Restore(SPSite site)
        {
            // Stored in the root web's property bag under the feature GUID. A missing or empty
            // value gives fresh defaults.
            string text = site.RootWeb.Properties[Globals.SiteCollectionFeatureGuid.ToString()];
            if (string.IsNullOrEmpty(text))
                return GetDefaultSiteSettings(site);
            AppSettings settings = Deserialize(text);
            // _allProperties is private and never serialized, so it is rebuilt from the property
            // list on every restore.
            settings._allProperties = ReadProperties(site);
            return settings;
        }

        public static AppSettings Restore(SPWeb web)
        {
            string text = web.Properties[Globals.SiteFeatureGuid.ToString()];
            AppSettings settings = string.IsNullOrEmpty(text) ? new AppSettings() : Deserialize(text);
            // Each web restore reads the site collection settings anew. Parent is set after
            // deserializing because it is XmlIgnore.
            settings.Parent = Restore(web.Site);
            return settings;
        }

        public static AppSettings Restore(WebPart webPart)
        {
            AppSettings settings = string.IsNullOrEmpty(webPart.WebPartSettings) ? new AppSettings() : Deserialize(webPart.WebPartSettings);
            // The parent is the web of SPContext.Current, so this needs a request context.
            settings.Parent = Restore(SPContext.Current.Web);
            return settings;
        }

        public void Update(SPSite site)
        {
            Update(site.RootWeb, Globals.SiteCollectionFeatureGuid.ToString());
        }

        public void Update(SPWeb web)
        {
            Update(web, Globals.SiteFeatureGuid.ToString());
        }

        public void Update(WebPart webPart)
        {
            webPart.WebPartSettings = Serialize();
        }

        private void Update(SPWeb web, string key)
        {
            // The caller's AllowUnsafeUpdates value is saved here and put back after the write.
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            web.Properties[key] = Serialize();
            web.Properties.Update();
            web.AllowUnsafeUpdates = allowUnsafeUpdates;
        }

        private string Serialize()
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text))
                new XmlSerializer(typeof(AppSettings)).Serialize(writer, this);
            return text.ToString();
        }

        private static AppSettings Deserialize(string text)
        {
            using (var reader = new StringReader(text))
                return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(reader);
        }

        /// <summary>
        /// Each item of the property list holds a display name and "AD:name(Syntax)" or
        /// "SP:name(Syntax)".
        /// </summary>
        private static PropertyCollection ReadProperties(SPSite site)
        {
            var properties = new PropertyCollection();
            // TryGetList yields null for a missing list, which is skipped instead of thrown on.
            SPList list = site.RootWeb.Lists.TryGetList(Globals.PropertyListTitle);
            if (list != null)
                foreach (SPListItem item in list.Items)
                {
                    string value = (string)item["InternalName"];
                    int open = value.IndexOf('(');
                    // For "AD:mail(X)", open is 7, the name is Substring(3, 4) = "mail", and "X"
                    // must name a PropertySyntax member or Enum.Parse throws. Any prefix other
                    // than "AD" counts as SharePoint. A value without '(' makes open -1, and
                    // Substring throws.
                    properties.Add(new Property((string)item["DisplayName"], value.Substring(3, open - 3),
                        value.StartsWith("AD") ? PropertyType.ActiveDirectory : PropertyType.SharePoint,
                        (PropertySyntax)Enum.Parse(typeof(PropertySyntax), value.Substring(open + 1).TrimEnd(')'))));
                }
            properties.Union(PropertyCollection.DefaultPropertyCollection);
            return properties;
        }
    }
}
