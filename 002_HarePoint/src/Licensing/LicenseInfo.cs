/*
 * Holds a product's license state (keys, used trial keys, installation time, last check) in a form
 * XML serialization can store, and derives license type and count lazily from the keys. The first
 * read of Type, Count or Keys runs CountLicenses once, which matches each key against the key bins
 * embedded in the assembly, drops unknown keys and classifies the rest. Licensed combines that
 * type with the farm's deployed server count, a daily background user count for People licenses,
 * and a 30-day trial window measured from InstallationTime. Classification can reset
 * InstallationTime and UsedTrialKeys, so reading Type may change stored state.
 */
using System;
using System.Linq;
using System.Reflection;
using HarePoint.PasswordChanger;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace HarePoint.Licensing
{
    /// <summary>
    /// Provides licensing information for product
    /// </summary>
    [Serializable]
    public sealed class LicenseInfo
    {
        /// <summary>
        /// type and count hold the constructor defaults until counted becomes true.
        /// </summary>
        LicenseType type;
        int count;
        const int trialPeriodLength = 30;
        string[] keys;
        bool licensed;
        /// <summary>
        /// Guards CountLicenses so it runs at most once per instance; the Keys setter does not
        /// reset it, so keys assigned after the first read are not reclassified.
        /// </summary>
        bool counted;

        /// <summary>
        /// Gets license type
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public LicenseType Type
        {
            get
            {
                // Lazy classification: whichever of Type, Count or Keys is read first triggers it.
                if (!counted)
                    CountLicenses();
                return type;
            }
        }

        /// <summary>
        /// Gets license count
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int Count
        {
            get
            {
                if (!counted)
                    CountLicenses();
                return count;
            }
        }

        /// <summary>
        /// Gets or sets license keys
        /// </summary>
        [System.Xml.Serialization.XmlArray]
        public string[] Keys
        {
            get
            {
                // Because serialization reads this getter, the stored keys are the filtered ones:
                // duplicates and keys found in no bin are gone.
                if (!counted)
                    CountLicenses();
                return keys;
            }
            set
            {
                // Stores the keys unchecked; they are classified on the next read if counting has
                // not yet run.
                keys = value;
            }
        }

        /// <summary>
        /// Keys that have been used as a trial
        /// </summary>
        [System.Xml.Serialization.XmlArray]
        public string[] UsedTrialKeys { get; set; }

        /// <summary>
        /// Gets or sets installation time
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public DateTime InstallationTime { get; set; }

        /// <summary>
        /// Gets or sets the last time license was checked
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public DateTime LastCheck { get; set; }

        /// <summary>
        /// Gets is product licensed
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public bool Licensed
        {
            get
            {
                // People licenses use the last stored flag; Limited and Server pass while deployed
                // servers do not exceed Count; every other case, or a failing one, falls back to
                // the trial window.
                switch (Type)
                {
                    case LicenseType.People:
                        // Days counts whole days, so a check starts once 24 hours have passed;
                        // LastCheck starts at DateTime.MinValue, so the first read always starts
                        // one. The check runs on another thread and writes stored settings, not
                        // this object.
                        if (DateTime.Now.Subtract(LastCheck).Days >= 1)
                            LicenseUtils.CheckLicense(SiteCollectionUrl);
                        if (licensed)
                            return true;
                        break;
                    case LicenseType.Limited:
                    case LicenseType.Server:
                        // For example 2 deployed servers with 3 valid keys passes, while 3 servers
                        // with 2 keys falls through to the trial check.
                        if (DeployedServersCount <= Count)
                            return true;
                        break;
                }
                // For example installed 10 days ago gives TrialDaysLeft 20, so still licensed; at
                // 30 days or more it is 0 and this returns false.
                return !TrialIsExpired;
            }
            set
            {
                // Sets the flag read only by the People branch; written by the background user
                // count and by XML deserialization.
                licensed = value;
            }
        }

        /// <summary>
        /// Gets is license has been refreshed
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool TrialCleared { get; private set; }

        /// <summary>
        /// Gets number of days until the end of trial 
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int TrialDaysLeft { get { return Math.Max(0, trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days); } }

        /// <summary>
        /// Gets is trial expired.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool TrialIsExpired { get { return TrialDaysLeft <= 0; } }

        /// <summary>
        /// Gets count of servers deployed
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int DeployedServersCount { get { return SPFarm.Local.Solutions["HarePoint.PasswordChange.wsp"].DeployedServers.Count; } }

        /// <summary>
        /// SiteCollection
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string SiteCollectionUrl { get; set; }

        /// <summary>
        /// Create empty license info
        /// </summary>
        public LicenseInfo()
        {
            // licensed starts true so a People license counts as licensed until a user count says
            // otherwise.
            type = LicenseType.None;
            count = 0;
            keys = new string[0];
            UsedTrialKeys = new string[0];
            TrialCleared = false;
            // A new instance starts a full trial from the moment of creation.
            InstallationTime = DateTime.Now;
            LastCheck = DateTime.MinValue;
            licensed = true;
            SiteCollectionUrl = null;
            counted = false;
        }

        /// <summary>
        /// Creates license info from keys
        /// </summary>
        /// <param name="keys">License keys</param>
        /// <param name="siteCollectionUrl">Site collection url</param>
        /// <param name="installationTime">Installation time</param>
        /// <param name="usedTrialKeys">Keys, used for trial licensing</param>
        public LicenseInfo(string[] keys, string siteCollectionUrl, DateTime installationTime, string[] usedTrialKeys)
            : this()
        {
            type = LicenseType.None;
            count = 0;
            // The other defaults from this() stay, so counting still runs lazily on first read.
            this.keys = keys;
            UsedTrialKeys = usedTrialKeys;
            InstallationTime = installationTime;
            SiteCollectionUrl = siteCollectionUrl;
        }

        void CountLicenses()
        {
            // Set before any return so the early exits also count as done.
            counted = true;
            if (!keys.Any())
            {
                type = LicenseType.None;
                count = 0;
                return;
            }
            // GetAllBins leaves out bins whose signature check fails, so their keys count as
            // unknown.
            var bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());
            // Each distinct key takes the KeysType of the first bin holding its hash; keys matched
            // by no bin are dropped here and from keys below.
            var keysWithTypes = keys.Distinct()
                .Select(key => new { key, correctBin = bins.FirstOrDefault(bin => bin.ContainsKey(key)) })
                .Where(b => b.correctBin != null)
                .Select(b => new { b.key, keyType = b.correctBin.KeysType });
            keys = keysWithTypes.Select(keyWithType => keyWithType.key).ToArray();
            var keyTypes = keysWithTypes.Select(keyWithType => keyWithType.keyType);
            // Only these three names are symbolic types; any other bin type is treated as a
            // numeric user multiplier.
            var distinctSymbolKeyTypes = keyTypes.Where(s => s == "Trial" || s == "Limited" || s == "Server").Distinct();
            // Mixed sets become Multiple with count 0, e.g. one Trial key with one Limited key, or
            // one Trial key with a key from bin "2".
            if (distinctSymbolKeyTypes.Count() > 1 || (distinctSymbolKeyTypes.Count() == 1 && keyTypes.Any(type => type != distinctSymbolKeyTypes.First())))
            {
                type = LicenseType.Multiple;
                count = 0;
                return;
            }
            else if (distinctSymbolKeyTypes.Any())
            {
                // The bin type text is parsed as a LicenseType member name; the count is the
                // number of distinct valid keys.
                type = (LicenseType)Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                count = keys.Count();
                // Only a trial key not seen before restarts the trial: InstallationTime becomes
                // now and the key joins UsedTrialKeys, so entering the same trial key again
                // changes nothing.
                if (type == LicenseType.Trial && keys.Except(UsedTrialKeys).Any())
                {
                    InstallationTime = DateTime.Now;
                    UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                    TrialCleared = true;
                }
            }
            else
            {
                type = LicenseType.People;
                // Numeric types are summed, e.g. keys from bins "1" and "3" give a People count of
                // 4.
                count = keyTypes.Aggregate(0, (sum, keyType) => sum + int.Parse(keyType));
            }
        }

        /// <summary>
        /// Writes license information in string
        /// </summary>
        public override string ToString()
        {
            // Reads Type and Count, so formatting also triggers classification.
            return string.Format("{0} {1}", Type, Count);
        }
    }
}
