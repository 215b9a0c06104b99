// Stand-in for SharePoint's field types and values (Microsoft.SharePoint): choice, date and URL
// fields (a URL value is stored as "url, description").
using System;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPFieldChoice : SPField
    {
        public SPFieldChoice(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldDateTime : SPField
    {
        internal SPFieldDateTime(SPList list, XElement element) : base(list, element) { }
    }

    public class SPFieldUrl : SPField
    {
        internal SPFieldUrl(SPList list, XElement element) : base(list, element) { }

        public override object GetFieldValue(string value) { return new SPFieldUrlValue(value); }
    }

    public class SPFieldUrlValue
    {
        public SPFieldUrlValue(string fieldValue)
        {
            int separator = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            Url = separator < 0 ? fieldValue : fieldValue.Substring(0, separator);
            Description = separator < 0 ? "" : fieldValue.Substring(separator + 2);
        }

        public string Url { get; set; }
        public string Description { get; set; }
    }
}
