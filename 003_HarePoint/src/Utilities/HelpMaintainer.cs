/*
 * Manages a help document library on the root web of a site collection. It creates or reuses help
 * collections (top-level folders), categories (folders inside them) and topics (files inside
 * categories), each marked with a content type found by a fixed parent ID. Categories and topics
 * require their parent folders to exist already, so EnsureHelpCollection must run before
 * EnsureHelpCategory, and that before AddHelpTopic. Static helpers check for and activate the
 * site-collection feature that provides custom help.
 */
using Microsoft.SharePoint;
using System;
using System.Linq;
using HarePoint.Extensions;

namespace HarePoint.Utilities
{
    internal class HelpMaintainer
    {
        /// <summary>
        /// The ID of the site-collection feature that custom help depends on.
        /// </summary>
        private static readonly Guid CustomHelpFeatureGuid = new Guid("57ff23fc-ec05-4dd8-b7ed-d93faa7c795d");
        private const string CustomHelpListTitle = "Site Collection Help";
        private readonly SPDocumentLibrary _helpLibrary;

        /// <summary>
        /// Only the root web is accepted, and any other web throws. The library is looked up by its
        /// title.
        /// </summary>
        public HelpMaintainer(SPWeb spWeb)
        {
            if (spWeb.ID != spWeb.Site.RootWeb.ID)
                throw new ArgumentException("Help Maintainer can be initialized only with rootweb because only this web contains custom help library.");

            _helpLibrary = spWeb.Lists.TryGetList(CustomHelpListTitle) as SPDocumentLibrary;
        }

        public SPFolder EnsureHelpCollection(string name, int locale)
        {
            // The method returns null when the library has no content type for this parent ID, so
            // nothing is created.
            var cntType = _helpLibrary.ContentTypes.TryGetContentTypeByParentId(new SPContentTypeId("0x01200096501358E9504B1A98FE7E8AC436060F"));
            if (cntType == null) { return null; }
            SPFolder newHelpCollection;

            // When the folder already exists it is returned unchanged, so repeated calls do not
            // add duplicates or overwrite its metadata.
            if (_helpLibrary.RootFolder.SubFolders.Contains(name))
            {
                newHelpCollection = _helpLibrary.RootFolder.SubFolders[name];
            }
            else
            {
                newHelpCollection = _helpLibrary.RootFolder.SubFolders.Add(name);
                // The parent is updated before the new folder's item is edited.
                _helpLibrary.RootFolder.Update();

                var item = newHelpCollection.Item;
                item.SetFieldByStaticName("ContentTypeId", cntType.Id);
                item.SetFieldByStaticName("FileLeafRef", name);
                item.SetFieldByStaticName("Title", name);
                // The locale ID and product name are set only on collections; categories get a
                // title only.
                item.SetFieldByStaticName("HelpLocaleId", locale);
                item.SetFieldByStaticName("HelpCollectionProduct", name);
                // SystemUpdate saves the fields without changing the Modified or Editor values or
                // adding a version.
                item.SystemUpdate();
            }

            return newHelpCollection;
        }

        public SPFolder EnsureHelpCategory(string collection, string name)
        {
            var cntType = _helpLibrary.ContentTypes.TryGetContentTypeByParentId(new SPContentTypeId("0x0120008DA1DFDB55E84AA7BE833756C834A9AD"));
            if (cntType == null) { return null; }
            // The method returns null when the collection folder is missing; it does not create
            // it.
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) { return null; }

            SPFolder rootFolder = _helpLibrary.RootFolder.SubFolders[collection];
            SPFolder newHelpCategory;

            if (rootFolder.SubFolders.Contains(name))
            {
                newHelpCategory = rootFolder.SubFolders[name];
            }
            else
            {
                newHelpCategory = rootFolder.SubFolders.Add(name);
                rootFolder.Update();

                var item = newHelpCategory.Item;
                item.SetFieldByStaticName("ContentTypeId", cntType.Id);
                item.SetFieldByStaticName("FileLeafRef", name);
                item.SetFieldByStaticName("Title", name);
                item.SystemUpdate();
            }

