/*
 * A serializable sort setting, made of a key and a direction, with the key and direction written
 * as XML attributes.
 */
using System;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace HarePoint.BusinessCards
{
    [Serializable]
    public class SortOptions
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public SortDirection Direction { get; set; }

        /// <summary>
        /// The parameterless constructor is needed for XML serialization, and it gives an empty key
        /// sorted ascending.
        /// </summary>
        public SortOptions() 
            : this("", SortDirection.Ascending)
        {
        }

        public SortOptions(string key) 
            : this(key, SortDirection.Ascending)
        {
        }

        public SortOptions(string key, SortDirection direction)
        {
            Key = key;
            Direction = direction;
        }
    }
}
