<%@ Page Language="C#" Inherits="Microsoft.SharePoint.ApplicationPages.ManageFeaturesPage, Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head><title>Site Collection Features</title></head>
<body>
<h1>Site Collection Features: <%: Site.Url %></h1>
<form method="post">
<table>
<% foreach (var d in Definitions) { bool active = IsActive(d.Id); %>
<tr><td><%: d.DisplayName %></td><td><%: d.Id %></td><td><%: active ? "Active" : "" %></td>
<td><button name="<%= active ? "deactivate" : "activate" %>" value="<%= d.Id %>"><%= active ? "Deactivate" : "Activate" %></button></td></tr>
<% } %>
</table>
</form>
<p><a href="../../">Home</a></p>
</body>
</html>
