/*
 * Describes a user-profile property by display name, internal name, source and syntax, and is
 * serialized to JSON without its source. Two properties are equal when their sources match and
 * their internal names match ignoring case. Ordering groups by source first, then by internal name
 * with a case-sensitive invariant comparison.
 */
using System;
using Newtonsoft.Json;


namespace HarePoint.BusinessCards
{
    [JsonObject]
    public class Property : IEquatable<Property>, IComparable<Property>
    {
        [JsonProperty]
        public string DisplayName { get; private set; }
        [JsonProperty]
        public string InternalName { get; private set; }
        [JsonIgnore]
        public PropertyType PropertyType { get; private set; }
        [JsonProperty]
        public PropertySyntax Syntax { get; private set; }
        public Property(string displayName, string internalName, PropertyType propertyType, PropertySyntax syntax)
        {
            DisplayName = displayName;
            InternalName = internalName;
            PropertyType = propertyType;
            Syntax = syntax;
        }

        public override string ToString()
        {
            // For an ActiveDirectory property named mail the text starts with "AD:mail(" and ends
            // with the syntax name; every other source is labeled "SP".
            return string.Format("{0}:{1}({2})", PropertyType == PropertyType.ActiveDirectory ? "AD" : "SP", InternalName, Syntax);
        }

        public bool Equals(Property other)
        {
            return (PropertyType == other.PropertyType) &&
                (InternalName.Equals(other.InternalName, StringComparison.InvariantCultureIgnoreCase));
        }

        public int CompareTo(Property other)
        {
            if (PropertyType != other.PropertyType)
                return PropertyType.CompareTo(other.PropertyType);
            else
                return string.Compare(InternalName, other.InternalName, StringComparison.InvariantCulture);
        }
    }
}
