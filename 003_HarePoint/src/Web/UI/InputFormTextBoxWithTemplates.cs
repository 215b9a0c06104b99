/*
 * Extends SharePoint's InputFormTextBox. When Templates holds names, it renders a table with the
 * text box, a dropdown that offers each name as a bracketed expression, and an optional help link.
 * A random CSS class is put on both the text box and the dropdown, and passed to the client
 * function insertTemplate on change. Render depends on CreateChildControls having built
 * _templatesList first.
 */
using System;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.Web.UI
{
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    using WebTextBox = System.Web.UI.WebControls.TextBox;

    public class InputFormTextBoxWithTemplates : InputFormTextBox
    {
        // Random is not thread-safe, so each thread (each request being built) has its own.
        [ThreadStatic]
        private static Random _idGenerator;

        private static Random IdGenerator
        {
            get { return _idGenerator ?? (_idGenerator = new Random()); }
        }

        /// <summary>
        /// Never added to Controls, so it has no place in the control tree; Render writes it out by
        /// hand.
        /// </summary>
        private DropDownList _templatesList;

        /// <summary>
        /// Comma-separated expression names. Null or empty turns the extra UI off entirely.
        /// </summary>
        public string Templates
        {
            get;
            set;
        }

        public string OnTemplateSelect
        {
            get;
            set;
        }

        public string HelpUrl
        {
            get;
            set;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            if (Templates != null && Templates.Length > 0)
            {
                // For example "harepoint-12345", the class shared by the box and its dropdown.
                var cssClass = string.Format("harepoint-{0}", IdGenerator.Next());
                CssClass = string.Format("{0} {1}", CssClass, cssClass);

                // The random ID varies from request to request.
                _templatesList = new DropDownList
                    {
                        ID = string.Format("templateSelect{0}", IdGenerator.Next()),
                        CssClass = string.Format("ms-input {0}", cssClass)
                    };
                // The onchange script passes the shared class to insertTemplate, then runs
                // OnTemplateSelect; string.Format turns a null OnTemplateSelect into empty text.
                _templatesList.Attributes.Add("onchange", string.Format("insertTemplate('{0}'); {1}", cssClass, OnTemplateSelect));
                // The first option is only a prompt, so choosing an expression always changes the
                // selection.
                _templatesList.Items.Add("[Insert expression...]");
                // Empty pieces are dropped, so "A,,B" yields "[A]" and "[B]".
                var templates = Templates.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var template in templates)
                    _templatesList.Items.Add(string.Format("[{0}]", template));
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            // Without templates, this renders exactly like the base control.
            if (Templates == null || Templates.Length == 0)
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
            if (HelpUrl != null && HelpUrl.Length > 0)
            {
                output.RenderBeginTag(HtmlTextWriterTag.Tr);
                output.RenderBeginTag(HtmlTextWriterTag.Td);
                // AddAttribute applies to the next RenderBeginTag, so the attributes must be added
                // before the anchor tag is opened.
                output.AddAttribute(HtmlTextWriterAttribute.Href, "#");
                // The doubled braces are string.Format escapes for the object literal.
                output.AddAttribute(HtmlTextWriterAttribute.Onclick, string.Format("SP.UI.ModalDialog.showModalDialog({{ url: '{0}', width: 640, height: 480 }}); return false;", HelpUrl));
                output.RenderBeginTag(HtmlTextWriterTag.A);
                output.Write("Click for help about editing of templates.");
                output.RenderEndTag();
                output.RenderEndTag();
                output.RenderEndTag();
            }
            // Closes the table opened at the start.
            output.RenderEndTag();
        }
    }
}
