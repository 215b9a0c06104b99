// Stand-in for SharePoint's field controls (Microsoft.SharePoint.WebControls): a field control
// shows the control template its DefaultTemplateName names (a RenderingTemplate in one of the
// .ascx files under /_controltemplates/) and edits the value of its field in the list item.
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    [ParseChildren(true)]
    public class RenderingTemplate : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(TemplateContainer))]
        public ITemplate Template { get; set; }
    }

    public class TemplateContainer : Control, INamingContainer { }

    public class BaseFieldControl : WebControl, INamingContainer
    {
        public string FieldName { get; set; }

        /// <summary>The item whose field the control edits.</summary>
        public SPListItem ListItem { get; set; }

        protected virtual string DefaultTemplateName { get { return null; } }

        protected TemplateContainer TemplateContainer { get; private set; }

        public virtual object Value { get; set; }

        public virtual object ItemFieldValue
        {
            get { return ListItem[FieldName]; }
            set { ListItem[FieldName] = value; }
        }

        /// <summary>Puts the template into the template container.</summary>
        protected override void CreateChildControls()
        {
            TemplateContainer = new TemplateContainer();
            foreach (string file in Directory.GetFiles(Page.Server.MapPath("~/_controltemplates"), "*.ascx"))
            {
                RenderingTemplate template = Page.LoadControl("~/_controltemplates/" + Path.GetFileName(file)).Controls.OfType<RenderingTemplate>()
                    .FirstOrDefault(t => t.ID == DefaultTemplateName);
                if (template != null)
                {
                    template.Template.InstantiateIn(TemplateContainer);
                    break;
                }
            }
            Controls.Add(TemplateContainer);
        }

        /// <summary>A first request shows the item's value.</summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack) Value = ItemFieldValue;
        }

        /// <summary>Stores the control's value in the item (the item's form calls it before Update).</summary>
        public void UpdateFieldValueInItem() { ItemFieldValue = Value; }
    }
}
