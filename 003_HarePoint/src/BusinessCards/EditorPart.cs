/*
 * Hosts a user control, loaded from the ascx template, as the editing UI for the business cards
 * web part in the tool pane. SyncChanges pulls the web part's Settings into this part.
 * ApplyChanges lets the control apply its input, then writes Settings back to the web part only
 * when that succeeds.
 */
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using WebPart = HarePoint.BusinessCards.WebPart;
namespace HarePoint.BusinessCards
{
    internal class EditorPart : System.Web.UI.WebControls.WebParts.EditorPart
    {
        private const string ascxPath = @"~/_CONTROLTEMPLATES/HarePointBusinessCards/EditorPartControl.ascx";
        private WebPart _webPart;
        private Layouts.EditorPartControl _editorControl;
        public AppSettings Settings;

        public EditorPart()
        {
            Title = "Business Cards";
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            _webPart = WebPartToEdit as WebPart;
            bool result = _editorControl.ApplyChanges();
            if (result)
                Settings.Update(_webPart);
            return result;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            _webPart = WebPartToEdit as WebPart;
            Settings = _webPart.Settings;
        }
        protected override void CreateChildControls()
        {
            var toolPane = Zone as Microsoft.SharePoint.WebPartPages.ToolPane;
            // Turning off validation on the tool pane's Cancel button lets the user cancel even
            // while the loaded control holds invalid input.
            toolPane.Cancel.CausesValidation = false;
            _editorControl = Page.LoadControl(ascxPath) as Layouts.EditorPartControl;

            Controls.Add(_editorControl);
        }
    }
}
