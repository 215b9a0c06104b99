/*
 * Kinds of value a profile property can hold, and whether the property comes from Active Directory
 * or SharePoint.
 */
namespace BelreTia.BusinessCards
{
    public enum PropertySyntax
    {
        Bool, 
        Int, 
        Number, 
        DateTime, 
        String, 
        Url, 
        Email, 
        DN,
        User,
        Binary
    }

    public enum PropertyType
    {
        ActiveDirectory, 
        SharePoint
    }
}
