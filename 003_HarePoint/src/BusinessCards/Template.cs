/*
 * Holds a card template: a name, its HTML text, border options and size options. It serializes to
 * XML through the attributes and to JSON without the name. The parameterless constructor gives the
 * "Custom" template with empty text and default options, which the serializers need.
 */
using System;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace HarePoint.BusinessCards
{
    [Serializable]
    [JsonObject]
    public class Template
    {
        /// <summary>
        /// Left out of JSON, so client code receives only the text, border and size.
        /// </summary>
        [XmlAttribute]
        [JsonIgnore]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        [JsonProperty]
        public string Text
        {
            get;
            set;
        }

        [XmlElement]
        [JsonProperty]
        public BorderOptions Border
        {
            get;
            set;
        }

        [XmlElement]
        [JsonProperty]
        public SizeOptions Size
        {
            get;
            set;
        }

        public Template()
            : this("Custom", "", new BorderOptions(), new SizeOptions())
        {
        }

        public Template(string name, string text, BorderOptions border, SizeOptions size)
        {
            Name = name;
            Text = text;
            Border = border;
            Size = size;
        }
    }
}
