using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Tests.Host;
using Xunit;

namespace Tests.BusinessCards
{
    /// <summary>Part 004's jobs in the host example, on the site collection /sites/sales (bob administers it).</summary>
    [Collection("Host")]
    public class HostTests
    {
        const string Bob = @"CONTOSO\bob", Site = "/sites/sales", Layouts = Site + "/_layouts/HarePointBusinessCards/";
        const string Settings = Layouts + "SiteCollectionSettings.aspx", Features = Site + "/_layouts/15/ManageFeatures.aspx";
        const string SiteCollectionFeature = "66b760a4-7770-480f-9bc6-66fcd7736675", OnlineStatusFeature = "c1ee9639-6a42-46b7-b857-c077157638ac";
        readonly HostFixture host;

        /// <summary>
        /// Uses the shared host of the Host collection. The constructor activates the site
        /// collection feature before each test.
        /// </summary>
        public HostTests(HostFixture host)
        {
            this.host = host;
            Activate(SiteCollectionFeature);
        }

        void Activate(string feature) { host.Activate(Site, Bob, feature); }

        XElement RootWeb { get { return host.RootWeb(Site); } }

        XElement List(string title) { return host.List(Site, title); }

        string StoredSettings { get { return (string)RootWeb.Elements("Property").Single(p => (string)p.Attribute("Key") == SiteCollectionFeature).Attribute("Value"); } }

        /// <summary>Changes the farm file the host uses.</summary>
        void EditFarm(Func<string, string> change) { File.WriteAllText(host.FarmFile, change(File.ReadAllText(host.FarmFile))); }

        [Fact]
        public void SiteCollectionFeatureStoresTheDefaultsAndThePropertyListAndDeactivationRemovesThemWhenAsked()
        {
            Assert.Equal(40, List("HarePoint Business Cards Property List").Elements("Item").Count());
            Assert.Contains("Version=\"1.1.1171.838\"", StoredSettings);
            Activate(OnlineStatusFeature);

            // Unlike part 003's test, only the removedata property is added; no web feature is
            // placed on the web.
            EditFarm(farm => farm.Replace("<Web Title=\"Sales\">", "<Web Title=\"Sales\"><Property Key=\"harepoint_installer_removedata_HBC\" Value=\"remove\" />"));
            host.Get(Features, Bob, "deactivate=" + SiteCollectionFeature);
            Assert.Null(List("HarePoint Business Cards Property List"));
            Assert.Empty(List("WebPartCatalog").Elements("Item"));
            // The online status feature activated above has to go along with the site collection
            // feature.
            Assert.DoesNotContain(OnlineStatusFeature, RootWeb.Parent.Elements("Feature").Select(f => (string)f.Attribute("Id")));
        }

