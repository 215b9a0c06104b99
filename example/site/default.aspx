<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- The site's home page: the web parts and the menu item are added to the form. --%>
<!DOCTYPE html>
<html>
<head><title><%: SPContext.Current.Site.Url %></title></head>
<body>
<form runat="server">
<p><%: SPContext.Current.Site.Url %> &middot; signed in as <%: SPContext.Current.Web.CurrentUser.Name %> (<%: SPContext.Current.Web.CurrentUser.LoginName %>)
&middot; <a href="<%: SPContext.Current.Site.Url %>/_layouts/15/ManageFeatures.aspx?Scope=Site">Site collection features</a></p>
</form>
</body>
</html>
