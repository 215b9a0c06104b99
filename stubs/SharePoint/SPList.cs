// Stand-in for SharePoint lists, their fields, items and list event receivers (Microsoft.SharePoint).
// <List Id="guid" Title=".." Template=".." AllowDeletion="true">
//   <Field Name="Result" Type="Text"/>  <EventReceiver Type="FieldAdding" Assembly=".." Class=".."/>
//   <Item Id="1" Created="..."><Value Name="Result">Success</Value></Item>
// </List>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { InvalidType = -1, GenericList = 100, DocumentLibrary = 101, UserInformation = 112, WebPartCatalog = 113 }

    public enum SPFieldType { Invalid, Integer, Text, Note, DateTime, Counter, Choice, Lookup, Boolean, Number, Currency, URL, Computed, Threading, Guid, MultiChoice, GridChoice, Calculated, File, Attachments, User }

    public class SPListTemplate
    {
        internal readonly XElement Element;

        internal SPListTemplate(XElement element) { Element = element; }

        public string Name { get { return (string)Element.Attribute("DisplayName") ?? (string)Element.Attribute("Name"); } }
    }

    public class SPListTemplateCollection : SPBaseCollection<SPListTemplate>
    {
        internal SPListTemplateCollection(IEnumerable<SPListTemplate> i) : base(i) { }

        public SPListTemplate this[string name]
        {
            get
            {
                SPListTemplate t = items.FirstOrDefault(i => i.Name == name);
                if (t == null) throw new SPException("List template not found: " + name);
                return t;
            }
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        readonly SPWeb web;

        internal SPListCollection(SPWeb web) { this.web = web; }

        List<SPList> Lists { get { return web.Element.Elements("List").Select(l => FarmStore.Attr(l, "Template") == "DocumentLibrary" ? new SPDocumentLibrary(web, l) : new SPList(web, l)).ToList(); } }

        public SPList TryGetList(string title) { return Lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)); }

        public SPList this[string title]
        {
            get
            {
                SPList list = TryGetList(title);
                if (list == null) throw new ArgumentException("List does not exist: " + title);
                return list;
            }
        }

        public SPList this[Guid id]
        {
            get
            {
                SPList list = Lists.FirstOrDefault(l => l.ID == id);
                if (list == null) throw new SPException("List does not exist: " + id);
                return list;
            }
        }

        /// <summary>Creates a list from a template: the template's Field elements become the list's fields.</summary>
        public Guid Add(string title, string description, SPListTemplate template)
        {
            // The description is ignored and a title already in use is not refused; SharePoint
            // throws for a duplicate list title.
            Guid id = Guid.NewGuid();
            web.Element.Add(new XElement("List", new XAttribute("Id", id), new XAttribute("Title", title), new XAttribute("Template", template.Name),
                template.Element.Elements().Where(f => f.Name.LocalName == "Field").Select(f => new XElement("Field", f.Attributes()))));
            FarmStore.Save(web.Element);
            return id;
        }

        /// <summary>The list with that title, created when missing (the galleries SharePoint makes itself).</summary>
        internal SPList Ensure(string title, string template)
        {
            if (TryGetList(title) == null)
            {
                web.Element.Add(new XElement("List", new XAttribute("Id", Guid.NewGuid()), new XAttribute("Title", title), new XAttribute("Template", template)));
                FarmStore.Save(web.Element);
            }
            return TryGetList(title);
        }

        public IEnumerator<SPList> GetEnumerator() { return Lists.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPList
    {
        internal readonly XElement Element;

        internal SPList(SPWeb web, XElement element)
        {
            ParentWeb = web;
            Element = element;
        }

        public SPWeb ParentWeb { get; private set; }
        public Guid ID { get { return new Guid(FarmStore.Attr(Element, "Id")); } }
        public string Title { get { return FarmStore.Attr(Element, "Title"); } }

        public bool AllowDeletion
        {
            get { return (bool?)Element.Attribute("AllowDeletion") ?? true; }
            set { Element.SetAttributeValue("AllowDeletion", value); }
        }

        /// <summary>The list's default view page, server-relative (the stand-in's list page, Host/ListForm.aspx).</summary>
        public string DefaultViewUrl { get { return new Uri(ParentWeb.Url).AbsolutePath.TrimEnd('/') + "/_layouts/ListForm.aspx?List=" + ID; } }

        public SPListItemCollection Items { get { return new SPListItemCollection(this); } }
        public SPListItemCollection GetItems(SPQuery query) { return new SPListItemCollection(this, query); }

        /// <summary>The item with that ID (all its fields); a missing one throws.</summary>
        public SPListItem GetItemByIdSelectedFields(int id, params string[] fields)
        {
            // The field names are ignored and every field can be read; SharePoint loads only the
            // named fields.
            SPListItem item = Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }
        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }
        public SPContentTypeCollection ContentTypes { get { return new SPContentTypeCollection(Element.Elements("ContentType").Select(c => new SPContentType(c))); } }
        public SPEventReceiverDefinitionCollection EventReceivers { get { return new SPEventReceiverDefinitionCollection(this); } }

        public void Update() { FarmStore.Save(Element); }

        public void Delete()
        {
            if (!AllowDeletion) throw new SPException("This list cannot be deleted.");
            XElement web = Element.Parent;
            Element.Remove();
            FarmStore.Save(web);
        }

        /// <summary>Runs the list's receivers of that event; a cancelled event throws with the receiver's message.</summary>
        internal void RaiseFieldEvent(SPEventReceiverType type, string fieldName)
        {
            foreach (XElement r in Element.Elements("EventReceiver").Where(r => FarmStore.Attr(r, "Type") == type.ToString()))
            {
                var receiver = (SPListEventReceiver)Activator.CreateInstance(Type.GetType(FarmStore.Attr(r, "Class") + ", " + FarmStore.Attr(r, "Assembly"), true), true);
                var properties = new SPListEventProperties(this, fieldName);
                if (type == SPEventReceiverType.FieldAdding) receiver.FieldAdding(properties);
                else if (type == SPEventReceiverType.FieldUpdating) receiver.FieldUpdating(properties);
                else receiver.FieldDeleting(properties);
                if (properties.Cancel || properties.Status != SPEventReceiverStatus.Continue) throw new SPException(properties.ErrorMessage);
            }
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly SPList list;
        readonly SPQuery query;

        internal SPListItemCollection(SPList list, SPQuery query = null)
        {
            this.list = list;
            this.query = query;
        }

        List<SPListItem> Items { get { return list.Element.Elements("Item").Select(i => new SPListItem(list, i)).Where(i => query == null || query.Matches(i)).ToList(); } }

        public int Count { get { return Items.Count; } }

        public SPListItem this[int index] { get { return Items[index]; } }

        /// <summary>A new item; it joins the list on Update.</summary>
        public SPListItem Add() { return new SPListItem(list, null); }

        internal void Add(IDictionary<string, object> values)
        {
            SPListItem item = Add();
            foreach (var v in values) item[v.Key] = v.Value;
            item.Element = item.NewElement();
            list.Element.Add(item.Element);
        }

        /// <summary>Deletes the item at that index at once.</summary>
        public void Delete(int index)
        {
            // The index counts all the list's items even when the collection came from a query; in
            // SharePoint it counts the collection's own items.
            XElement item = list.Element.Elements("Item").ElementAt(index);
            item.Remove();
            FarmStore.Save(list.Element);
        }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class SPListItem
    {
        internal XElement Element;
        readonly SPList list;
        readonly Dictionary<string, object> pending = new Dictionary<string, object>();

        internal SPListItem(SPList list, XElement element)
        {
            this.list = list;
            Element = element;
        }

        public int ID { get { return Element == null ? 0 : (int)Element.Attribute("Id"); } }
        public SPFieldCollection Fields { get { return list.Fields; } }
        public string Name { get { return Convert.ToString(this["Name"]); } }
        public SPFile File { get { return new SPFile(this); } }

        /// <summary>A field's value by its name: Created and Modified are the item's own times.</summary>
        public object this[string fieldName]
        {
            get
            {
                if (pending.ContainsKey(fieldName)) return pending[fieldName];
                if (Element == null) return null;
                if (fieldName == "Created" || fieldName == "Modified") return DateTime.Parse(FarmStore.Attr(Element, fieldName), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                // A field the list does not have gives null here; SharePoint throws
                // ArgumentException for it.
                XElement value = Element.Elements("Value").FirstOrDefault(v => FarmStore.Attr(v, "Name") == fieldName);
                return value == null ? null : Parse(value.Value, list.Fields.TypeOf(fieldName));
            }
            set { pending[fieldName] = value; }
        }

        public object this[Guid fieldId] { get { return this[list.Fields[fieldId].InternalName]; } set { this[list.Fields[fieldId].InternalName] = value; } }

        static object Parse(string text, SPFieldType type)
        {
            switch (type)
            {
                case SPFieldType.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case SPFieldType.Boolean: return bool.Parse(text);
                case SPFieldType.Number: return double.Parse(text, CultureInfo.InvariantCulture);
                case SPFieldType.Integer: case SPFieldType.Counter: return int.Parse(text, CultureInfo.InvariantCulture);
                default: return text;
            }
        }

        static string Format(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is SPUser) return string.Format("{0};#{1}", ((SPUser)value).ID, ((SPUser)value).Name);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal XElement NewElement()
        {
            // The new ID is one above the highest item left, so a deleted last item's ID is given
            // again; SharePoint never reuses an item ID.
            int id = list.Element.Elements("Item").Select(i => (int)i.Attribute("Id")).DefaultIfEmpty(0).Max() + 1;
            string now = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            return new XElement("Item", new XAttribute("Id", id), new XAttribute("Created", now), new XAttribute("Modified", now));
        }

        /// <summary>Writes the values set since the item was read; a new item joins its list.</summary>
        public void Update()
        {
            if (Element == null) list.Element.Add(Element = NewElement());
            else Element.SetAttributeValue("Modified", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            foreach (var v in pending)
            {
                Element.Elements("Value").Where(e => FarmStore.Attr(e, "Name") == v.Key).Remove();
                if (v.Value != null) Element.Add(new XElement("Value", new XAttribute("Name", v.Key), Format(v.Value)));
            }
            pending.Clear();
            FarmStore.Save(list.Element);
        }

        /// <summary>Update without touching Modified (the stand-in keeps no editor or versions).</summary>
        public void SystemUpdate()
        {
            string modified = Element == null ? null : FarmStore.Attr(Element, "Modified");
            Update();
            if (modified != null) { Element.SetAttributeValue("Modified", modified); FarmStore.Save(list.Element); }
        }

        public void Delete()
        {
            XElement owner = list.Element;
            Element.Remove();
            FarmStore.Save(owner);
        }
    }

    /// <summary>The file behind a library or gallery item.</summary>
    public class SPFile
    {
        readonly SPListItem item;

        internal SPFile(SPListItem item) { this.item = item; }

        public enum SPCheckOutType { Online, Offline, None }
        public enum SPCheckOutStatus { None, ShortTerm, LongTerm, LongTermOffline }

        public string Name { get { return item.Name; } }
        public SPListItem Item { get { return item; } }

        public SPCheckOutType CheckOutType { get { return item["CheckedOut"] == null ? SPCheckOutType.None : SPCheckOutType.Online; } }
        public SPCheckOutStatus CheckOutStatus { get { return item["CheckedOut"] == null ? SPCheckOutStatus.None : SPCheckOutStatus.LongTerm; } }

        public void CheckOut() { item["CheckedOut"] = "1"; item.Update(); }
        /// <summary>A file that is not checked out throws, as in SharePoint.</summary>
        public void CheckIn(string checkinComment)
        {
            if (CheckOutType == SPCheckOutType.None) throw new SPException(string.Format("The file {0} is not checked out.", Name));
            item["CheckedOut"] = null;
            item.Update();
        }

        public void Delete() { item.Delete(); }
    }

    public class SPField
    {
        internal readonly XElement Element;
        readonly SPList list;

        internal SPField(SPList list, XElement element)
        {
            this.list = list;
            Element = element;
        }

        /// <summary>The list's field of that name (as a field type's class is made for it).</summary>
        public SPField(SPFieldCollection fields, string fieldName) : this(fields.List, fields.List.Element.Elements("Field").First(f => FarmStore.Attr(f, "Name") == fieldName)) { }

        /// <summary>A new field of that type, not yet in the list.</summary>
        public SPField(SPFieldCollection fields, string typeName, string displayName)
            : this(fields.List, new XElement("Field", new XAttribute("Name", displayName), new XAttribute("Type", typeName))) { }

        public virtual string DefaultValue { get { return FarmStore.Attr(Element, "Default"); } }

        public virtual WebControls.BaseFieldControl FieldRenderingControl { get { return null; } }

        public bool Hidden
        {
            get { return (bool?)Element.Attribute("Hidden") ?? false; }
            set { Element.SetAttributeValue("Hidden", value); }
        }

        /// <summary>A stored value as the field's value object (plain text here).</summary>
        public virtual object GetFieldValue(string value) { return value; }

        public string InternalName { get { return FarmStore.Attr(Element, "Name"); } }
        public string StaticName { get { return InternalName; } }
        public string Title
        {
            get { return FarmStore.Attr(Element, "DisplayName") ?? InternalName; }
            set { Element.SetAttributeValue("DisplayName", value); }
        }
        /// <summary>The field's ID; a field defined without one gets an ID made from its name.</summary>
        public Guid Id { get { return Element.Attribute("ID") == null ? FarmStore.IdOf(Element, InternalName) : new Guid(FarmStore.Attr(Element, "ID")); } }
        /// <summary>The field's type; a field of a custom field type gives Invalid.</summary>
        public SPFieldType Type
        {
            get
            {
                SPFieldType type;
                return FarmStore.Attr(Element, "Type") == null ? SPFieldType.Text : Enum.TryParse(FarmStore.Attr(Element, "Type"), out type) ? type : SPFieldType.Invalid;
            }
        }

        /// <summary>Saves a changed field, after the list's FieldUpdating receivers let it.</summary>
        public void Update()
        {
            list.RaiseFieldEvent(SPEventReceiverType.FieldUpdating, InternalName);
            FarmStore.Save(list.Element);
        }

        public void Delete()
        {
            list.RaiseFieldEvent(SPEventReceiverType.FieldDeleting, InternalName);
            Element.Remove();
            FarmStore.Save(list.Element);
        }

        internal static SPField Create(SPList list, XElement element)
        {
            switch (FarmStore.Attr(element, "Type"))
            {
                case "User": return new SPFieldUser(list, element);
                case "DateTime": return new SPFieldDateTime(list, element);
                case "URL": return new SPFieldUrl(list, element);
                default:
                    SPField field = new SPField(list, element);
                    if (field.Type != SPFieldType.Invalid) return field;
                    return (SPField)Activator.CreateInstance(SPFieldTypeDefinitions.ClassOf(FarmStore.Attr(element, "Type")), new SPFieldCollection(list), field.InternalName);
            }
        }
    }

    public class SPFieldUser : SPField
    {
        internal SPFieldUser(SPList list, XElement element) : base(list, element) { }

        /// <summary>A stored user value ("id;#name") as the site user it names.</summary>
        public override object GetFieldValue(string value) { return new SPFieldUserValue(ListWeb, value); }

        SPWeb ListWeb { get { return new SPWeb(new SPSite(Element.Ancestors("Site").First()), Element.Ancestors("Site").First().Element("Web")); } }
    }

    public class SPFieldUserValue
    {
        readonly SPWeb web;

        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            this.web = web;
            int separator = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            LookupId = int.Parse(separator < 0 ? fieldValue : fieldValue.Substring(0, separator), CultureInfo.InvariantCulture);
        }

        public int LookupId { get; private set; }
        public SPUser User { get { return web.SiteUsers.FirstOrDefault(u => u.ID == LookupId); } }
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        readonly SPList list;

        internal SPFieldCollection(SPList list) { this.list = list; }

        internal SPList List { get { return list; } }

        public SPField TryGetFieldByStaticName(string staticName) { return Fields.FirstOrDefault(f => f.StaticName == staticName); }

        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = Fields.FirstOrDefault(f => f.InternalName == internalName);
            if (field == null) throw new ArgumentException("Field not found: " + internalName);
            return field;
        }

        List<SPField> Fields { get { return list.Element.Elements("Field").Select(f => SPField.Create(list, f)).ToList(); } }

        internal SPFieldType TypeOf(string name)
        {
            SPField field = Fields.FirstOrDefault(f => f.InternalName == name || f.Title == name);
            return field == null ? SPFieldType.Text : field.Type;
        }

        public SPField this[string name]
        {
            get
            {
                SPField field = Fields.FirstOrDefault(f => f.InternalName == name || f.Title == name);
                if (field == null) throw new ArgumentException("Field not found: " + name);
                return field;
            }
        }

        /// <summary>
        /// An unknown ID throws InvalidOperationException from First here; SharePoint throws
        /// ArgumentException.
        /// </summary>
        public SPField this[Guid id] { get { return Fields.First(f => f.Id == id); } }

        /// <summary>Adds a field, after the list's FieldAdding receivers let it; returns its internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            // Only FieldAdding receivers run here; SharePoint also runs FieldAdded ones once the
            // field exists.
            list.RaiseFieldEvent(SPEventReceiverType.FieldAdding, strDisplayName);
            // The display name becomes the internal name unchanged and a duplicate is not refused;
            // SharePoint encodes characters such as spaces (_x0020_) and refuses a duplicate name.
            list.Element.Add(new XElement("Field", new XAttribute("Name", strDisplayName), new XAttribute("Type", type), new XAttribute("Required", bRequired)));
            FarmStore.Save(list.Element);
            return strDisplayName;
        }

        public IEnumerator<SPField> GetEnumerator() { return Fields.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
