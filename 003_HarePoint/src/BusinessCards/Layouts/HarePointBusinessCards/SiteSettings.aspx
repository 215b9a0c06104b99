<%@ Page Language="C#" Inherits="HarePoint.BusinessCards.Layouts.SiteSettings, HarePoint.BusinessCards" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="HarePoint" Namespace="HarePoint.Web.UI" Assembly="HarePoint.BusinessCards" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>HarePoint Business Cards Settings</title>
<SharePoint:ScriptLink runat="server" Name="sp.ui.dialog.js" />
<script type="text/javascript" src="/_layouts/imnrc.js"></script><script type="text/javascript" src="Template.js"></script><script type="text/javascript" src="Settings.js"></script>
</head>
<body>
<form runat="server">
<h1>HarePoint Business Cards Settings</h1>
<div id="variablesDiv" runat="server"></div>
<asp:Table runat="server">
<asp:TableRow><asp:TableCell><asp:CheckBox ID="chkInheritIncluded" runat="server" Text="Inherit included people and groups" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell ID="includedCell"><SharePoint:PeopleEditor ID="peIncluded" runat="server" /></asp:TableCell>
  <asp:TableCell ID="includedInheritedCell"><SharePoint:PeopleEditor ID="peIncludedInherited" runat="server" Enabled="false" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell><asp:CheckBox ID="chkInheritExcluded" runat="server" Text="Inherit excluded people and groups" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell ID="excludedCell"><SharePoint:PeopleEditor ID="peExcluded" runat="server" /></asp:TableCell>
  <asp:TableCell ID="excludedInheritedCell"><SharePoint:PeopleEditor ID="peExcludedInherited" runat="server" Enabled="false" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell><asp:CheckBox ID="chkInheritOnlineStatus" runat="server" Text="Inherit online status" />
  <asp:CheckBox ID="chkUseCommunicatorStatus" runat="server" Text="Use communicator status" />
  <asp:CheckBox ID="chkUseCommunicatorStatusInherited" runat="server" Text="Use communicator status" Enabled="false" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell><asp:CheckBox ID="chkInheritSort" runat="server" Text="Inherit sort" />
  <asp:DropDownList ID="lstSortKeys" runat="server" /><asp:DropDownList ID="lstSortKeysInherited" runat="server" Enabled="false" />
  <asp:RadioButton ID="radioSortAsc" runat="server" GroupName="sort" Text="Ascending" /><asp:RadioButton ID="radioSortDesc" runat="server" GroupName="sort" Text="Descending" />
  <asp:RadioButton ID="radioSortAscInherited" runat="server" GroupName="sortInherited" Text="Ascending" Enabled="false" /><asp:RadioButton ID="radioSortDescInherited" runat="server" GroupName="sortInherited" Text="Descending" Enabled="false" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell><asp:CheckBox ID="chkInheritTemplate" runat="server" Text="Inherit card template" /><asp:DropDownList ID="lstPatterns" runat="server" />
  <asp:Panel ID="htmlCardTemplatePanel" runat="server"><HarePoint:InputFormTextBoxWithTemplates ID="htmlCardTemplate" runat="server" TextMode="MultiLine" Rows="10" /></asp:Panel>
  <asp:Panel ID="htmlCardTemplateInheritedPanel" runat="server"><SharePoint:InputFormTextBox ID="htmlCardTemplateInherited" runat="server" TextMode="MultiLine" Rows="10" Enabled="false" /></asp:Panel>
  <div id="previewDiv" runat="server"></div></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell>Border <asp:DropDownList ID="lstBorderStyle" runat="server" /><asp:DropDownList ID="lstBorderStyleInherited" runat="server" Enabled="false" />
  <asp:DropDownList ID="lstBorderColor" runat="server" /><asp:DropDownList ID="lstBorderColorInherited" runat="server" Enabled="false" />
  width <asp:TextBox ID="txtBorderWidth" runat="server" Columns="3" /><asp:TextBox ID="txtBorderWidthInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="borderWidthValidator" runat="server" ControlToValidate="txtBorderWidth" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell>Card margin <asp:TextBox ID="txtCardMargin" runat="server" Columns="3" /><asp:TextBox ID="txtCardMarginInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="cardMarginValidator" runat="server" ControlToValidate="txtCardMargin" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" />
  padding <asp:TextBox ID="txtCardPadding" runat="server" Columns="3" /><asp:TextBox ID="txtCardPaddingInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="cardPaddingValidator" runat="server" ControlToValidate="txtCardPadding" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" />
  width <asp:TextBox ID="txtCardWidth" runat="server" Columns="3" /><asp:TextBox ID="txtCardWidthInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="cardWidthValidator" runat="server" ControlToValidate="txtCardWidth" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" />
  height <asp:TextBox ID="txtCardHeight" runat="server" Columns="3" /><asp:TextBox ID="txtCardHeightInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="cardHeightValidator" runat="server" ControlToValidate="txtCardHeight" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" /></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell>Photo width <asp:TextBox ID="txtPhotoWidth" runat="server" Columns="3" /><asp:TextBox ID="txtPhotoWidthInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="photoWidthValidator" runat="server" ControlToValidate="txtPhotoWidth" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" />
  height <asp:TextBox ID="txtPhotoHeight" runat="server" Columns="3" /><asp:TextBox ID="txtPhotoHeightInherited" runat="server" Columns="3" Enabled="false" />
  <asp:CustomValidator ID="photoHeightValidator" runat="server" ControlToValidate="txtPhotoHeight" ErrorMessage="A whole number" ClientValidationFunction="settingsWholeNumber" ValidateEmptyText="true" OnServerValidate="ValidateWholeNumber" /></asp:TableCell></asp:TableRow>
</asp:Table>
<asp:Button ID="cmdOK" runat="server" Text="OK" OnClick="cmdOK_Click" />
<asp:Button ID="cmdCancel" runat="server" Text="Cancel" OnClick="cmdCancel_Click" CausesValidation="false" />
</form>
</body>
</html>
