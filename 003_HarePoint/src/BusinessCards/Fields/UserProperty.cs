/*
 * Defines a choice-based list field whose value names one user attribute and its source, in the
 * form that UserPropertyControl reads and writes.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.BusinessCards.Fields
{
    public class UserProperty : SPFieldChoice
    {
        public UserProperty(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName) { }

        public UserProperty(SPFieldCollection fields, string fieldName, string displayName)
            : base(fields, fieldName, displayName) { }

        public override string DefaultValue
        {
            get
            {
                // Has the same AD:internalName(Syntax) shape that the control's Value produces,
                // and selects the directory display name.
                return "AD:displayName(String)";
            }
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl fieldControl = new UserPropertyControl();
                fieldControl.FieldName = this.InternalName;
                return fieldControl;
            }
        }
    }
}
