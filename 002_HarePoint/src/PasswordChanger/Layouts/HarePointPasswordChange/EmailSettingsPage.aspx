<%@ Page Language="C#" Inherits="HarePoint.PasswordChanger.Layouts.EmailSettingsPage, HarePoint.PasswordChanger" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>E-mail Settings</title></head>
<body>
<SharePoint:ScriptLink ID="ScriptLink1" runat="server" Name="sp.ui.dialog.js" />
<form runat="server">
<p>Send to:
    <asp:RadioButton ID="radioInheritedFilter" runat="server" GroupName="filter" Text="the users of the site's filter" />
    <asp:RadioButton ID="radioExcludeFilter" runat="server" GroupName="filter" Text="all users except" />
    <SharePoint:PeopleEditor ID="userFilter" runat="server" />
    <asp:CustomValidator ID="CustomValidator1" runat="server" OnServerValidate="ValidateFilter" ForeColor="Red"
        Text="A directory group can be excluded only when a directory account is set in the settings." /></p>
<p>Subject: <asp:TextBox ID="txtSubject" runat="server" Columns="80" /></p>
<p>Message (plain text):<br /><asp:TextBox ID="txtMessage" runat="server" TextMode="MultiLine" Rows="8" Columns="80" /></p>
<p>Message (HTML):<br /><SharePoint:InputFormTextBox ID="htmlMessage" runat="server" TextMode="MultiLine" Rows="8" Columns="80" RichText="true" /></p>
<p><asp:CheckBox ID="chkHTML" runat="server" Text="Send the HTML message" /></p>
<p><asp:CheckBox ID="chkCCorBCC" runat="server" Text="Send a copy" />
    <asp:RadioButton ID="radioCC" runat="server" GroupName="cc" Text="CC" />
    <asp:RadioButton ID="radioBCC" runat="server" GroupName="cc" Text="BCC" />
    to <asp:TextBox ID="txtAdminEmails" runat="server" Columns="60" /></p>
<p><asp:Button ID="cmdOK" runat="server" Text="OK" OnClick="cmdOK_Click" /></p>
</form>
</body>
</html>
