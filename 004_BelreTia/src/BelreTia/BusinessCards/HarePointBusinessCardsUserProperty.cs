/*
 * A SharePoint choice field whose value names one user property, written as "AD:" or "SP:"
 * followed by a drop-down entry, and edited through HarePointBusinessCardsUserPropertyControl.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace BelreTia.BusinessCards
{
    public class HarePointBusinessCardsUserProperty : SPFieldChoice
    {
        public HarePointBusinessCardsUserProperty(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public HarePointBusinessCardsUserProperty(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }

        public override string DefaultValue
        {
            get
            {
                // Has the same shape as the control's Value output: "AD:" plus the entry text that
                // AddDropDownListItem builds for the common displayName attribute.
                return "AD:displayName(String)";
            }
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl control = new HarePointBusinessCardsUserPropertyControl();
                // Binds the new control to this field by its internal name.
                control.FieldName = this.InternalName;
                return control;
            }
        }
    }
}
