extern alias hbc;
extern alias bbc;
using System;
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;
using Hbc = hbc::HarePoint.BusinessCards;
using Bbc = bbc::BelreTia.BusinessCards;

namespace Tests.BusinessCards
{
    /// <summary>The rules the business cards' jobs rest on, through the classes as the pages and handlers call them.</summary>
    public class RulesTests
    {
        [Fact]
        public void SettingsOfAWebInheritEachSettingFromTheSiteCollectionUntilGivenTheirOwn()
        {
            // Each test writes to the farm, so each one starts from fresh data.
            TestHost.UseFreshData();
            using (var site = new SPSite("http://test"))
            {
                Hbc.AppSettings defaults = Hbc.AppSettings.GetDefaultSiteSettings(site);
                defaults.UseCommunicatorStatus = false;
                defaults.Update(site);
                Hbc.AppSettings web = Hbc.AppSettings.Restore(site.RootWeb);
                // The web has no value of its own yet, so it takes the site collection's false.
                Assert.False(web.ActualUseCommunicatorStatus);
                // Each group of settings has its own inherit flag, and it must be cleared before
                // the web's value is used.
                web.InheritSortOptions = false;
                web.SortOptions = new Hbc.SortOptions("AD City");
                web.InheritOnlineStatusOptions = false;
                web.UseCommunicatorStatus = true;
                web.Update(site.RootWeb);

                web = Hbc.AppSettings.Restore(site.RootWeb);
                Assert.Equal("AD City", web.ActualSortOptions.Key);
                // The web's own sort leaves the parent's default, AD Display Name, untouched.
                Assert.Equal("AD Display Name", web.Parent.ActualSortOptions.Key);
                Assert.True(web.ActualUseCommunicatorStatus);
                // An inherited template stays null on the web, while ActualCardTemplate falls back
                // to the Default one.
                Assert.Null(web.CardTemplate);
                Assert.Equal("Default", web.ActualCardTemplate.Name);
                // License data is never written into the web's stored settings.
                Assert.DoesNotContain("LicenseInfo", site.RootWeb.Properties["573947c0-5bb8-4282-a8f3-e17dfac0c4bf"]);
            }
        }

        static PickerEntity Entity(string key, string description, string entityType, string principalType)
        {
            var entity = new PickerEntity { Key = key, Description = description, EntityType = entityType };
            // A null principal type leaves the entry out of EntityData completely.
            if (principalType != null) entity.EntityData["PrincipalType"] = principalType;
            return entity;
        }

        [Fact]
        public void PickerEntitiesBecomeUserUnitsByPrincipalTypeAndAnEntityOfUnknownTypeIsRefused()
        {
            var units = Bbc.UserUnitData.GetUserUnitsFromPickerEntities(new ArrayList { Entity(@"TEST\Ann", @"TEST\Ann", "User", "User"), Entity(@"TEST\Sales", @"TEST\Sales", "SecGroup", "SecurityGroup"), Entity("Owners", "Owners", "SPGroup", "SharePointGroup") });
            // Part 004 lower-cases user logins but keeps group and SharePoint group names as
            // given.
            Assert.Equal(new[] { @"test\ann", @"TEST\Sales", "Owners" }, units.ConvertAll(u => u.Name));
            Assert.Equal(Bbc.UserUnitType.SecurityGroup, units[1].UnitType);
            // Part 004 refuses an entity that has no principal type.
            Assert.Throws<Bbc.Layouts.SaveSettingsException>(() => Bbc.UserUnitData.GetUserUnitsFromPickerEntities(new ArrayList { Entity("x", "x", "User", null) }));

            // Part 003 goes by EntityType instead. A user's name comes from the key ("ben"), not
            // from the description ("Ben").
            var units003 = Hbc.UserUnitData.GetUserUnitsFromPickerEntities(new ArrayList { Entity(@"TEST\List", @"TEST\List", "DL", null), Entity("ben", "Ben", "User", null) });
            Assert.Equal(Hbc.UserUnitType.DistributionList, units003[0].UnitType);
            Assert.Equal("ben", units003[1].Name);
            Assert.Throws<Hbc.Layouts.SaveSettingsException>(() => Hbc.UserUnitData.GetUserUnitsFromPickerEntities(new ArrayList { Entity("x", "x", "Role", null) }));
        }

