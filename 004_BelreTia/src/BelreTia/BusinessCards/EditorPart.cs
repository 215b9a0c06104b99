using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Editor shown in the tool pane; it loads its fields from the web part in SyncChanges and
    /// writes them back in ApplyChanges.
    /// </summary>
    internal class EditorPart : System.Web.UI.WebControls.WebParts.EditorPart
    {
        // We take editor controls template as a reference to SPControls.
        private const string ascxPath = @"~/_CONTROLTEMPLATES/HarePointBusinessCards/EditorPartControl.ascx";

        // Objects with which we will temporarily work before they would be written to the web-part
        private WebPart _webPart;
        private Layouts.EditorPartControl _editorControl;
        public AppSettings Settings;

        // Set title as it would be displayed to a user
        public EditorPart()
        {
            this.Title = "Business Cards";
        }

        public override bool ApplyChanges()
        {
            // The editor control is created in CreateChildControls, so it must exist before
            // ApplyChanges is called on it.
            EnsureChildControls();

            _webPart = WebPartToEdit as WebPart;

            // A false result means the control's input was rejected, and then nothing is written
            // to the web part.
            bool result = _editorControl.ApplyChanges();

            // OK button has been pressed...
            if (result)
            {
                // Settings is the object taken from the web part in SyncChanges, so the edits land
                // on that web part's configuration.
                Settings.Update(_webPart);
            }

            return result;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();

            // WebPartToEdit is cast with "as", so a part of another type gives null and the next
            // line throws.
            _webPart = WebPartToEdit as WebPart;                        
            Settings = _webPart.Settings;
        }

        protected override void CreateChildControls()
        {
            ToolPane parentPane = Zone as ToolPane;
            // Cancel must skip validation, or invalid input in the editor would block closing the
            // pane.
            parentPane.Cancel.CausesValidation = false;

            // The control is loaded from the .ascx at runtime; if that file's class is not
            // EditorPartControl the cast yields null.
            _editorControl = Page.LoadControl(ascxPath) as Layouts.EditorPartControl;
            Controls.Add(_editorControl);
        }
    }
}
