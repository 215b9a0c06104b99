using System;
using System.Linq;
using Microsoft.SharePoint;
using HarePoint.Extensions;

namespace BelreTia.Utilities
{
    /// <summary>
    /// Contains helpers for managing connected_help.xml file (Sharepoint custom helps).
    /// </summary>
    internal class HelpMaintainer
    {
        #region Fields

        private const string CustomHelpListTitle = "Site Collection Help";
        private readonly SPDocumentLibrary _helpLibrary;
        private static readonly Guid CustomHelpFeatureGuid = new Guid("57ff23fc-ec05-4dd8-b7ed-d93faa7c795d");

        #endregion
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the HelpMaintainer class.
        /// </summary>
        /// <param name="spWeb">SPWeb for HEP owner</param>
        public HelpMaintainer(SPWeb spWeb)
        {
            // Help Maintainer is owned by rootweb for now, because custom help library is created only there
            if (spWeb.ID != spWeb.Site.RootWeb.ID)
            {
                // Custom help folders live only in the root web's help library, so any other web
                // is rejected before a lookup could silently find nothing.
                throw new ArgumentException("Help Maintainer can be initialized only with rootweb because only this web contains custom help library.");
            }

            // TryGetList yields null when the library is missing, and every later method
            // dereferences _helpLibrary without a check, so they all throw in that case.
            _helpLibrary = spWeb.Lists.TryGetList(CustomHelpListTitle) as SPDocumentLibrary;
        }
        #endregion

        #region Внешние методы

        /// <summary>
        /// Ensures that HelpCollection with specified title and product (both are "name") exist on the portal.
        /// </summary>
        /// <param name="name">Name of the help collection.</param>
        /// <param name="locale">Locale of the help collection.</param>
        /// <returns>Help collection SPFolder (null if error ocurred).</returns>
        public SPFolder EnsureHelpCollection(string name, int locale)
        {
            // Getting collection content type
            SPContentType ct = _helpLibrary.ContentTypes.TryGetContentTypeByParentId(new SPContentTypeId("0x01200096501358E9504B1A98FE7E8AC436060F"));

            // Notice case of no custom collection content type - do not throw exceptions - something can be wrong, but it is no reason to stop xml generation process.
            if (ct == null) return null;

            SPFolder collection;

            // We don't want to override user defined titles
            if (_helpLibrary.RootFolder.SubFolders.Contains(name))
            {
                // An existing collection is returned as is, so a title, locale or product edited
                // by users is kept.
                collection = _helpLibrary.RootFolder.SubFolders[name];
            }
            else
            {
                // Creating collection
                collection = _helpLibrary.RootFolder.SubFolders.Add(name);
                // The root folder is updated before the new folder's item is read, so the item
                // fields below are set on a persisted folder.
                _helpLibrary.RootFolder.Update();
                SPListItem collectionItem = collection.Item;
                // The content type must be set on the item, because a plain folder is not
                // recognized as a help collection.
                collectionItem.SetFieldByStaticName("ContentTypeId", ct.Id);
                collectionItem.SetFieldByStaticName("FileLeafRef", name);
                collectionItem.SetFieldByStaticName("Title", name);
                collectionItem.SetFieldByStaticName("HelpLocaleId", locale);
                collectionItem.SetFieldByStaticName("HelpCollectionProduct", name);
                // SystemUpdate saves the fields without changing the modified date or editor and
                // without adding a version.
                collectionItem.SystemUpdate();
            }

            return collection;
        }

        /// <summary>
        /// Ensures that Help category with specified collection and title (both are 'name') exist on the portal.
        /// </summary>
        /// <param name="collection">Name of the collection category will be assigned to.</param>
        /// <param name="name">Name of the help category.</param>
        /// <returns>Help category SPFolder (null if error ocurred).</returns>
        public SPFolder EnsureHelpCategory(string collection, string name)
        {
            // Getting category content type
            SPContentType ct = _helpLibrary.ContentTypes.TryGetContentTypeByParentId(new SPContentTypeId("0x0120008DA1DFDB55E84AA7BE833756C834A9AD"));

            // Notice case of no custom category content type - do not throw exceptions - something can be wrong, but it is no reason to stop xml generation process.
            if (ct == null) return null;

            // Notice case of target collection absence - return null
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) return null;

            // Matching collection
            SPFolder collectionFolder = _helpLibrary.RootFolder.SubFolders[collection];

            SPFolder category;
            // We don't want to override user defined titles
            if (collectionFolder.SubFolders.Contains(name))
            {
                // An existing category is reused untouched, which keeps user edits to its title.
                category = collectionFolder.SubFolders[name];
            }
            else
            {
                // Creating category
                category = collectionFolder.SubFolders.Add(name);
                // The collection folder is updated before the category item is filled in, the same
                // order as for a collection.
                collectionFolder.Update();
                SPListItem categoryItem = category.Item;
                categoryItem.SetFieldByStaticName("ContentTypeId", ct.Id);
                categoryItem.SetFieldByStaticName("FileLeafRef", name);
                categoryItem.SetFieldByStaticName("Title", name);
                categoryItem.SystemUpdate();
            }

            return category;
        }

        /// <summary>
        /// Adds custom SharePoint help to the custom help library.
        /// </summary>
        /// <param name="collection">Name of the help collection where topic should be placed.</param>
        /// <param name="category">Name of the help category where topic should be placed.</param>
        /// <param name="name">Name of the help topic (SharePoint page title)</param>
        /// <param name="fileName">File name of the topic (the rest of it url)</param>
        /// <param name="file">Topic HTML content.</param>
        /// <param name="overwrite">Whether to overwrite existing pages</param>
        /// <returns>Help Topic SPFile or null if error occured</returns>
        public SPFile AddHelpTopic(string collection, string category, string name, string fileName, byte[] file, bool overwrite)
        {
            // Getting topic content type
            SPContentType ct = _helpLibrary.ContentTypes.TryGetContentTypeByParentId(new SPContentTypeId("0x0101002BC33ABE0D8E4C16869C931114180652"));

            // Notice case of no custom category content type - do not throw exceptions - something can be wrong, but it is no reason to stop xml generation process.
            if (ct == null) return null;

            // Notice case of target collection absence - return null
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) return null;

