extern alias hbc;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Tests.Host;
using Xunit;
using Hbc = hbc::HarePoint.BusinessCards;

namespace Tests.BusinessCards
{
    /// <summary>
    /// Runs the host with part 003. Every test in the Host003 collection shares this one fixture,
    /// so farm changes made by one test stay for the next.
    /// </summary>
    public class HostFixture003 : HostFixture { public HostFixture003() : base("003") { } }

    [CollectionDefinition("Host003")]
    public class Host003Collection : ICollectionFixture<HostFixture003> { }

    /// <summary>Part 003's jobs in the host example (002 with 003), on the site collection /sites/sales (bob administers it).</summary>
    [Collection("Host003")]
    public class HarePointTests
    {
        const string Bob = @"CONTOSO\bob", Site = "/sites/sales", Layouts = Site + "/_layouts/HarePointBusinessCards/";
        const string Settings = Layouts + "SiteSettings.aspx", Features = Site + "/_layouts/15/ManageFeatures.aspx";
        const string SiteCollectionFeature = "40de8e31-fcad-4f11-9694-dcab094f8b32", WebFeature = "573947c0-5bb8-4282-a8f3-e17dfac0c4bf", OnlineStatusFeature = "d883fdbf-1033-4b19-9b53-0a257369f8d7";
        readonly HostFixture003 host;

        public HarePointTests(HostFixture003 host)
        {
            this.host = host;
            // xUnit builds a new instance for each test, so every test starts with the site
            // collection feature activated.
            Activate(SiteCollectionFeature);
        }

        void Activate(string feature) { host.Activate(Site, Bob, feature); }

        XElement RootWeb { get { return host.RootWeb(Site); } }

        XElement List(string title) { return host.List(Site, title); }

        /// <summary>
        /// Single throws when the key is missing or stored twice, so a test fails at the lookup
        /// rather than on a wrong value.
        /// </summary>
        string Stored(string key) { return (string)RootWeb.Elements("Property").Single(p => (string)p.Attribute("Key") == key).Attribute("Value"); }

        [Fact]
        public void SiteCollectionFeatureStoresTheDefaultsAndThePropertyListAndDeactivationRemovesTheChildFeaturesAndTheListWhenAsked()
        {
            Assert.Equal(40, List("HarePoint Business Cards Property List").Elements("Item").Count());
            Assert.Contains("Version=\"1.1.1171.838\"", Stored(SiteCollectionFeature));
            Activate(OnlineStatusFeature);
            // Writes the farm file directly. It puts the web feature on the Sales web and adds the
            // removedata property, the request that makes deactivation also delete the data.
            File.WriteAllText(host.FarmFile, File.ReadAllText(host.FarmFile).Replace("<Web Title=\"Sales\">",
                "<Web Title=\"Sales\"><Feature Id=\"" + WebFeature + "\" /><Property Key=\"harepoint_installer_removedata_HBC\" Value=\"remove\" />"));

            host.Get(Features, Bob, "deactivate=" + SiteCollectionFeature);
            Assert.Null(List("HarePoint Business Cards Property List"));
            Assert.Empty(List("WebPartCatalog").Elements("Item"));
            // Only the feature with this id may remain on the site collection and its webs once
            // the others are gone.
            Assert.Empty(RootWeb.Parent.Descendants("Feature").Where(f => (string)f.Attribute("Id") != "90c1bc23-15c0-4a65-9d1c-17c4a758fab4"));
        }

        [Fact]
        public void SiteSettingsPageStoresTheWebsOwnValuesOnOkLeavesThemOnCancelAndShowsTheParents()
        {
            // A 302 means the OK post was saved and the page redirected. The emptied inherit boxes
            // make the web keep its own included list and sort.
            Assert.Equal(302, host.Post(Settings, Bob, "chkInheritIncluded=", @"peIncluded=CONTOSO\Sales", "chkInheritSort=", "lstSortKeys=AD Title", "sort=radioSortDesc", "cmdOK=OK").Status);
            Assert.Equal(302, host.Post(Settings, Bob, @"peIncluded=CONTOSO\bob", "cmdCancel=Cancel").Status);
            // An invalid card width saves nothing: the page is shown again with the entered value.
            Assert.Contains("value=\"x\" size=\"3\" name=\"txtCardWidth\"", host.Post(Settings, Bob, "chkInheritTemplate=", "txtBorderWidth=", "txtCardWidth=x", "cmdOK=OK").Body);
            string web = Stored(WebFeature);
            Assert.Contains(@"<IncludedList><UserUnitData Name=""CONTOSO\Sales"" UnitType=""SecurityGroup"" /></IncludedList><SortOptions Key=""AD Title"" Direction=""Descending"" />", web);
            // The excluded list was never posted, so it stays inherited.
            Assert.Contains("InheritExcludedList=\"true\"", web);
            string page = host.Get(Settings, Bob).Body;
            Assert.Contains("<option selected=\"selected\" value=\"AD Title\">", Regex.Match(page, "name=\"lstSortKeys\".*?</select>", RegexOptions.Singleline).Value);
            // The inherited list shows the site collection's default sort key, not the web's own.
            Assert.Contains("<option selected=\"selected\" value=\"AD Display Name\">", Regex.Match(page, "name=\"lstSortKeysInherited\".*?</select>", RegexOptions.Singleline).Value);
        }

