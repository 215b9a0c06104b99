// Stand-in for SharePoint's delegate control (Microsoft.SharePoint.WebControls.DelegateControl): it
// holds the controls that the features active on the site collection register for its ControlId
// (their Control elements: ControlClass in ControlAssembly), lowest Sequence first.
using System;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebControls
{
    public class DelegateControl : Control
    {
        public string ControlId { get; set; }

        protected override void CreateChildControls()
        {
            foreach (XElement control in SPFeatureDefinition.All().Where(d => SPContext.Current.Site.Features[d.Id] != null).SelectMany(d => d.Elements("Control"))
                .Where(c => (string)c.Attribute("Id") == ControlId).OrderBy(c => (int?)c.Attribute("Sequence") ?? 0))
                Controls.Add((Control)Activator.CreateInstance(Type.GetType((string)control.Attribute("ControlClass") + ", " + (string)control.Attribute("ControlAssembly"), true)));
        }
    }
}
