<%@ Page Language="C#" Inherits="HarePoint.PasswordChanger.Layouts.UserPage, HarePoint.PasswordChanger" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Change Password</title></head>
<body>
<form runat="server">
<asp:Panel ID="pnlMain" runat="server" />
</form>
</body>
</html>
