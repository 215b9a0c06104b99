<%@ Page Language="C#" Inherits="HarePoint.PasswordChanger.Layouts.SettingsPage, HarePoint.PasswordChanger" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Password Change Settings</title></head>
<body>
<SharePoint:ScriptLink runat="server" Name="sp.ui.dialog.js" />
<script type="text/javascript">
    function viewLogList(url) {
        SP.UI.ModalDialog.showModalDialog({ url: url, title: 'Log' });
        return false;
    }
    // Opens the e-mail settings page; the values it hands back are shown in place of the old ones.
    function editEmailSettings(type) {
        SP.UI.ModalDialog.showModalDialog({ url: 'EmailSettingsPage.aspx?requestType=' + type, title: type, dialogReturnValueCallback: function (result, s) {
            if (result != SP.UI.DialogResult.OK) return;
            document.getElementById('lblSubject' + type).innerHTML = '<b>Subject:</b>&nbsp;' + s.subject;
            document.getElementById('lblMessage' + type).innerHTML = s.sendInHtml ? s.message : s.message.replace(/\n/g, '<br />');
            document.getElementById('lblCarbonCopyEmails' + type).innerHTML = s.carbonCopyType == 'None' ? '' : '<b>' + s.carbonCopyType + ':</b>&nbsp;' + s.adminEmails;
        } });
        return false;
    }
</script>
<form runat="server">
<h1>Password Change Settings</h1>
<p><asp:Label ID="lblVersion" runat="server" /> <asp:Label ID="lblTrialStatus" runat="server" /> <asp:Label ID="lblLicenseStatus" runat="server" /></p>

<h2>Directory account</h2>
<p>User name: <asp:TextBox ID="txtADUsername" runat="server" /> Password: <asp:TextBox ID="txtADPassword" runat="server" TextMode="Password" />
    <asp:CustomValidator runat="server" OnServerValidate="ValidateCredentials" ForeColor="Red" /></p>
<p><asp:CheckBox ID="chkDoNotSearchInAD" runat="server" Text="Local machine accounts only (do not search the directory)" /></p>

<h2>Pop-up and password policies</h2>
<p>Pop-up title: <asp:TextBox ID="txtPopupTitle" runat="server" /></p>
<p><asp:CheckBox ID="chkGeneratePolicies" runat="server" Text="Generate the password policies from the directory" /></p>
<p>Password policies:<br /><SharePoint:InputFormTextBox ID="htmlPasswordPolicies" runat="server" TextMode="MultiLine" Rows="4" Columns="80" RichText="true" /></p>

<h2>Expiration notification</h2>
<p><asp:CheckBox ID="chkEnableNotification" runat="server" Text="Enabled" /> <asp:CheckBox ID="chkOptionalNotification" runat="server" Text="Optional" /></p>
<p>First, days before: <asp:TextBox ID="txtFirstNotification" runat="server" Columns="4" />
    Second: <asp:TextBox ID="txtSecondNotification" runat="server" Columns="4" />
    Every day from: <asp:TextBox ID="txtEverydayNotification" runat="server" Columns="4" /></p>
<p><asp:Label ID="lblSubjectNotification" runat="server" /><br /><asp:Label ID="lblMessageNotification" runat="server" /><br />
    <asp:Label ID="lblCarbonCopyEmailsNotification" runat="server" /><br /><a href="#" onclick="return editEmailSettings('Notification')">Edit</a></p>

<h2>Change confirmation</h2>
<p><asp:CheckBox ID="chkEnableConfirmation" runat="server" Text="Enabled" /></p>
<p><asp:Label ID="lblSubjectConfirmation" runat="server" /><br /><asp:Label ID="lblMessageConfirmation" runat="server" /><br />
    <asp:Label ID="lblCarbonCopyEmailsConfirmation" runat="server" /><br /><a href="#" onclick="return editEmailSettings('Confirmation')">Edit</a></p>
<p>Workflow to start on a change: <asp:DropDownList ID="lstWorkflow" runat="server" /></p>

<h2>Menu item</h2>
<p><asp:RadioButton ID="radioPersonalActionDefaultUrl" runat="server" GroupName="action" Text="Default" />
    <asp:RadioButton ID="radioPersonalActionRelativeUrl" runat="server" GroupName="action" Text="Relative URL" />
    <asp:RadioButton ID="radioPersonalActionAbsoluteUrl" runat="server" GroupName="action" Text="Absolute URL" />
    <asp:TextBox ID="txtPersonalActionUrl" runat="server" /></p>
