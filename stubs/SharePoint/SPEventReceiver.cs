// Stand-in for SharePoint's list event receivers: registered on a list, called by the stand-in's
// field operations (SPFieldCollection.Add, SPField.Update, SPField.Delete).
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType { FieldAdding, FieldUpdating, FieldDeleting, FieldAdded, FieldUpdated, FieldDeleted }

    public enum SPEventReceiverStatus { Continue, CancelNoError, CancelWithError }

    public class SPEventReceiverDefinitionCollection
    {
        readonly SPList list;

        internal SPEventReceiverDefinitionCollection(SPList list) { this.list = list; }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            list.Element.Add(new XElement("EventReceiver", new XAttribute("Type", receiverType), new XAttribute("Assembly", assembly), new XAttribute("Class", className)));
            FarmStore.Save(list.Element);
        }
    }

    public class SPListEventProperties
    {
        internal SPListEventProperties(SPList list, string fieldName)
        {
            List = list;
            FieldName = fieldName;
        }

        public SPList List { get; private set; }
        public string FieldName { get; private set; }
        public bool Cancel { get; set; }
        public string ErrorMessage { get; set; }
        public SPEventReceiverStatus Status { get; set; }
    }

    /// <summary>
    /// This stub has only the field -ing events; SharePoint's receiver also has the -ed and list
    /// events.
    /// </summary>
    public class SPListEventReceiver
    {
        public virtual void FieldAdding(SPListEventProperties properties) { }
        public virtual void FieldUpdating(SPListEventProperties properties) { }
        public virtual void FieldDeleting(SPListEventProperties properties) { }
    }
}