            // Matching collection
            SPFolder collectionFolder = _helpLibrary.RootFolder.SubFolders[collection];

            // Notice case of target category absence - return null
            if (!collectionFolder.SubFolders.Contains(category)) return null;

            // Matching category
            SPFolder categoryFolder = collectionFolder.SubFolders[category];

            // TryGetFile returns null when no file with this name exists in the category.
            var topicFile = categoryFolder.Files.TryGetFile(fileName);
            // In case of existing topic:
            if (topicFile != null)
            {
                // if we don't want to owerrite it - just returning it
                if (!overwrite) return topicFile;
                // Otherwise forcing check-out if needed to allow OM to make changes
                if (topicFile.CheckOutStatus == SPFile.SPCheckOutStatus.ShortTerm || topicFile.CheckOutStatus == SPFile.SPCheckOutStatus.LongTerm)
                {
                    // The file is checked out again only when it is already checked out, so
                    // Files.Add can replace it. A file that is not checked out is left as it is.
                    topicFile.CheckOut();
                }
            }

            // Adding topic
            topicFile = categoryFolder.Files.Add(fileName, file, overwrite);
            // With overwrite false, this point is only reached when no file with the name exists,
            // so Add never meets a name clash.
            categoryFolder.Update();
            SPListItem topicItem = topicFile.Item;
            topicItem.SetFieldByStaticName("Title", name);
            // SystemUpdate keeps the title change out of the version history and leaves the editor
            // fields unchanged.
            topicItem.SystemUpdate();

            // Checking page in and out to fix BUG with error "Object reference not set to an instance of an object" when editing with SharePoint Designer
            // (only a checked-out file can be checked in; a new file in a library that does not force check-out never was)
            if (topicFile.CheckOutType != SPFile.SPCheckOutType.None) topicFile.CheckIn("");

            // The returned file is already checked in, so callers that change it further must
            // check it out first.
            return topicFile;
        }

        /// <summary>
        /// Removes specified collection from the custom help library if it does not contain any topics.
        /// </summary>
        /// <param name="name">Help collection name.</param>
        public void RemoveHelpCollectionIfEmpty(string name)
        {
            // Is collection exist?
            if (!_helpLibrary.RootFolder.SubFolders.Contains(name)) return;
            // Collection is empty?
            if (_helpLibrary.RootFolder.SubFolders[name].SubFolders.Count > 0) return;

            // Only a collection with no category subfolders is deleted. Files kept directly in the
            // collection folder do not stop the delete.
            _helpLibrary.RootFolder.SubFolders.Delete(name);
            _helpLibrary.RootFolder.Update();
        }

        /// <summary>
        /// Removes specified/empty category from the custom help library.
        /// </summary>
        /// <param name="collection">Name of the help collection where category is.</param>
        /// <param name="name">Help category name.</param>
        public void RemoveHelpCategoryIfExist(string collection, string name)
        {
            // Is collection exist?
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) return;

            // Do collection contains such category?
            var collectionFolder = _helpLibrary.RootFolder.SubFolders[collection];
            if(!collectionFolder.SubFolders.Contains(name)) return;

            // The category is deleted together with every topic in it. Unlike the collection case,
            // there is no check that it is empty.
            collectionFolder.SubFolders.Delete(name);
            collectionFolder.Update();
        }

        /// <summary>
        /// Removes specified help topic if it exist.
        /// </summary>
        /// <param name="collection">Name of the help collection where topic placed.</param>
        /// <param name="category">Help category where topic is placed.</param>
        /// <param name="fileName">File name of the topic.</param>
        public void RemoveHelpTopicIfExist(string collection, string category, string fileName)
        {
            // Is collection exist?
            if (!_helpLibrary.RootFolder.SubFolders.Contains(collection)) return;

            // Do collection contains such category?
            var collectionFolder = _helpLibrary.RootFolder.SubFolders[collection];
            if (!collectionFolder.SubFolders.Contains(category)) return;

            //Do category contains such file?
            var categoryFolder = collectionFolder.SubFolders[category];
            // The existence check lets a missing topic return quietly instead of failing inside
            // Delete.
            if (categoryFolder.Files.TryGetFile(fileName) == null) return;

            categoryFolder.Files.Delete(fileName);
            categoryFolder.Update();
        }

        /// <summary>
        /// Checks wheter custom help feature is enabled or not.
        /// </summary>
        /// <param name="siteCollection">Site</param>
        /// <returns>true if custom help feature is enabled, false otherwise.</returns>
        public static bool IsCustomHelpEnabled(SPSite siteCollection)
        {
            // Only features already activated on the site collection are listed, so true means the
            // help feature is active, not just installed.
            return siteCollection.Features.Cast<SPFeature>().Any(x => x.DefinitionId == CustomHelpFeatureGuid);
        }

        /// <summary>
        /// Enables custom help feature for specific site collection.
        /// </summary>
        /// <param name="siteCollection">Site collection.</param>
        public static void EnableCustomHelp(SPSite siteCollection)
        {
            // Features.Add activates the feature. Calling it when the feature is already active is
            // not guarded here.
            siteCollection.Features.Add(CustomHelpFeatureGuid);
        }
        #endregion
    }
}
