<%@ Page Language="C#" Inherits="BelreTia.BusinessCards.Layouts.SiteCollectionSettings, BelreTia.BusinessCards" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="HarePoint" Namespace="BelreTia.Web.UI" Assembly="BelreTia.BusinessCards" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>HarePoint Business Cards Settings</title>
<script type="text/javascript" src="/_layouts/imnrc.js"></script><script type="text/javascript" src="Template.js"></script><script type="text/javascript" src="Settings.js"></script>
</head>
<body>
<form runat="server">
<h1>HarePoint Business Cards Settings: <asp:HyperLink ID="siteRootLink" runat="server" NavigateUrl="../../" /></h1>
<table>
<tr><td>Directory reader account</td><td><asp:TextBox ID="txtADUsername" runat="server" />
  <asp:TextBox ID="txtADPassword" runat="server" TextMode="Password" />
  <asp:CustomValidator ID="validatorCredentials" runat="server" OnServerValidate="ValidateCredentials" ErrorMessage="The account could not be checked against the directory." />
  <asp:Label ID="lblAccessDenied" runat="server" /></td></tr>
<tr><td>Included people and groups</td><td><SharePoint:PeopleEditor ID="peIncluded" runat="server" /><asp:Label ID="lblIncludedError" runat="server" /></td></tr>
<tr><td>Excluded people and groups</td><td><SharePoint:PeopleEditor ID="peExcluded" runat="server" /><asp:Label ID="lblExcludedError" runat="server" /></td></tr>
<tr><td>Online status</td><td><asp:Button ID="cmdToggleOnlineStatus" runat="server" OnClick="cmdToggleOnlineStatus_Click" CausesValidation="false" />
  <asp:CheckBox ID="chkUseCommunicatorStatus" runat="server" Text="Use communicator status" /></td></tr>
<tr><td>Sort by</td><td><asp:DropDownList ID="lstSortKeys" runat="server" />
  <asp:RadioButton ID="radioSortAsc" runat="server" GroupName="sort" Text="Ascending" />
  <asp:RadioButton ID="radioSortDesc" runat="server" GroupName="sort" Text="Descending" /></td></tr>
<tr><td>Card template</td><td><div id="variablesDiv" runat="server"></div><asp:DropDownList ID="lstPatterns" runat="server" />
  <HarePoint:InputFormTextBoxWithTemplates ID="htmlCardTemplate" runat="server" TextMode="MultiLine" Rows="10" Columns="80" />
  <div id="previewDiv" runat="server"></div></td></tr>
<tr><td>Border</td><td><asp:DropDownList ID="lstBorderStyle" runat="server" /><asp:DropDownList ID="lstBorderColor" runat="server" />
  width <asp:TextBox ID="txtBorderWidth" runat="server" Columns="3" /></td></tr>
<tr><td>Card</td><td>margin <asp:TextBox ID="txtCardMargin" runat="server" Columns="3" /> padding <asp:TextBox ID="txtCardPadding" runat="server" Columns="3" />
  width <asp:TextBox ID="txtCardWidth" runat="server" Columns="3" /> height <asp:TextBox ID="txtCardHeight" runat="server" Columns="3" /></td></tr>
<tr><td>Photo</td><td>width <asp:TextBox ID="txtPhotoWidth" runat="server" Columns="3" /> height <asp:TextBox ID="txtPhotoHeight" runat="server" Columns="3" />
  <asp:CustomValidator ID="validatorSizes" runat="server" OnServerValidate="ValidateSizes" ErrorMessage="The border width and the sizes are whole numbers." /></td></tr>
<tr><td>Properties</td><td><asp:Button ID="cmdEditProperties" runat="server" Text="Edit property list" CausesValidation="false" /><asp:Label ID="lblPropertiesError" runat="server" /></td></tr>
<tr><td>Licence</td><td><asp:Label ID="lblVersion" runat="server" /><br /><asp:Label ID="lblTrial" runat="server" /><br /><asp:Label ID="lblLicenseStatus" runat="server" /><br />
  <asp:TextBox ID="txtLicenseKeys" runat="server" TextMode="MultiLine" Rows="3" Columns="80" /><br /><asp:Label ID="lblLicenseChanges" runat="server" /></td></tr>
</table>
<asp:Button ID="cmdOK" runat="server" Text="OK" OnClick="cmdOK_Click" />
<asp:Button ID="cmdCancel" runat="server" Text="Cancel" OnClick="cmdCancel_Click" CausesValidation="false" />
</form>
</body>
</html>