            return newHelpCategory;
        }

        /// <summary>
        /// Adds a file to an existing category and sets its title. It returns null if the content
        /// type, collection or category is missing. An existing file is returned untouched unless
        /// overwrite is true.
        /// </summary>
        public SPFile AddHelpTopic(string collection, string category, string name, string fileName, byte[] file, bool overwrite)
        {
            var cntType = _helpLibrary.ContentTypes.TryGetContentTypeByParentId(new SPContentTypeId("0x0101002BC33ABE0D8E4C16869C931114180652"));
            if (cntType == null) { return null; }
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) { return null; }

            SPFolder rootFolder = _helpLibrary.RootFolder.SubFolders[collection];
            if (!rootFolder.SubFolders.Contains(category)) { return null; }

            SPFolder categoryFolder = rootFolder.SubFolders[category];
            SPFile newFile = categoryFolder.Files.TryGetFile(fileName);

            // if file exists and overwrite is false
            if (newFile != null && !overwrite)
            {
                // file already exist, so return it
                return newFile;
            }

            // An existing file that is not checked out is checked out before it is replaced.
            if (newFile != null && newFile.CheckOutType == SPFile.SPCheckOutType.None)
                newFile.CheckOut(); // if file already exsits => Check out to prevent locking

            // When overwrite is false, this line is reached only if no file exists, so the add
            // never conflicts.
            newFile = categoryFolder.Files.Add(fileName, file, overwrite);
            categoryFolder.Update();

            var item = newFile.Item;
            item.SetFieldByStaticName("Title", name);
            item.SystemUpdate();

            // Only a checked-out file can be checked in; a new file in a library that does not force
            // check-out never was.
            if (newFile.CheckOutType != SPFile.SPCheckOutType.None)
                newFile.CheckIn("");

            return newFile;
        }

        /// <summary>
        /// Counts subfolders only, so a collection that holds only files still counts as empty and
        /// is deleted.
        /// </summary>
        public void RemoveHelpCollectionIfEmpty(string name)
        {
            if (_helpLibrary.RootFolder.SubFolders.Contains(name)
                && _helpLibrary.RootFolder.SubFolders[name].SubFolders.Count == 0)
            {
                _helpLibrary.RootFolder.SubFolders.Delete(name);
                _helpLibrary.RootFolder.Update();
            }
        }

        /// <summary>
        /// Deletes the category folder together with everything inside it.
        /// </summary>
        public void RemoveHelpCategoryIfExist(string collection, string name)
        {
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) { return; }
            SPFolder rootFolder = _helpLibrary.RootFolder.SubFolders[collection];

            if (rootFolder.SubFolders.Contains(name))
            {
                rootFolder.SubFolders.Delete(name);
                rootFolder.Update();
            }
        }

        /// <summary>
        /// Each missing level (collection, category or file) returns quietly.
        /// </summary>
        public void RemoveHelpTopicIfExist(string collection, string category, string fileName)
        {
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) { return; }
            SPFolder rootFolder = _helpLibrary.RootFolder.SubFolders[collection];

            if (!rootFolder.SubFolders.Contains(category)) { return; }
            SPFolder categoryFolder = rootFolder.SubFolders[category];

            if (categoryFolder.Files.TryGetFile(fileName) != null)
            {
                categoryFolder.Files.Delete(fileName);
                categoryFolder.Update();
            }
        }

        /// <summary>
        /// True when the custom help feature is activated on the site collection.
        /// </summary>
        public static bool IsCustomHelpEnabled(SPSite siteCollection)
        {
            return siteCollection.Features.Any(x => x.DefinitionId == CustomHelpFeatureGuid);
        }

        /// <summary>
        /// Activates the custom help feature on the site collection.
        /// </summary>
        public static void EnableCustomHelp(SPSite siteCollection)
        {
            siteCollection.Features.Add(CustomHelpFeatureGuid);
        }
    }
}
