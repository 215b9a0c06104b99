// Stands in for SharePoint's on-demand script loader and dialog script (SP.SOD, SP.UI.ModalDialog):
// the scripts are all loaded already, and a dialog is a browser window whose page closes it with
// commonModalDialogClose, which hands the result and value to the opener's dialogReturnValueCallback.
var SP = window.SP || {};
SP.SOD = { executeFunc: function (file, type, fn) { fn(); } };
SP.UI = SP.UI || {};
SP.UI.DialogResult = { invalid: -1, cancel: 0, OK: 1 };
SP.UI.ModalDialog = {
    showModalDialog: function (options) {
        SP.UI.ModalDialog.callback = options.dialogReturnValueCallback;
        return window.open(options.url, '_blank', 'width=' + (options.width || 800) + ',height=' + (options.height || 600));
    },
    commonModalDialogClose: function (result, value) {
        var opener = window.opener && window.opener.SP && window.opener.SP.UI.ModalDialog;
        if (opener && opener.callback) opener.callback(result, value);
        window.close();
    }
};