<p><asp:Button ID="cmdShowHideIcon" runat="server" OnClick="ShowOrHideIconInMenu" CausesValidation="false" /></p>

<h2>User filter</h2>
<p><asp:RadioButton ID="radioIncludeFilter" runat="server" GroupName="filter" Text="Only these users" />
    <asp:RadioButton ID="radioExcludeFilter" runat="server" GroupName="filter" Text="All users except" />
    <SharePoint:PeopleEditor ID="usersEditor" runat="server" Columns="60" />
    <asp:CustomValidator runat="server" OnServerValidate="ValidateFilter" ForeColor="Red" Text="A directory group can be used only when a directory account is set." /></p>

<h2>Log</h2>
<p><asp:CheckBox ID="chkEnableLogs" runat="server" Text="Enabled" />
    Keep <asp:TextBox ID="txtLogEntryMaxCount" runat="server" Columns="6" /> entries, at most <asp:TextBox ID="txtLogEntryMaxAge" runat="server" Columns="4" /> days</p>
<p>Summary: <asp:RadioButton ID="radioLogSummaryNever" runat="server" GroupName="summary" Text="Never" />
    <asp:RadioButton ID="radioLogSummaryDaily" runat="server" GroupName="summary" Text="Daily" />
    <asp:RadioButton ID="radioLogSummaryWeekly" runat="server" GroupName="summary" Text="Weekly" />
    <asp:RadioButton ID="radioLogSummaryMonthly" runat="server" GroupName="summary" Text="Monthly" />
    to <asp:TextBox ID="txtLogSummaryMail" runat="server" Columns="60" /></p>
<p><asp:Button ID="cmdViewLogs" runat="server" Text="View log" /> <asp:Label ID="lblLogsError" runat="server" ForeColor="Red" /></p>

<h2>SMTP server</h2>
<p><asp:CheckBox ID="chkEnableCustomSMTP" runat="server" Text="Use this server (otherwise the farm's outgoing mail server)" /></p>
<p>Server: <asp:TextBox ID="txtSMTPDomainName" runat="server" /> Port: <asp:TextBox ID="txtSMTPPort" runat="server" Columns="5" />
    <asp:CheckBox ID="chkSMTPEnableSSLConnection" runat="server" Text="SSL" /></p>
<p>Sender name: <asp:TextBox ID="txtSMTPSenderDisplayName" runat="server" /> Sender address: <asp:TextBox ID="txtSMTPSenderAddress" runat="server" />
    Reply to: <asp:TextBox ID="txtSMTPReplyToAddress" runat="server" /></p>
<p><asp:RadioButton ID="radioSMTPDefaultCredentials" runat="server" GroupName="smtp" Text="Default credentials" />
    <asp:RadioButton ID="radioSMTPCustomCredentials" runat="server" GroupName="smtp" Text="User name" />
    <asp:TextBox ID="txtSMTPUserName" runat="server" /> Password: <asp:TextBox ID="txtSMTPPassword" runat="server" TextMode="Password" /></p>
<p><asp:Button ID="cmdSendTestEmail" runat="server" Text="Send a test message" OnClick="cmdSendTestEmail_Click" CausesValidation="false" /> <asp:Label ID="lblSendingResult" runat="server" /></p>

<h2>Other</h2>
<p><asp:CheckBox ID="chkDisableDebug" runat="server" Text="Do not write debug messages to the event log" /></p>
<p><asp:CheckBox ID="customizeAccessDenied" runat="server" Text="Custom access denied message:" /><br />
    <SharePoint:InputFormTextBox ID="accessDeniedHtml" runat="server" TextMode="MultiLine" Rows="3" Columns="80" RichText="true" /></p>
<p>License keys: <asp:TextBox ID="txtLicenseKeys" runat="server" Columns="80" /><br /><asp:Label ID="lblChangesOfLicense" runat="server" /></p>

<p><asp:Button ID="cmdSave" runat="server" Text="Save" OnClick="cmdSave_Click" />
    <asp:Button ID="cmdCancel" runat="server" Text="Cancel" OnClick="cmdCancel_Click" CausesValidation="false" /></p>
</form>
</body>
</html>
