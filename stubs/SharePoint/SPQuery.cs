// Stand-in for SharePoint's list queries (Microsoft.SharePoint.SPQuery): the CAML Where clause
// (And, Or, Eq, Neq, Contains, BeginsWith on a field's text, ID as the item's number) picks the
// items; every field of an item is returned.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public bool ViewFieldsOnly { get; set; }
        public bool ItemIdQuery { get; set; }

        internal bool Matches(SPListItem item)
        {
            if (string.IsNullOrEmpty(Query)) return true;
            XElement where = XElement.Parse("<Query>" + Query + "</Query>").Element("Where");
            return where == null || Matches(where.Elements().First(), item);
        }

        static bool Matches(XElement condition, SPListItem item)
        {
            switch (condition.Name.LocalName)
            {
                case "And": return condition.Elements().All(c => Matches(c, item));
                case "Or": return condition.Elements().Any(c => Matches(c, item));
            }
            string field = (string)condition.Element("FieldRef").Attribute("Name");
            string wanted = (string)condition.Element("Value");
            string actual = field == "ID" ? item.ID.ToString() : Convert.ToString(item[field]);
            switch (condition.Name.LocalName)
            {
                case "Eq": return string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
                case "Neq": return !string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);
                case "Contains": return actual.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return actual.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);
            }
            // CAML operators such as Gt, Lt or IsNull throw here, though SharePoint evaluates
            // them.
            throw new SPException("Unsupported CAML element: " + condition.Name.LocalName);
        }
    }
}
