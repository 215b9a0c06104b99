using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using HarePoint.BusinessCards;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Represent a card template
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class Template
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [JsonIgnore]
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        [JsonProperty]
        [XmlAttribute]
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the border options.
        /// </summary>
        /// <value>The border options.</value>
        [XmlElement]
        [JsonProperty]
        public BorderOptions Border { get; set; }

        /// <summary>
        /// Gets or sets the size options.
        /// </summary>
        /// <value>The size.</value>
        [XmlElement]
        [JsonProperty]
        public SizeOptions Size { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Template"/> class.
        /// </summary>
        public Template():this("Custom", "", new BorderOptions(), new SizeOptions())
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Template"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="text">The text.</param>
        /// <param name="border">The border.</param>
        /// <param name="size">The size.</param>
        public Template(string name, string text, BorderOptions border, SizeOptions size)
        {
            // The parameterless form yields a template named "Custom" with empty text and default
            // border and size options. Name goes to XML but not to JSON, so JSON carries only
            // text, border and size. Null border or size values are stored as given.
            Name = name;
            Text = text;
            Border = border;
            Size = size;
        }
    }
}
