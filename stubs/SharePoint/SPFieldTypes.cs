// Stand-in for SharePoint's field types and values (Microsoft.SharePoint): choice, date and URL
// fields (a URL value is stored as "url, description"), and the custom field types a solution
// defines in its fldtypes*.xml files (found, like features, below the SHAREPOINT_FEATURES folders):
// <FieldTypes><FieldType><Field Name="TypeName">..</Field><Field Name="FieldTypeClass">class, assembly</Field></FieldType></FieldTypes>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class SPFieldTypeDefinitions
    {
        /// <summary>The class of the custom field type of that name; an unknown one throws.</summary>
        public static Type ClassOf(string typeName)
        {
            string folders = Environment.GetEnvironmentVariable("SHAREPOINT_FEATURES") ?? "";
            string type = folders.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Where(Directory.Exists)
                .SelectMany(f => Directory.GetFiles(f, "fldtypes*.xml", SearchOption.AllDirectories)).SelectMany(f => XDocument.Load(f).Root.Elements("FieldType"))
                .Where(t => t.Elements("Field").Any(f => (string)f.Attribute("Name") == "TypeName" && f.Value == typeName))
                .Select(t => t.Elements("Field").First(f => (string)f.Attribute("Name") == "FieldTypeClass").Value).FirstOrDefault();
            if (type == null) throw new SPException(string.Format("Field type {0} is not installed properly.", typeName));
            return Type.GetType(type, true);
        }
    }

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
