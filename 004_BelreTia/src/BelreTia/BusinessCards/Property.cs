using System;
using Newtonsoft.Json;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Property of the card
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Property : IEquatable<Property>, IComparable<Property>
    {
        /// <summary>
        /// Title
        /// </summary>
        [JsonProperty]
        public string DisplayName { get; private set; }

        /// <summary>
        /// Field name from AD/SP
        /// </summary>
        [JsonProperty]
        public string InternalName { get; private set; }

        /// <summary>
        /// Type of property: DirectoryServices or SharePoint
        /// </summary>
        [JsonIgnore]
        public PropertyType PropertyType { get; private set; }

        /// <summary>
        /// Syntax of property (with missing fields representation)
        /// <remarks>First number – card row index; second – card field index. If the field is greater or equals to 0, all fields began with this number on the given row will not be rendered</remarks>
        /// </summary>
        [JsonProperty]
        public PropertySyntax Syntax { get; private set; }

        /// <summary>
        /// Members cannot be changed after construction. PropertyType is left out of JSON output,
        /// so only the display name, internal name and syntax are written.
        /// </summary>
        public Property(string displayName, string internalName, PropertyType propertyType, PropertySyntax syntax)
        {
            DisplayName = displayName;
            InternalName = internalName;
            PropertyType = propertyType;
            Syntax = syntax;
        }

        public override string ToString()
        {
            // Any PropertyType other than AD is shown as SP.
            return string.Format("{0}:{1}({2})", PropertyType == PropertyType.ActiveDirectory ? "AD" : "SP", InternalName, Syntax);
        }

        #region Equalitys

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(Property other)
        {
            // DisplayName and Syntax play no part in equality, and InternalName is compared
            // without regard to case. other must not be null.
            return PropertyType == other.PropertyType && InternalName.Equals(other.InternalName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <returns>
        /// Value Condition Less than zero This instance precedes <paramref name="other"/> in the sort order.  Zero This instance occurs in the same position in the sort order as <paramref name="other"/>. Greater than zero This instance follows <paramref name="other"/> in the sort order. 
        /// </returns>
        /// <param name="other">An object to compare with this instance. </param>
        public int CompareTo(Property other)
        {
            // Orders by PropertyType first, then by InternalName with case counting. "Mail" and
            // "mail" are therefore equal by Equals but do not compare as zero. other must not be
            // null.
            if (PropertyType != other.PropertyType)
                return PropertyType.CompareTo(other.PropertyType);
            return string.Compare(InternalName, other.InternalName, StringComparison.InvariantCulture);
        }

        #endregion
    }
}
