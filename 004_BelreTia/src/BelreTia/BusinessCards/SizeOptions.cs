using System;
using System.Drawing;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Size options for template
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class SizeOptions
    {
        /// <summary>
        /// Gets or sets the card margin (pixels).
        /// </summary>
        /// <value>The card margin.</value>
        [XmlAttribute]
        [JsonProperty]
        public int CardMargin { get; set; }

        /// <summary>
        /// Gets or sets the card padding (pixels).
        /// </summary>
        /// <value>The card padding.</value>
        [XmlAttribute]
        [JsonProperty]
        public int CardPadding { get; set; }

        /// <summary>
        /// Gets or sets the size of the card in pixels.
        /// </summary>
        /// <value>The size of the card.</value>
        [XmlElement]
        [JsonProperty]
        public Size CardSize { get; set; }

        /// <summary>
        /// Gets or sets the size of the photo in pixels.
        /// </summary>
        /// <value>The size of the photo.</value>
        [XmlElement]
        [JsonProperty]
        public Size PhotoSize { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SizeOptions"/> class.
        /// </summary>
        public SizeOptions():this(0, 0, Size.Empty, Size.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SizeOptions"/> class.
        /// </summary>
        /// <param name="cardMargin">The card margin.</param>
        /// <param name="cardPadding">The card padding.</param>
        /// <param name="cardWidth">Width of the card.</param>
        /// <param name="cardHeight">Height of the card.</param>
        /// <param name="photoWidth">Width of the photo.</param>
        /// <param name="photoHeight">Height of the photo.</param>
        public SizeOptions(int cardMargin, int cardPadding, int cardWidth, int cardHeight, int photoWidth, int photoHeight):this(cardMargin, cardPadding, new Size(cardWidth, cardHeight), new Size(photoWidth, photoHeight))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SizeOptions"/> class. Constructor for deserializing.
        /// </summary>
        public SizeOptions(int cardMargin, int cardPadding, Size cardSize, Size photoSize)
        {
            // Every constructor ends here. The parameterless one, which XmlSerializer needs,
            // leaves margin and padding at 0 and both sizes at Size.Empty (0 by 0). The six-number
            // form builds the sizes as width then height. Values are stored as given, with no
            // check for zero or negative pixels. Margin and padding are written as XML attributes,
            // the two sizes as child elements.
            CardMargin = cardMargin;
            CardPadding = cardPadding;
            CardSize = cardSize;
            PhotoSize = photoSize;
        }
    }
}
