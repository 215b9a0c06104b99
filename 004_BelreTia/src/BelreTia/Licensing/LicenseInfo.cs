/*
 * Holds a license state that is stored as XML and works out its type and count lazily. The first
 * read of Type, Count or Keys runs CountLicenses. It checks each key against the embedded key bins
 * and keeps only the keys found there. Licensed then uses that result, the farm's deployed server
 * count and a 30-day trial window counted from InstallationTime.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace BelreTia.Licensing
{
    /// <summary>
    /// Представляет состояние лицензии
    /// </summary>
    [Serializable()]
    public sealed class LicenseInfo
    {
        private const int trialPeriodLength = 30;

        private LicenseType type;
        private int count;
        private string[] keys;
        /// <summary>
        /// CountLicenses runs only while this is false, and it sets the flag before doing any work.
        /// </summary>
        private bool counted;

        [XmlIgnore()]
        public LicenseType Type
        {
            get
            {
                if (!counted) CountLicenses();
                return type;
            }
        }

        [XmlIgnore()]
        public int Count
        {
            get
            {
                if (!counted) CountLicenses();
                return count;
            }
        }

        /// <summary>
        /// Reading Keys triggers classification, which replaces the array with only the keys found
        /// in a bin, so serialization writes out the filtered keys.
        /// </summary>
        [XmlArray()]
        public string[] Keys
        {
            get
            {
                if (!counted) CountLicenses();
                return keys;
            }
            set { keys = value; }
        }

        [XmlArray()]
        public string[] UsedTrialKeys
        {
            get;
            set;
        }

        [XmlAttribute()]
        public DateTime InstallationTime
        {
            get;
            set;
        }


        [XmlIgnore]
        public bool Licensed
        {
            get
            {
                var type = Type;
                if (type == LicenseType.Limited || type == LicenseType.Server)
                {
                    // Server-bound licenses hold only while deployed servers do not exceed the key
                    // count; for example, 3 servers with 2 keys falls through to the trial check.
                    if (DeployedServersCount <= Count)
                        return true;
                }

                return !TrialIsExpired;

            }
        }

        [XmlIgnore()]
        public bool TrialCleared
        {
            get;
            private set;
        }

        [XmlIgnore()]
        public int TrialDaysLeft
        {
            get
            {
                // TimeSpan.Days counts whole days only, so 10 days and 23 hours since installation
                // leaves 20 days; after 31 days the result is clamped from -1 to 0.
                return Math.Max(0, trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days);
            }
        }

        [XmlIgnore()]
        public bool TrialIsExpired
        {
            get
            {
                return TrialDaysLeft <= 0;
            }
        }

        [XmlIgnore()]
        public int DeployedServersCount
        {
            get
            {
                return SPFarm.Local.Solutions["HarePoint.BusinessCards.wsp"].DeployedServers.Count;
            }
        }
        public LicenseInfo()
            : base()
        {
            this.type = LicenseType.None;
            this.count = 0;
            this.keys = new string[0];
            this.UsedTrialKeys = new string[0];
            this.TrialCleared = false;
            this.InstallationTime = DateTime.Now;
            this.counted = false;
        }

        public LicenseInfo(string[] keys, string siteCollectionUrl, DateTime installationTime, string[] usedTrialKeys)
            : this()
        {
            this.type = LicenseType.None;
            this.count = 0;
            this.keys = keys;
            this.UsedTrialKeys = usedTrialKeys;
            this.InstallationTime = installationTime;
        }

        /// <summary>
        /// Подсчитывает количество лицензий данной лицензионной информации, включая дополнительную проверку.
        /// </summary>
        private void CountLicenses()
        {
            counted = true;
            if (!keys.Any())
            {
                this.type = LicenseType.None;
                this.count = 0;
                return;
            }
            var Bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());
            // Each distinct key is matched by MD5 hash to the first bin that contains it, and
            // takes that bin's KeysType; keys found in no bin are dropped.
            var keysTypesPairs = keys.Distinct().Select(key => new { key, correctBin = Bins.FirstOrDefault(bin => bin.ContainsKey(key)) }).Where(a => a.correctBin != null).Select(a => new { a.key, keyType = a.correctBin.KeysType });
            keys = keysTypesPairs.Select(keyWithType => keyWithType.key).ToArray();
            var symbolKeyTypes = keysTypesPairs.Select(keyWithType => keyWithType.keyType);
            // Trial, Limited and Server are named types; any other key type is treated as a
            // numeric user count.
            var distinctSymbolKeyTypes = symbolKeyTypes.Where(s => s == "Trial" || s == "Limited" || s == "Server").Distinct();

            // Mixing is rejected as Multiple with count 0: two named types, or one named type
            // beside any other, such as Trial with "10".
            if (distinctSymbolKeyTypes.Count() > 1 || (distinctSymbolKeyTypes.Count() == 1 && symbolKeyTypes.Any(type => type != distinctSymbolKeyTypes.First())))
            {
                this.type = LicenseType.Multiple;
                this.count = 0;
                return;
            }
            if (distinctSymbolKeyTypes.Any())
            {
                this.type = (LicenseType)Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                // The count is the number of distinct keys that were found in a bin.
                this.count = keys.Count();
                // A trial key not seen before restarts the trial from now, and it is recorded in
                // UsedTrialKeys so that it cannot restart the trial again.
                if (this.type == LicenseType.Trial && keys.Except(UsedTrialKeys).Any())
                {
                    InstallationTime = DateTime.Now;
                    UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                    this.TrialCleared = true;
                }
            }
            else
            {
                this.type = LicenseType.People;
                // Numeric key types are summed, so types "10" and "25" give People with count 35;
                // a type that is not an integer makes int.Parse throw.
                this.count = symbolKeyTypes.Aggregate(0, (sum, keyType) => sum + int.Parse(keyType));
            }
        }
        public override string ToString()
        {
            return string.Format("{0} {1}", Type, Count);
        }
    }
}
