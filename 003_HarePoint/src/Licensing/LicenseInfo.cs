/*
 * Keeps the license keys, used trial keys and installation time that are stored through XML
 * serialization, and derives the license type and count from them on first read. Reading Type,
 * Count or Keys triggers one CountLicenses pass, which matches keys against the bins found in the
 * executing assembly, drops unmatched keys and may restart the trial. Licensed then compares the
 * count with the number of servers the solution is deployed to, and otherwise falls back to the
 * trial period.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace HarePoint.Licensing
{
    [Serializable]
    public sealed class LicenseInfo
    {
        private const int trialPeriodLength = 30; // days of trial
        private LicenseType type;
        private int count;
        private string[] keys;
        /// <summary>
        /// Set once the keys have been counted. Assigning Keys does not clear it, so keys set after
        /// the first read are returned as given and are not recounted.
        /// </summary>
        private bool counted;

        [System.Xml.Serialization.XmlIgnore]
        public LicenseType Type
        {
            get
            {
                if (!counted)
                    CountLicenses();
                return type;
            }
        }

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

        [System.Xml.Serialization.XmlArray]
        public string[] Keys
        {
            get
            {
                if (!counted)
                    CountLicenses();
                return keys;
            }
            set { keys = value; }
        }
        [System.Xml.Serialization.XmlArray]
        public string[] UsedTrialKeys { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public DateTime InstallationTime { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public bool Licensed
        {
            get
            {
                switch (Type)
                {
                    case LicenseType.Limited:
                    case LicenseType.Server:
                        // For example, a Server license with Count 2 on three deployed servers is
                        // not accepted here, and the result then depends only on the trial period.
                        if (DeployedServersCount <= Count)
                            return true;
                        break;
                }
                return !TrialIsExpired;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool TrialCleared { get; private set; }

        [System.Xml.Serialization.XmlIgnore]
        public int TrialDaysLeft
        {
            get
            {
                // Counts whole elapsed days and floors the result at zero: an installation 12 days
                // and some hours ago gives 30 - 12 = 18.
                return Math.Max(0, trialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days);
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        public bool TrialIsExpired
        {
            get { return TrialDaysLeft <= 0; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int DeployedServersCount
        {
            get { return Microsoft.SharePoint.Administration.SPFarm.Local.Solutions["HarePoint.BusinessCards.wsp"].DeployedServers.Count; }
        }

        public LicenseInfo()
        {
            type = LicenseType.None;
            count = 0;
            keys = new string[0];
            UsedTrialKeys = new string[0];
            TrialCleared = false;
            InstallationTime = DateTime.Now;
            counted = false;
        }

        public LicenseInfo(string[] keys, string siteCollectionUrl, DateTime installationTime,
            string[] usedTrialKeys)
            : this()
        {
            type = LicenseType.None;
            count = 0;
            this.keys = keys;
            UsedTrialKeys = usedTrialKeys;
            InstallationTime = installationTime;
        }

        private void CountLicenses()
        {
            counted = true;
            if (!keys.Any())
            {
                type = LicenseType.None;
                count = 0;
                return;
            }
            List<Bin> bins = Bin.GetAllBins(System.Reflection.Assembly.GetExecutingAssembly());
            // Each distinct key is matched to the first bin that contains it. Keys found in no bin
            // are dropped from the stored Keys.
            var b = keys.Distinct().Select(key => new { key, correctBin = bins.FirstOrDefault(bin => bin.ContainsKey(key)) }).Where(a => a.correctBin != null).Select(a => new { a.key, keyType = a.correctBin.KeysType });
            keys = b.Select(keyWithType => keyWithType.key).ToArray();
            IEnumerable<string> e = b.Select(keyWithType => keyWithType.keyType);
            IEnumerable<string> distinctSymbolKeyTypes = e.Where(s => s == "Trial" || s == "Limited" || s == "Server").Distinct();
            // Two or more symbolic types, or one symbolic type together with any other key type,
            // yield Multiple with a count of 0; one Server key plus a numeric key is one such
            // case.
            if (distinctSymbolKeyTypes.Count() > 1 || (distinctSymbolKeyTypes.Count() == 1 && e.Any(type => type != distinctSymbolKeyTypes.First())))
            {
                this.type = LicenseType.Multiple;
                count = 0;
                return;
            }
            if (distinctSymbolKeyTypes.Any())
            {
                type = (LicenseType)Enum.Parse(typeof(LicenseType), distinctSymbolKeyTypes.First());
                count = keys.Count();
                // A trial key not seen before restarts the trial clock and is recorded in
                // UsedTrialKeys, so entering the same key again later does not restart it again.
                if (type == LicenseType.Trial && (keys.Except(UsedTrialKeys).Any()))
                {
                    InstallationTime = DateTime.Now;
                    UsedTrialKeys = UsedTrialKeys.Union(keys).ToArray();
                    TrialCleared = true;
                }
            }
            else
            {
                type = LicenseType.People;
                // Non-symbolic key types are read as numbers and summed: key types "5" and "10"
                // give a People license with Count 15. Non-numeric text makes int.Parse throw.
                count = e.Aggregate(0, (sum, keyType) => sum + int.Parse(keyType));
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Type, Count);
        }
    }
}
