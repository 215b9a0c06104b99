<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="ChangePassword" Namespace="HarePoint.PasswordChanger.ChangePasswordWebPart" Assembly="HarePoint.PasswordChanger" %>
<%@ Register TagPrefix="ExpirationWarning" Namespace="HarePoint.PasswordChanger.ExpirationWarningWebPart" Assembly="HarePoint.PasswordChanger" %>
<%-- The site's home page: the web parts and the menu item are added to the form. --%>
<!DOCTYPE html>
<html>
<head><SharePoint:DelegateControl runat="server" ControlId="AdditionalPageHead" /><title><%: SPContext.Current.Site.Url %></title><script type="text/javascript" src="/_layouts/sp.ui.dialog.js"></script><script type="text/javascript" src="/_layouts/imnrc.js"></script></head>
<body>
<form runat="server">
<p><%: SPContext.Current.Site.Url %> &middot; signed in as <%: SPContext.Current.Web.CurrentUser.Name %> (<%: SPContext.Current.Web.CurrentUser.LoginName %>)
&middot; <a href="<%: SPContext.Current.Site.Url %>/_layouts/15/ManageFeatures.aspx?Scope=Site">Site collection features</a></p>
<%-- The user menu's personal actions, from the active features. --%>
<p><SharePoint:DelegateControl runat="server" ControlId="PersonalActions" /></p>
<WebPartPages:WebPartZone runat="server" ID="Main">
<ExpirationWarning:WebPart runat="server" ID="ExpirationWarning" />
<ChangePassword:WebPart runat="server" ID="ChangePassword" />
</WebPartPages:WebPartZone>
<%-- The business cards web part of 004 when it is deployed (003's names System.Web's web part manager, which Mono lacks). --%>
<script runat="server">
void Page_Init(object sender, EventArgs e)
{
    Type cards = Type.GetType("BelreTia.BusinessCards.WebPart, BelreTia.BusinessCards");
    if (cards != null) { Control part = (Control)Activator.CreateInstance(cards); part.ID = "BusinessCards"; Main.Controls.Add(part); }
}
</script>
</form>
</body>
</html>