        [Fact]
        public void HelpTopicsAreAddedToTheirCategoryInALibraryWithoutCheckOutAndRemovedByFileName()
        {
            string farm = Path.Combine(TestHost.UseFreshData(), "farm.xml");
            // Only the first "<Web />" is replaced, by a help library with its three content
            // types.
            File.WriteAllText(farm, new Regex("<Web />").Replace(File.ReadAllText(farm), "<Web><List Id=\"" + Guid.NewGuid() + "\" Title=\"Site Collection Help\" Template=\"DocumentLibrary\">"
                + "<Field Name=\"ContentTypeId\" /><Field Name=\"FileLeafRef\" /><Field Name=\"Title\" /><Field Name=\"HelpLocaleId\" /><Field Name=\"HelpCollectionProduct\" />"
                + "<ContentType Id=\"0x01200096501358E9504B1A98FE7E8AC436060F01\" /><ContentType Id=\"0x0120008DA1DFDB55E84AA7BE833756C834A9AD01\" /><ContentType Id=\"0x0101002BC33ABE0D8E4C16869C93111418065201\" /></List></Web>", 1));
            using (var site = new SPSite("http://test"))
            {
                var help003 = new hbc::HarePoint.Utilities.HelpMaintainer(site.RootWeb);
                var help004 = new bbc::BelreTia.Utilities.HelpMaintainer(site.RootWeb);
                help003.EnsureHelpCategory(help003.EnsureHelpCollection("Cards", 1033).Name, "Templates");
                SPFileCollection topics = ((SPDocumentLibrary)site.RootWeb.Lists["Site Collection Help"]).RootFolder.SubFolders["Cards"].SubFolders["Templates"].Files;

                Assert.Equal("Editing", help003.AddHelpTopic("Cards", "Templates", "Editing", "Editing.htm", new byte[] { 1 }, false).Item["Title"]);
                Assert.Equal("Cards", help004.AddHelpTopic("Cards", "Templates", "Cards", "Cards.htm", new byte[] { 1 }, false).Item["Title"]);
                // Adding the same file again with the last argument set to true still leaves it
                // with no check-out.
                Assert.Equal(SPFile.SPCheckOutType.None, help003.AddHelpTopic("Cards", "Templates", "Editing", "Editing.htm", new byte[] { 2 }, true).CheckOutType);
                help003.RemoveHelpTopicIfExist("Cards", "Templates", "Editing.htm");
                // Removal goes by file name and takes only 003's Editing.htm, so 004's topic
                // stays.
                Assert.Equal(new[] { "Cards.htm" }, topics.Select(f => f.Name));
            }
        }

        [Fact]
        public void DirectoryPropertiesAreAddedOnlyWhenNeededWhateverTheirCase()
        {
            TestHost.UseFreshData();
            using (var searcher = new DirectorySearcher(new DirectoryEntry("LDAP://TEST")) { Filter = "(sAMAccountName=ann)" })
            {
                var user = new Hbc.User(@"TEST\Ann");
                // Properties are asked for in mixed case but stored under lower-case keys. Only
                // the two asked properties are added, which gives a count of 2.
                user.AddADProperties(searcher.FindOne().Properties, new hbc::BelreTia.Algorithms.Set<string>(new[] { "displayName", "thumbnailPhoto" }));
                Assert.Equal("Ann Archer", user.Properties["displayname"]);
                Assert.Equal("1", user.Properties["thumbnailphoto"]);
                Assert.Equal(2, user.Properties.Count);
            }
        }
    }
}