        [Fact]
        public void GetUserInfoGivesEnabledDirectoryUsersGroupMembersAndSharePointUsersByTheNamesAsWritten()
        {
            string handler = Layouts + "GetUserInfo.ashx?type=";
            // Only bob comes back, once, although carol and b* are also asked for. Property names
            // come back in lower case, with samaccountname added.
            Assert.Equal(@"[{""Login"":""contoso\\bob"",""Properties"":{""displayname"":""Bob Brown"",""samaccountname"":""bob""}}]",
                host.Get(handler + "7&domain=CONTOSO&names=bob,carol,b*&properties=[\"displayName\"]", Bob).Body);
            Assert.Equal("[]", host.Get(handler + "3&domain=CONTOSO&names=*", Bob).Body);
            Assert.Equal(new[] { @"contoso\\bob", @"contoso\\ivy" }, Regex.Matches(host.Get(handler + "1&domain=CONTOSO&group=Sales", Bob).Body, @"contoso\\\\\w+").Cast<Match>().Select(m => m.Value));
            // Unknown names such as nobody are dropped, and the result lists bob before ivy
            // whatever order the names were asked in.
            Assert.Equal(new[] { @"contoso\\bob", @"contoso\\ivy" }, Regex.Matches(host.Get(handler + "2&names=ivy,bob,nobody", Bob).Body, @"""Login"":""([^""]*)""").Cast<Match>().Select(m => m.Groups[1].Value));
            // The handler is also reached through the root path, outside the site collection.
            Assert.Contains(@"""EMail"":""bob@contoso.local""", host.Get("/_layouts/HarePointBusinessCards/GetUserInfo.ashx?type=4&group=Helpdesk&properties=[\"EMail\"]", Bob).Body);
            // An unknown domain gives a JSON string as the body.
            Assert.Equal("\"Domain NOWHERE not found\"", host.Get(handler + "3&domain=NOWHERE&names=bob", Bob).Body);
        }

        [Fact]
        public void GetADPhotoGivesTheDirectoryUsersPhoto()
        {
            Assert.StartsWith("GIF89a", host.Get(Layouts + "GetADPhoto.ashx?property=thumbnailPhoto&domain=CONTOSO&name=bob", Bob).Body);
        }

        [Fact]
        public void PropertyFieldControlOffersTheSchemasAttributesWithAReaderAccountAndStoresTheChoice()
        {
            // These point SPSite in the test process at the host's own farm file and at part 003's
            // features, so what is saved here is what the host reads.
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", host.FarmFile);
            Environment.SetEnvironmentVariable("SHAREPOINT_FEATURES", Path.Combine(TestHost.RepositoryRoot, "003_HarePoint"));
            using (var site = new SPSite("http://localhost:8080" + Site))
            {
                Hbc.AppSettings settings = Hbc.AppSettings.Restore(site);
                // Stores the reader account through the settings class, not through a page post.
                settings.ADReader = new hbc::HarePoint.PasswordChanger.Credentials(Bob, "Bob#Pass1");
                settings.Update(site);
            }
            string form = Site + "/_layouts/ListForm.aspx?List=" + (string)List("HarePoint Business Cards Property List").Attribute("Id") + "&ID=1";
            string page = host.Get(form, Bob).Body;
            Assert.Contains("<optgroup label=\"Advanced attributes\"><option value=\"employeeID(String)\">employeeID(String)</option>", page);
            Assert.Contains("<option value=\"JobTitle(String)\">", page);
            // Choosing a SharePoint property is stored with the SP: prefix ahead of the name and
            // type.
            host.Post(form, Bob, "field_InternalName$ctl00$source=radioSP", "field_InternalName$ctl00$listSP=JobTitle(String)", "save=Save");
            Assert.Equal("SP:JobTitle(String)", List("HarePoint Business Cards Property List").Elements("Item").First().Elements("Value").Single(v => (string)v.Attribute("Name") == "InternalName").Value);
        }

        [Fact]
        public void WithTheOnlineStatusFeatureEachPageViewRecordsTheUsersTime()
        {
            Activate(OnlineStatusFeature);
            host.Get(Site + "/", @"CONTOSO\ivy");
            XElement ivy = List("User Information List").Elements("Item").Single(i => i.Elements("Value").Any(v => v.Value == @"CONTOSO\ivy"));
            // The recorded time is parsed as local time and must fall within a minute of the view.
            Assert.True(DateTime.Now - DateTime.Parse(ivy.Elements("Value").Single(v => (string)v.Attribute("Name") == "HarePointOnlineStatus").Value) < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void TemplateHelpPagesOpen()
        {
            Assert.Contains("<h1>Editing of Templates</h1>", host.Get(Layouts + "TemplateHelp.htm", Bob).Body);
            Assert.Contains("<h1>Card Templates</h1>", host.Get(Layouts + "CardTemplateHelp.aspx", Bob).Body);
        }
    }
}
