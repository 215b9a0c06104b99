<%@ Control Language="C#" Inherits="HarePoint.PasswordChanger.ExpirationWarningWebPart.UserControl, HarePoint.PasswordChanger" %>
<asp:Table ID="tblMain" runat="server">
    <asp:TableRow><asp:TableCell><asp:Label ID="lblTrial" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell><asp:Label ID="lblExpiration" runat="server" /></asp:TableCell></asp:TableRow>
    <asp:TableRow><asp:TableCell><asp:Label ID="lblCanChange" runat="server" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:HiddenField ID="hiddenFilterResult" runat="server" />
