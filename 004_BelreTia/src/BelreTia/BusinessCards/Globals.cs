/*
 * Holds the fixed data the Business Cards code shares: the build version, the feature ids, the
 * property list names, the built-in AD and SharePoint property lists and the card templates.
 * SiteCollectionFeatureEventReceiver compares Version with the version stored in the site settings
 * to choose between an upgrade and a fresh setup. It also uses the feature ids to remove child
 * features and the list names to create or delete the property list.
 * HarePointBusinessCardsUserPropertyControl shows the two property arrays first in its drop-down
 * lists under "Common attributes" and keeps them out of the schema-derived "Advanced attributes".
 */
using System;
using System.Drawing;
using System.Web.UI.WebControls;
using HarePoint.BusinessCards;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Fields are readonly, but the contents of the arrays are not, so code that changes an element
    /// changes it for every caller in the process.
    /// </summary>
    internal static class Globals
    {
        /// <summary>
        /// On activation this is compared with the stored version. A stored "1.1.1000.0" is lower
        /// than 1.1.1171.838, so activation takes the upgrade path that keeps the existing
        /// settings. An equal or higher stored value resets them to defaults. Either way this value
        /// is then written back as the stored version.
        /// </summary>
        public static readonly Version Version = new Version("1.1.1171.838");

        public static readonly Guid SiteCollectionFeatureGuid = new Guid("66b760a4-7770-480f-9bc6-66fcd7736675");
        /// <summary>
        /// Removed from every web of the site collection when the site collection feature
        /// deactivates.
        /// </summary>
        public static readonly Guid SiteFeatureGuid = new Guid("a9c9f9f2-e677-47c0-a222-85c54866dad2");
        /// <summary>
        /// Removed from the site collection, if it is activated there, when the site collection
        /// feature deactivates.
        /// </summary>
        public static readonly Guid OnlineStatusFeatureGuid = new Guid("c1ee9639-6a42-46b7-b857-c077157638ac");
        public const string ProductTitle = "HarePoint Business Cards";
        public const string SolutionName = "HarePoint.BusinessCards.wsp";
        /// <summary>
        /// Looked up by name in the root web's list templates, so it must equal the template's
        /// title exactly.
        /// </summary>
        public const string PropertyListTemplate = "HarePoint Business Cards Property List Definition";
        /// <summary>
        /// Also the key for finding the list again with TryGetList, so lists created under a
        /// different title are not matched on upgrade or on deactivation.
        /// </summary>
        public const string PropertyListTitle = "HarePoint Business Cards Property List";
        public const string SamplePassword = "14EA9AD0-F0AF-4535-9C9C-9203CF901F6B";

        /// <summary>
        /// Built-in AD attributes, each given as a display name, an LDAP attribute name, a source
        /// and a syntax. They appear in the drop-down in this order under "Common attributes". mail
        /// and wWWHomePage each appear twice, once with a link syntax (Email or Url) and once as
        /// String. The drop-down text "name(syntax)" keeps the two apart, as "mail(Email)" and
        /// "mail(String)". The same array is passed to Difference so that these entries are kept
        /// out of "Advanced attributes".
        /// </summary>
        public static readonly Property[] CommonADProperties = new[]
            {
                new Property("AD Country/Region", "co", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Company", "company", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Department", "department", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Description", "description", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Display Name", "displayName", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Fax", "facsimileTelephoneNumber", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD First Name", "givenName", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Home", "homePhone", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Notes", "info", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Initials", "initials", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD IP Phone", "ipPhone", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD City", "l", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD E-Mail Link", "mail", PropertyType.ActiveDirectory, PropertySyntax.Email),
                new Property("AD E-Mail Text", "mail", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Manager", "manager", PropertyType.ActiveDirectory, PropertySyntax.DN),
                new Property("AD Mobile", "mobile", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD SIP Address", "msRTCSIP-PrimaryUserAddress", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Pager", "pager", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Office", "physicalDeliveryOfficeName", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Zip/Postal Code", "postalCode", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD P. O. Box", "postOfficeBox", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Last Name", "sn", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD State/Province", "st", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Street", "streetAddress", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Telephone", "telephoneNumber", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Photo", "thumbnailPhoto", PropertyType.ActiveDirectory, PropertySyntax.Binary),
                new Property("AD Title", "title", PropertyType.ActiveDirectory, PropertySyntax.String),
                new Property("AD Web Page Link", "wWWHomePage", PropertyType.ActiveDirectory, PropertySyntax.Url),
                new Property("AD Web Page Text", "wWWHomePage", PropertyType.ActiveDirectory, PropertySyntax.String)
            };
        /// <summary>
        /// SharePoint user info fields shown first under "Common attributes", with the same link
        /// and text pairing for EMail. HarePointOnlineStatus is the hidden DateTime field that
        /// OnlineStatusFeatureEventReceiver adds to the user info list, which is why its syntax
        /// here is DateTime. The entry is offered whether or not the site actually has that field,
        /// because this array is added without checking the site's fields.
        /// </summary>
        public static readonly Property[] CommonSPProperties = new[]
            {
                new Property("SP Department", "Department", PropertyType.SharePoint, PropertySyntax.String),
                new Property("SP E-Mail Link", "EMail", PropertyType.SharePoint, PropertySyntax.Email),
                new Property("SP E-Mail Text", "EMail", PropertyType.SharePoint, PropertySyntax.String),
                new Property("SP Online Status", "HarePointOnlineStatus", PropertyType.SharePoint, PropertySyntax.DateTime),
                new Property("SP Is Site Admin", "IsSiteAdmin", PropertyType.SharePoint, PropertySyntax.Bool),
                new Property("SP Job Title", "JobTitle", PropertyType.SharePoint, PropertySyntax.String),
                new Property("SP Mobile", "MobilePhone", PropertyType.SharePoint, PropertySyntax.String),
                new Property("SP About Me", "Notes", PropertyType.SharePoint, PropertySyntax.String),
                new Property("SP Photo", "Picture", PropertyType.SharePoint, PropertySyntax.Url),
                new Property("SP SIP Address", "SipAddress", PropertyType.SharePoint, PropertySyntax.String),
                new Property("SP Display Name", "Title", PropertyType.SharePoint, PropertySyntax.String)
            };
        /// <summary>
        /// Built-in card layouts. Each one is built from a name, an HTML body with bracketed
        /// placeholders, a BorderOptions and a SizeOptions. The bracketed names, such as [AD
        /// Display Name] or [SP Photo], are the display names used in the two arrays above. They
        /// are combined inside the markup with | and ?, as in [[AD Office] ? [...]]. Image paths
        /// point under /_layouts/images/HarePointBusinessCards/.
        /// </summary>
        public static readonly Template[] Patterns = new[]
            {
             new Template("Default"
                 , "<P style='FLOAT: left'>[[AD Photo] | [SP Photo] | [SP Default Photo]]</P><P>[SP Online Status]<B>[[AD Display Name] | [SP Display Name]]</B> </P>"
                 + "<P style='MARGIN-TOP: 3px; MARGIN-BOTTOM: 3px'><FONT color=gray>[[AD Department] | [SP Department] | [AD Title] | [SP Job Title]]</FONT></P>"
                 + "<P>[[AD Manager] ? [<I>Manager is [AD Manager]</I>]]</P>[SP About Me]<P></P><P>[[[AD Office] | [AD Telephone] | [AD Mobile] | [AD Web Page Text]] ? "
                 + "[<DIV style='PADDING-BOTTOM: 5px; BACKGROUND-COLOR: #ffcc00; MARGIN-TOP: 4px; PADDING-LEFT: 5px; PADDING-RIGHT: 5px; PADDING-TOP: 5px'>"
                 + "[[AD Office] ? [<STRONG>Office:</STRONG> [AD Office]<BR>]][[[AD Telephone] | [AD Mobile]] ? [<STRONG>Phone:</STRONG> [[AD Telephone] | [AD Mobile]]<BR>]]"
                 + "[[AD Web Page Text] ? [<STRONG>Web Page:</STRONG> [AD Web Page Link]]]</DIV>]]"
                 , new BorderOptions(BorderStyle.Solid, KnownColor.Black, 1)
                 , new SizeOptions(5, 5, 300, 300, 96, 96))
            , new Template("Contoso Business Card (no photo)"
                 , "<TABLE cellSpacing=0 cellPadding=0 width='100%' bgColor=#ffffff height='100%'><TBODY><TR><TD style='PADDING-TOP: 30px' vAlign=top width='45%' align=center>"
                 + "<IMG src='/_layouts/images/HarePointBusinessCards/contoso-logo.gif' width=135 height=71></TD><TD style='COLOR: #000' vAlign=top width='55%'><br><br>"
                 + "<SPAN style='FONT-SIZE: 1.5em; FONT-WEIGHT: bold'>[[AD Display Name] | [SP Display Name]]<BR></SPAN><SPAN style='FONT-SIZE: 1em'>"
                 + "[[AD Title] | [SP Job Title]]<BR><BR><BR>[[AD Street] ? [ [AD Street]<BR>]][[AD City] ? [ [AD City] [[AD State/Province] ? [ , [AD State/Province]]]<BR>]]"
                 + "[[[AD Telephone] | [AD Mobile]] ? [ [[AD Telephone] | [AD Mobile]]<BR>]][[AD Web Page Text] ? [ [AD Web Page Link] ]]</SPAN></TD></TR></TBODY></TABLE>"
                 , new BorderOptions(BorderStyle.Solid, KnownColor.Black, 1)
                 , new SizeOptions(5, 5, 350, 180, 96, 96))
            , new Template("Photo with description"
                 , "<TABLE cellSpacing=0 cellPadding=0 width='100%' bgColor=#ffffff height='100%' style=\"background-image:url('/_layouts/images/HarePointBusinessCards/harepoint-logo.png'); "
                 + "background-repeat:no-repeat; background-position:right bottom;\"><tr><td width=140 valign=bottom>[[AD Photo] | [SP Photo] | [SP Default Photo]]</td><td>&nbsp;</td>"
                 + "<td valign=top style='padding: 10px'><table border=0 cellSpacing=0 cellPadding=0><tr><td>[SP Online Status]</td><td style='FONT-SIZE: 1em'><B>[[AD Display Name] | [SP Display Name]]</B></td></tr>"
                 + "<tr><td style='FONT-SIZE: 1em'>&nbsp;</td><td style='FONT-SIZE: 1em'>[[AD Department] | [SP Department]]</td></tr></table>"
                 + "<br><br><SPAN style='FONT-SIZE: 0.8em'>[AD Description]</span></td></tr></table>"
                 , new BorderOptions(BorderStyle.Solid, KnownColor.LightGray, 1)
                 , new SizeOptions(5, 0, 340, 200, 140, 198))
             };
    }
}
