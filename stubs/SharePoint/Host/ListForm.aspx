<%@ Page Language="C#" Inherits="Microsoft.SharePoint.ApplicationPages.ListFormPage, Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>List</title></head>
<body>
<form runat="server"><asp:PlaceHolder ID="form" runat="server" /></form>
<p><a href="../../">Home</a></p>
</body>
</html>
