// Stand-in for SharePoint's list pages (a list's default view, /_layouts/ListForm.aspx?List=<id>, and its
// item form, &ID=<item>): the view lists the items with links to their forms; the form shows each visible
// field's control (its field type's FieldRenderingControl, a text box for the others) and Save stores
// their values in the item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.ApplicationPages
{
    public class ListFormPage : Page
    {
        protected PlaceHolder form;
        readonly Dictionary<string, Control> controls = new Dictionary<string, Control>();
        SPList list;
        SPListItem item;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            list = SPContext.Current.Web.Lists[new Guid(Request["List"])];
            form.Controls.Add(new LiteralControl("<h1>" + HttpUtility.HtmlEncode(list.Title) + "</h1>"));
            if (Request["ID"] == null)
            {
                foreach (SPListItem i in list.Items)
                    form.Controls.Add(new LiteralControl(string.Format("<p><a href=\"?List={0}&amp;ID={1}\">{2}</a></p>", list.ID, i.ID, HttpUtility.HtmlEncode(Convert.ToString(i["Title"] ?? i.ID)))));
                return;
            }
            item = list.GetItemByIdSelectedFields(int.Parse(Request["ID"]));
            foreach (SPField field in list.Fields.Where(f => !f.Hidden))
            {
                BaseFieldControl fieldControl = field.FieldRenderingControl;
                Control control = (Control)fieldControl ?? new TextBox { Text = Convert.ToString(item[field.InternalName]) };
                if (fieldControl != null) fieldControl.ListItem = item;
                control.ID = "field_" + field.InternalName;
                form.Controls.Add(new LiteralControl("<p>" + HttpUtility.HtmlEncode(field.Title) + "<br />"));
                form.Controls.Add(control);
                controls[field.InternalName] = control;
            }
            Button save = new Button { ID = "save", Text = "Save" };
            save.Click += Save;
            form.Controls.Add(save);
        }

        void Save(object sender, EventArgs e)
        {
            foreach (var c in controls)
                if (c.Value is BaseFieldControl) ((BaseFieldControl)c.Value).UpdateFieldValueInItem();
                else item[c.Key] = ((TextBox)c.Value).Text;
            item.Update();
            Response.Redirect(Request.RawUrl.Split('?')[0] + "?List=" + list.ID);
        }
    }
}