        [Fact]
        public void WithTheOnlineStatusFeatureEachPageViewRecordsTheUsersTime()
        {
            Activate(OnlineStatusFeature);
            host.Get(Site + "/", @"CONTOSO\ivy");
            XElement list = List("User Information List");
            // The status column is added to the user list as a hidden field.
            Assert.Equal("true", (string)list.Elements("Field").Single(f => (string)f.Attribute("Name") == "HarePointOnlineStatus").Attribute("Hidden"));
            XElement ivy = list.Elements("Item").Single(i => i.Elements("Value").Any(v => v.Value == @"CONTOSO\ivy"));
            Assert.True(DateTime.Now - DateTime.Parse(ivy.Elements("Value").Single(v => (string)v.Attribute("Name") == "HarePointOnlineStatus").Value) < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void SettingsPageRefusesAWrongReaderAccountStoresWhatOkSavesAndLeavesWhatCancelDrops()
        {
            Assert.Contains("color:Red;\">The account could not be checked", host.Post(Settings, Bob, @"txtADUsername=CONTOSO\ivy", "txtADPassword=wrong", "cmdOK=OK").Body);
            // An invalid card width keeps the page open with the entered value.
            Assert.Contains("value=\"x\" size=\"3\" name=\"txtCardWidth\"", host.Post(Settings, Bob, "txtBorderWidth=", "txtCardWidth=x", "cmdOK=OK").Body);
            Assert.DoesNotContain(@"Login=""CONTOSO\ivy""", StoredSettings);
            Assert.Equal(302, host.Post(Settings, Bob, @"txtADUsername=CONTOSO\ivy", "txtADPassword=Ivy#Pass1", @"peIncluded=CONTOSO\Sales", "sort=radioSortDesc", "cmdOK=OK").Status);
            Assert.Equal(302, host.Post(Settings, Bob, @"peIncluded=CONTOSO\bob", "cmdCancel=Cancel").Status);
            Assert.Contains(@"<ADReader Login=""CONTOSO\ivy"">", StoredSettings);
            Assert.Contains(@"<UserUnitData Name=""CONTOSO\Sales"" UnitType=""SecurityGroup"" />", StoredSettings);
            Assert.Contains("Direction=\"Descending\"", StoredSettings);
        }

        [Fact]
        public void SettingsPageListsTheKeysItDoesNotAcceptAndStaysOpen()
        {
            // An unaccepted key keeps the page open with status 200 and names the key. The trial
            // notice shows the days left.
            HostFixture.Response page = host.Post(Settings, Bob, "txtLicenseKeys=ABC-123", "cmdOK=OK");
            Assert.Equal(200, page.Status);
            Assert.Contains("ABC-123 key is invalid and was not accepted.", page.Body);
            Assert.Contains("Trial mode: 30 days left.", page.Body);
        }

        [Fact]
        public void GetUserInfoGivesEnabledDirectoryUsersGroupMembersAndSharePointUsersWithTheAskedProperties()
        {
            string handler = Layouts + "GetUserInfo.ashx?type=";
            Assert.Equal(@"[{""Login"":""contoso\\bob"",""Properties"":{""displayname"":""Bob Brown"",""samaccountname"":""bob""}}]",
                host.Get(handler + "7&domain=CONTOSO&names=bob,carol,b*&properties=[\"displayName\"]", Bob).Body);
            Assert.Equal(new[] { @"contoso\\bob", @"contoso\\ivy" }, Regex.Matches(host.Get(handler + "1&domain=CONTOSO&group=Sales", Bob).Body, @"contoso\\\\\w+").Cast<Match>().Select(m => m.Value));
            Assert.Contains(@"""EMail"":""ivy@contoso.local""", host.Get(handler + "6&names=ivy&properties=[\"EMail\"]", Bob).Body);
            // The handler path without the site collection must also answer.
            Assert.Contains(@"""Login"":""contoso\\bob""", host.Get("/_layouts/HarePointBusinessCards/GetUserInfo.ashx?type=0&group=Helpdesk", Bob).Body);
            Assert.Equal("\"Domain NOWHERE not found\"", host.Get(handler + "3&domain=NOWHERE&names=bob", Bob).Body);
        }

        [Fact]
        public void GetADPhotoGivesTheDirectoryUsersPhotoOnlyWhileTheReaderAccountLogsOn()
        {
            // The directory file is saved first, so the finally below can restore bob's password
            // for the other tests.
            string photo = Layouts + "GetADPhoto.ashx?property=thumbnailPhoto&domain=CONTOSO&name=bob", directory = Path.Combine(host.Run, "directory.xml"), saved = File.ReadAllText(directory);
            // Every test that needs a working reader account posts bob's own credentials first.
            host.Post(Settings, Bob, @"txtADUsername=CONTOSO\bob", "txtADPassword=Bob#Pass1", "cmdOK=OK");
            Assert.StartsWith("GIF89a", host.Get(photo, Bob).Body);
            File.WriteAllText(directory, saved.Replace("Bob#Pass1", "Changed#1"));
            // Once the reader account can no longer log on, the photo handler returns an empty
            // body.
            try { Assert.Equal("", host.Get(photo, Bob).Body); }
            finally { File.WriteAllText(directory, saved); }
        }

        [Fact]
        public void PropertyFieldControlOffersTheSchemasAttributesWithAReaderAccountAndStoresTheChoice()
        {
            host.Post(Settings, Bob, @"txtADUsername=CONTOSO\bob", "txtADPassword=Bob#Pass1", "cmdOK=OK");
            // The property list's id is taken from a List= link on the settings page.
            string form = "/_layouts/ListForm.aspx?" + Regex.Match(host.Get(Settings, Bob).Body, "List=[0-9a-f-]+").Value + "&ID=1";
            string page = host.Get(Site + form, Bob).Body;
            // Advanced attributes are listed in this order, employeeID first and then whenCreated.
            Assert.Contains("<optgroup label=\"Advanced attributes\"><option value=\"employeeID(String)\">employeeID(String)</option><option value=\"whenCreated(DateTime)\">", page);
            Assert.Contains("<option value=\"JobTitle(String)\">", page);
            host.Post(Site + form, Bob, "field_InternalName$ctl00$source=radioSP", "field_InternalName$ctl00$listSP=JobTitle(String)", "save=Save");
            Assert.Equal("SP:JobTitle(String)", List("HarePoint Business Cards Property List").Elements("Item").First().Elements("Value").Single(v => (string)v.Attribute("Name") == "InternalName").Value);
        }

        [Fact]
        public void WebPartWritesTheCardStyleAndStartScriptOfTheSiteCollectionSettingsOrTheExpiryNotice()
        {
            host.Post(Settings, Bob, "lstSortKeys=AD Title", "txtBorderWidth=3", "cmdOK=OK");
            string page = host.Get(Site + "/", Bob).Body;
            Assert.Contains("border-width: 3px;", page);
            Assert.Contains("var sortKey = \"AD Title\";", page);
            Assert.Contains("new UserSearcher('http://localhost:8080/sites/sales'", page);
            // The stub's display mode counts a request with DisplayMode=Design as design mode.
            Assert.Contains("In design mode profiles are not visible.", host.Get(Site + "/?DisplayMode=Design", Bob).Body);

            string farm = File.ReadAllText(host.FarmFile);
            XDocument expired = XDocument.Parse(farm);
            XAttribute settings = expired.Descendants("Property").Single(p => p.Parent.Parent.Attribute("Url").Value.EndsWith(Site) && (string)p.Attribute("Key") == SiteCollectionFeature).Attribute("Value");
            // Moving the installation time back to 2020 ends the trial. The finally restores the
            // farm file as it was.
            settings.Value = Regex.Replace(settings.Value, "InstallationTime=\"[^\"]*\"", "InstallationTime=\"2020-01-01T00:00:00\"");
            expired.Save(host.FarmFile);
            try { Assert.Contains("Trial version of HarePoint Business Cards is expired.", host.Get(Site + "/", Bob).Body); }
            finally { File.WriteAllText(host.FarmFile, farm); }
        }

        [Fact]
        public void TemplateHelpPagesOpen()
        {
            Assert.Contains("<h1>Editing of Templates</h1>", host.Get(Layouts + "TemplateHelp.htm", Bob).Body);
            Assert.Contains("<h1>Card Templates</h1>", host.Get(Layouts + "CardTemplateHelp.aspx", Bob).Body);
        }
    }
}
