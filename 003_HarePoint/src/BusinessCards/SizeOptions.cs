/*
 * A serializable set of card layout sizes: the margin, the padding, and the card and photo
 * dimensions. It is attributed for both XML and JSON serialization. Three constructors all funnel
 * into the four-argument one.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace HarePoint.BusinessCards
{
    [Serializable, JsonObject]
    public class SizeOptions
    {
        [XmlAttribute, JsonProperty]
        public int CardMargin { get; set; }

        [XmlAttribute, JsonProperty]
        public int CardPadding { get; set; }

        [XmlElement, JsonProperty]
        public Size CardSize { get; set; }

        [XmlElement, JsonProperty]
        public Size PhotoSize { get; set; }

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer, and it sets every value to
        /// zero or Size.Empty.
        /// </summary>
        public SizeOptions() 
            : this(0, 0, Size.Empty, Size.Empty)
        {
        }

        public SizeOptions(int cardMargin, int cardPadding, int cardWidth, int cardHeight, int photoWidth, int photoHeight)
            : this(cardMargin, cardPadding, new Size(cardWidth, cardHeight), new Size(photoWidth, photoHeight))
        {
        }

        public SizeOptions(int cardMargin, int cardPadding, Size cardSize, Size photoSize)
        {
            CardMargin = cardMargin;
            CardPadding = cardPadding;
            CardSize = cardSize;
            PhotoSize = photoSize;
        }
    }
}
