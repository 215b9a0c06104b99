using System;
using System.Drawing;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace HarePoint.BusinessCards
{
    /// <summary>
    /// The card's border; the parameterless form, which XmlSerializer needs, gives no border.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BorderOptions
    {
        /// <summary>
        /// Only members marked JsonProperty reach JSON, because of MemberSerialization.OptIn;
        /// XmlSerializer writes the same three as attributes.
        /// </summary>
        [XmlAttribute, JsonProperty]
        public BorderStyle Style { get; set; }

        [XmlAttribute, JsonProperty]
        public KnownColor Color { get; set; }

        [XmlAttribute, JsonProperty]
        public int Width { get; set; }

        public BorderOptions()
            : this(BorderStyle.None, KnownColor.Black, 0)
        {
        }

        /// <summary>
        /// Width is stored as given; nothing here limits its range.
        /// </summary>
        public BorderOptions(BorderStyle style, KnownColor color, int width)
        {
            Style = style;
            Color = color;
            Width = width;
        }
    }
}
