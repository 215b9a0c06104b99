<%@ Control Language="C#" Inherits="HarePoint.PasswordChanger.ChangePasswordWebPart.UserControl, HarePoint.PasswordChanger" %>
<asp:Table ID="tblMain" runat="server">
    <asp:TableRow><asp:TableCell>Login</asp:TableCell><asp:TableCell><asp:TextBox ID="txtLogin" runat="server" ReadOnly="true" /></asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell>Current password</asp:TableCell><asp:TableCell>
        <asp:TextBox ID="txtCurrentPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="currentPasswordValidator" runat="server" ControlToValidate="txtCurrentPassword" Text="Enter your current password." />
    </asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell>New password</asp:TableCell><asp:TableCell>
        <asp:TextBox ID="txtNewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="newPasswordValidator" runat="server" ControlToValidate="txtNewPassword" Text="Enter a new password." />
    </asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell>Confirm new password</asp:TableCell><asp:TableCell>
        <asp:TextBox ID="txtConfirmNewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="confirmNewPasswordValidator" runat="server" ControlToValidate="txtConfirmNewPassword" Text="Confirm the new password." />
        <asp:CompareValidator ID="comparePasswordsValidator" runat="server" ControlToValidate="txtConfirmNewPassword" ControlToCompare="txtNewPassword" Text="The passwords do not match." />
    </asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell /><asp:TableCell><asp:Button ID="cmdChange" runat="server" Text="Change" OnClick="cmdChange_Click" /></asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell ColumnSpan="2">
        <asp:Label ID="lblPasswordPolicies" runat="server" />
        <asp:Label ID="lblStatus" runat="server" ForeColor="Green" />
        <asp:Label ID="lblError" runat="server" ForeColor="Red" />
    </asp:TableCell></asp:TableRow>
</asp:Table>
<% if (!tblMain.Visible) { %><%= AccessDeniedMessage %><% } %>
<asp:HiddenField ID="hiddenFilterResult" runat="server" />
