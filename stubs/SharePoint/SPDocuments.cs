// Stand-in for SharePoint's document libraries (Microsoft.SharePoint): folders and files are items
// of the library ("Name" the leaf name, "FileDirRef" the parent folder's path below the library,
// "FSObjType" 1 for a folder, a file's bytes in base64 in "Content"); the library's content types
// are its <ContentType Id=".." Name=".."/> elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, XElement element) : base(web, element) { }

        /// <summary>
        /// The root folder's Name is empty in this stub; in SharePoint it is the library's folder
        /// name.
        /// </summary>
        public SPFolder RootFolder { get { return new SPFolder(this, ""); } }
    }

    public class SPFolder
    {
        readonly SPList list;
        readonly string path;

        internal SPFolder(SPList list, string path)
        {
            this.list = list;
            this.path = path;
        }

        public string Name { get { return path.Substring(path.LastIndexOf('/') + 1); } }
        public SPFolderCollection SubFolders { get { return new SPFolderCollection(list, path); } }
        public SPFileCollection Files { get { return new SPFileCollection(list, path); } }

        /// <summary>The folder's item (the root folder has none).</summary>
        public SPListItem Item { get { return SPFolderCollection.Children(list, path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : "", "1").FirstOrDefault(i => i.Name == Name); } }

        public void Update() { list.Update(); }
    }

    public class SPFolderCollection : IEnumerable<SPFolder>
    {
        readonly SPList list;
        readonly string path;

        internal SPFolderCollection(SPList list, string path)
        {
            this.list = list;
            this.path = path;
        }

        /// <summary>The items of a folder's folders ("1") or files ("0").</summary>
        internal static IEnumerable<SPListItem> Children(SPList list, string path, string type)
        {
            return list.Items.Cast<SPListItem>().Where(i => (string)i["FileDirRef"] == path && (string)i["FSObjType"] == type);
        }

        string PathOf(string name) { return path == "" ? name : path + "/" + name; }

        List<SPFolder> Folders { get { return Children(list, path, "1").Select(i => new SPFolder(list, PathOf(i.Name))).ToList(); } }

        public int Count { get { return Folders.Count; } }

        public SPFolder this[string name]
        {
            get
            {
                SPFolder folder = Folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (folder == null) throw new ArgumentException("Folder not found: " + name);
                return folder;
            }
        }

        public SPFolder Add(string name)
        {
            SPListItem item = list.Items.Add();
            item["Name"] = name;
            item["FileDirRef"] = path;
            item["FSObjType"] = "1";
            item.Update();
            return new SPFolder(list, PathOf(name));
        }

        /// <summary>Deletes the folder with everything in it.</summary>
        public void Delete(string name)
        {
            SPListItem folder = this[name].Item;
            string inside = PathOf(folder.Name) + "/";
            foreach (SPListItem item in list.Items.Cast<SPListItem>().Where(i => ((string)i["FileDirRef"] + "/").StartsWith(inside)).ToList())
                item.Delete();
            folder.Delete();
        }

        public IEnumerator<SPFolder> GetEnumerator() { return Folders.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFileCollection : IEnumerable<SPFile>
    {
        readonly SPList list;
        readonly string path;

        internal SPFileCollection(SPList list, string path)
        {
            this.list = list;
            this.path = path;
        }

        List<SPFile> Files { get { return SPFolderCollection.Children(list, path, "0").Select(i => i.File).ToList(); } }

        /// <summary>Adds a file, or replaces one of that name when overwrite is set.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            // A file is matched by name only and its content is stored whole; SharePoint also
            // checks locks and checkouts.
            SPListItem item = SPFolderCollection.Children(list, path, "0").FirstOrDefault(i => string.Equals(i.Name, urlOfFile, StringComparison.OrdinalIgnoreCase));
            if (item != null && !overwrite) throw new SPException(string.Format("A file with the name {0} already exists.", urlOfFile));
            item = item ?? list.Items.Add();
            item["Name"] = urlOfFile;
            item["FileDirRef"] = path;
            item["FSObjType"] = "0";
            item["Content"] = Convert.ToBase64String(file);
            item.Update();
            return item.File;
        }

        public void Delete(string urlOfFile) { SPFolderCollection.Children(list, path, "0").First(i => string.Equals(i.Name, urlOfFile, StringComparison.OrdinalIgnoreCase)).Delete(); }

        public IEnumerator<SPFile> GetEnumerator() { return Files.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct SPContentTypeId
    {
        readonly string id;

        public SPContentTypeId(string id) { this.id = id; }

        /// <summary>A content type's ID begins with its parent's.</summary>
        public bool IsChildOf(SPContentTypeId parentId) { return id.StartsWith(parentId.id, StringComparison.OrdinalIgnoreCase); }

        public override string ToString() { return id; }
    }

    public class SPContentType
    {
        internal SPContentType(XElement element) { Id = new SPContentTypeId(FarmStore.Attr(element, "Id")); }

        public SPContentTypeId Id { get; private set; }
    }

    public class SPContentTypeCollection : SPBaseCollection<SPContentType> { internal SPContentTypeCollection(IEnumerable<SPContentType> i) : base(i) { } }
}
