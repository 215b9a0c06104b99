namespace HarePoint.BusinessCards.Layouts
{
    public partial class EditorPartControl
    {
        protected global::System.Web.UI.WebControls.CheckBox chkInheritIncluded;
        protected global::System.Web.UI.WebControls.TableCell includedCell;
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor peIncluded;
        protected global::System.Web.UI.WebControls.TableCell includedInheritedCell;
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor peIncludedInherited;
        protected global::System.Web.UI.WebControls.CheckBox chkInheritExcluded;
        protected global::System.Web.UI.WebControls.TableCell excludedCell;
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor peExcluded;
        protected global::System.Web.UI.WebControls.TableCell excludedInheritedCell;
        protected global::Microsoft.SharePoint.WebControls.PeopleEditor peExcludedInherited;
        protected global::System.Web.UI.WebControls.CheckBox chkInheritOnlineStatus;
        protected global::System.Web.UI.WebControls.CheckBox chkUseCommunicatorStatus;
        protected global::System.Web.UI.WebControls.CheckBox chkUseCommunicatorStatusInherited;
        protected global::System.Web.UI.WebControls.CheckBox chkInheritSort;
        protected global::System.Web.UI.WebControls.DropDownList lstSortKeys;
        protected global::System.Web.UI.WebControls.DropDownList lstSortKeysInherited;
        protected global::System.Web.UI.WebControls.RadioButton radioSortAsc;
        protected global::System.Web.UI.WebControls.RadioButton radioSortAscInherited;
        protected global::System.Web.UI.WebControls.RadioButton radioSortDesc;
        protected global::System.Web.UI.WebControls.RadioButton radioSortDescInherited;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl variablesDiv;
        protected global::System.Web.UI.WebControls.CheckBox chkInheritTemplate;
        protected global::System.Web.UI.WebControls.DropDownList lstPatterns;
        protected global::System.Web.UI.WebControls.Panel htmlCardTemplatePanel;
        protected global::HarePoint.Web.UI.InputFormTextBoxWithTemplates htmlCardTemplate;
        protected global::System.Web.UI.WebControls.Panel htmlCardTemplateInheritedPanel;
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox htmlCardTemplateInherited;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl previewDiv;
        protected global::System.Web.UI.WebControls.DropDownList lstBorderStyle;
        protected global::System.Web.UI.WebControls.DropDownList lstBorderStyleInherited;
        protected global::System.Web.UI.WebControls.DropDownList lstBorderColor;
        protected global::System.Web.UI.WebControls.DropDownList lstBorderColorInherited;
        protected global::System.Web.UI.WebControls.TextBox txtBorderWidth;
        protected global::System.Web.UI.WebControls.TextBox txtBorderWidthInherited;
        protected global::System.Web.UI.WebControls.CustomValidator borderWidthValidator;
        protected global::System.Web.UI.WebControls.TextBox txtCardMargin;
        protected global::System.Web.UI.WebControls.TextBox txtCardMarginInherited;
        protected global::System.Web.UI.WebControls.CustomValidator cardMarginValidator;
        protected global::System.Web.UI.WebControls.TextBox txtCardPadding;
        protected global::System.Web.UI.WebControls.TextBox txtCardPaddingInherited;
        protected global::System.Web.UI.WebControls.CustomValidator cardPaddingValidator;
        protected global::System.Web.UI.WebControls.TextBox txtCardWidth;
        protected global::System.Web.UI.WebControls.TextBox txtCardWidthInherited;
        protected global::System.Web.UI.WebControls.CustomValidator cardWidthValidator;
        protected global::System.Web.UI.WebControls.TextBox txtCardHeight;
        protected global::System.Web.UI.WebControls.TextBox txtCardHeightInherited;
        protected global::System.Web.UI.WebControls.CustomValidator cardHeightValidator;
        protected global::System.Web.UI.WebControls.TextBox txtPhotoWidth;
        protected global::System.Web.UI.WebControls.TextBox txtPhotoWidthInherited;
        protected global::System.Web.UI.WebControls.CustomValidator photoWidthValidator;
        protected global::System.Web.UI.WebControls.TextBox txtPhotoHeight;
        protected global::System.Web.UI.WebControls.TextBox txtPhotoHeightInherited;
        protected global::System.Web.UI.WebControls.CustomValidator photoHeightValidator;
        protected global::System.Web.UI.WebControls.CheckBox chkDebugModeOn;
        protected global::System.Web.UI.WebControls.HiddenField hiddenPostbackDetector;
    }
}
