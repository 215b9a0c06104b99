using System;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Sort options
    /// </summary>
    [Serializable]
    public class SortOptions
    {
        /// <summary>
        /// Gets or sets the sort key.
        /// </summary>
        /// <value>The key.</value>
        [XmlAttribute]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the sort direction.
        /// </summary>
        /// <value>The direction.</value>
        [XmlAttribute]
        public SortDirection Direction { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOptions"/> class.
        /// </summary>
        public SortOptions():this("")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOptions"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        public SortOptions(string key):this(key, SortDirection.Ascending)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortOptions"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="direction">The direction.</param>
        public SortOptions(string key, SortDirection direction)
        {
            // The parameterless form, which XmlSerializer needs, gives an empty key and ascending
            // order. Key and direction are both written as XML attributes. Any key, empty or null,
            // is stored as given.
            Key = key;
            Direction = direction;
        }
    }
}
