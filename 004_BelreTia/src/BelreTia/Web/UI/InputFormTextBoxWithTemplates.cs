/*
 * Extends the SharePoint input text box with a drop-down of insertable expressions built from a
 * comma-separated Templates string; when Templates is empty it behaves as the plain text box.
 * CreateChildControls builds the list and Render lays out the text box, the list and an optional
 * help link as rows of one table, so Render relies on the list having been built first.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace BelreTia.Web.UI
{
    public class InputFormTextBoxWithTemplates : InputFormTextBox
    {
        /// <summary>
        /// One per thread, as Random is not thread-safe, and only used to keep CSS class names and
        /// control IDs distinct on a page.
        /// </summary>
        [ThreadStatic]
        private static Random _idGenerator;
        private static Random IdGenerator { get { return _idGenerator ?? (_idGenerator = new Random()); } }
        public string Templates { get; set; }
        public string OnTemplateSelect { get; set; }        
        public string HelpUrl { get; set; }


        private DropDownList _templatesList;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            if (!string.IsNullOrEmpty(Templates))
            {
                // One generated class name goes on both the text box and the list and is passed to
                // insertTemplate in the onchange script, giving the client a shared marker for the
                // pair.
                var className = string.Format("harepoint-{0}", IdGenerator.Next());
                CssClass = CssClass + " " + className;

                _templatesList = new DropDownList
                                     {
                                         ID = string.Format("templateSelect{0}", IdGenerator.Next()),
                                         CssClass = "ms-input " + className
                                     };

                _templatesList.Attributes.Add("onchange", string.Format("insertTemplate('{0}'); {1}", className, OnTemplateSelect));
                // The first entry is a prompt; for Templates "Name,,Title" the items become
                // "[Insert expression...]", "[Name]" and "[Title]", as empty entries are dropped.
                _templatesList.Items.Add("[Insert expression...]");

                var templates = Templates.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var template in templates)
                {
                    _templatesList.Items.Add(string.Format("[{0}]", template));
                }
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            // Must match the test in CreateChildControls: with empty Templates no list exists, so
            // only the text box is rendered.
            if (string.IsNullOrEmpty(Templates))
            {
                base.Render(output);
                return;
            }

            output.RenderBeginTag(HtmlTextWriterTag.Table);
            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.RenderBeginTag(HtmlTextWriterTag.Td);
            
            base.Render(output);

            output.RenderEndTag();
            output.RenderEndTag();

            output.RenderBeginTag(HtmlTextWriterTag.Tr);
            output.RenderBeginTag(HtmlTextWriterTag.Td);

            _templatesList.RenderControl(output);

            output.RenderEndTag();
            output.RenderEndTag();

            if (!string.IsNullOrEmpty(HelpUrl))
            {
                output.RenderBeginTag(HtmlTextWriterTag.Tr);
                output.RenderBeginTag(HtmlTextWriterTag.Td);
                // hyperlink
                output.AddAttribute(HtmlTextWriterAttribute.Href, "#");
                output.AddAttribute(HtmlTextWriterAttribute.Onclick, string.Format("window.open('{0}', '', 'width=640,height=480,scrollbars=1'); return false;", HelpUrl));
                output.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "11px");
                output.RenderBeginTag(HtmlTextWriterTag.A);
                output.Write("Click for help about editing of templates.");
                output.RenderEndTag();

                output.RenderEndTag();
                output.RenderEndTag();
            }

            // Closes the table opened before the first row; each earlier pair of end tags closes
            // one cell and its row.
            output.RenderEndTag();
        }
    }
}
