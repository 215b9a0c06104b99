<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="HarePoint" Namespace="HarePoint.Web.UI" Assembly="HarePoint.BusinessCards" %>
<SharePoint:RenderingTemplate ID="HarePointBusinessCardsUserPropertyRenderingTemplate" runat="server">
  <Template>
    <script type="text/javascript" src="/_layouts/HarePointBusinessCards/Settings.js"></script>
    <asp:RadioButton ID="radioAD" runat="server" GroupName="source" Text="Active Directory" />
    <asp:RadioButton ID="radioSP" runat="server" GroupName="source" Text="SharePoint" /><br />
    <HarePoint:DropDownListWithGroups ID="listAD" runat="server" />
    <HarePoint:DropDownListWithGroups ID="listSP" runat="server" />
  </Template>
</SharePoint:RenderingTemplate>
