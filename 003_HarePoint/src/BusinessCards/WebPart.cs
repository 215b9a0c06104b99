using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using HarePoint.Licensing;
using Image = System.Web.UI.WebControls.Image;
using Newtonsoft.Json;
using HarePoint.Extensions;

namespace HarePoint.BusinessCards
{
    /// <summary>
    /// SharePoint web part that outputs visitting cards of specified users
    /// </summary>
    [ToolboxItem(false)]
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Instance of AppSettings that contains all settings 
        /// </summary>
        public AppSettings Settings;

        /// <summary>
        /// Gets or sets serialized web part settings in string format
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public string WebPartSettings { get; set; }

        /// <summary>
        /// Image that is shown while data is loading
        /// </summary>
        private Image _loadingAnimation;

        /// <summary>
        /// Label that is shown while data is loading
        /// </summary>
        private Label _loadingStatus;

        /// <summary>
        /// div element where output log is stored
        /// </summary>
        private Panel _log;

        /// <summary>
        /// div element where business cards are stored
        /// </summary>
        private Panel _businessCards;

        /// <summary>
        /// Called back when web part is initialized
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnInit(EventArgs e)
        {
            // Settings must be restored first, because RenderContents reads Settings and its
            // license information.
            Settings = AppSettings.Restore(this);

            // Scripts are added to the page header in this order so that jQuery and json2 load
            // before the scripts that follow, and all of them before the inline script that
            // RenderContents writes.
            Page.Header.Controls.Add(new ScriptLink { Name = "/_layouts/HarePointBusinessCards/jQuery/js/jquery-1.7.1.min.js", Localizable = false, OnDemand = false });
            Page.Header.Controls.Add(new ScriptLink { Name = "/_layouts/HarePointBusinessCards/zoomer/zoomer.js", Localizable = false, OnDemand = false });
            Page.Header.Controls.Add(new ScriptLink { Name = "/_layouts/HarePointBusinessCards/json/json2.js", Localizable = false, OnDemand = false });
            Page.Header.Controls.Add(new ScriptLink { Name = "/_layouts/HarePointBusinessCards/Template.js", Localizable = false, OnDemand = false });
            Page.Header.Controls.Add(new ScriptLink { Name = "/_layouts/HarePointBusinessCards/UserSearcher.js", Localizable = false, OnDemand = false });
            Page.Header.Controls.Add(new ScriptLink { Name = "/_layouts/HarePointBusinessCards/WebPart.js", Localizable = false, OnDemand = false });
            
            // The loading panel is shown until the client search succeeds; its animation and
            // status label are hidden only in the success callback, so they stay visible if the
            // search fails.
            var loadingPanel = new HtmlGenericControl("center");
            Table loadingTable = new Table { HorizontalAlign = HorizontalAlign.Center };

            TableRow loadingTableRow1 = new TableRow();
            TableCell loadingTableCell1 = new TableCell();
            _loadingAnimation = new Image { ID = "loadingAnimation", ImageUrl = "/_layouts/images/HarePointBusinessCards/loading.gif"};
            loadingTableCell1.Controls.Add(_loadingAnimation);
            loadingTableRow1.Cells.Add(loadingTableCell1);
            loadingTable.Rows.Add(loadingTableRow1);

            TableRow loadingTableRow2 = new TableRow();
            TableCell loadingTableCell2 = new TableCell();
            _loadingStatus = new Label { ID = "loadingStatus", Text = "Loading..."};
            loadingTableCell2.Controls.Add(_loadingStatus);
            loadingTableRow2.Cells.Add(loadingTableCell2);
            loadingTable.Rows.Add(loadingTableRow2);
            
            loadingPanel.Controls.Add(loadingTable);

            Controls.Add(loadingPanel);

            Table table = new Table();
            TableRow tableRow1 = new TableRow();
            TableCell tableCell1 = new TableCell();
            // This log panel receives messages only when debug mode is on; otherwise the script
            // passes undefined as the logger.
            _log = new Panel { ID = "log", CssClass = "ms-descriptiontext" };
            tableCell1.Controls.Add(_log);
            tableRow1.Cells.Add(tableCell1);
            table.Rows.Add(tableRow1);

            TableRow tableRow2 = new TableRow();
            TableCell tableCell2 = new TableCell();
            // The client script finds this panel by its ClientID and replaces its HTML with the
            // rendered cards, so the ID must stay unique within the part.
            _businessCards = new Panel { ID = "businessCards"};
            tableCell2.Controls.Add(_businessCards);
            tableRow2.Cells.Add(tableCell2);
            table.Rows.Add(tableRow2);
            
            Controls.Add(table);
        }

        /// <summary>
        /// Renders the web part's content inside its parent tag
        /// </summary>
        /// <param name="writer">An instance of the <see cref="T:System.Web.UI.HtmlTextWriter"/> class. This class library encapsulates output to the client.</param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The license check comes before the design-mode check, so an unlicensed part shows
            // only the expiry message even while the page is being designed.
            if (!Settings.LicenseInfo.Licensed)
            {
                writer.WriteLine("<span style='color: red'>Trial version of HarePoint Business Cards is expired. You can buy this web part on</span> <a href='http://harepoint.com'>harepoint.com</a>");
                return;
            }

            // In page design mode nothing but this notice is written, so no style or script block
            // reaches the page and no cards are loaded.
            if (WebPartManager.DisplayMode.AllowPageDesign)
            {
                writer.WriteLine("<span style='color: red'>In design mode profiles are not visible.</span>");
                return;
            }

            // Writes the child controls built in OnInit, so the loading panel and the log and card
            // panels exist before the script below looks them up by client id.
            base.RenderContents(writer);

            // Card size, border, margin, padding and photo limits come from the current card
            // template. For example, a width of 200 and a height of 120 give "width: 200px;
            // height: 120px;".
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.RenderBeginTag(HtmlTextWriterTag.Style);
            // The same doubled-brace rule applies to the CSS; a single brace here makes
            // string.Format throw a FormatException at render time.
            writer.WriteLine(
                  @".harepoint-business-card 
                  {{
                      width: {0}px;
                      height: {1}px;
                      display: inline;
                      float: left;
                      border-style: {2};
                      border-color: {3};
                      border-width: {4}px;
                      margin: {5}px;
                      padding: {6}px;
                      overflow: auto;
                  }}
                  
                  .harepoint-business-card-picture
                  {{
                      max-width: {7}px;
                      max-height: {8}px;
                  }}",
                  Settings.ActualCardTemplate.Size.CardSize.Width,
                  Settings.ActualCardTemplate.Size.CardSize.Height,
                  Settings.ActualCardTemplate.Border.Style.ToString().ToLower(),
                  Settings.ActualCardTemplate.Border.Color.ToHexRgbString(),
                  Settings.ActualCardTemplate.Border.Width,
                  Settings.ActualCardTemplate.Size.CardMargin,
                  Settings.ActualCardTemplate.Size.CardPadding,
                  Settings.ActualCardTemplate.Size.PhotoSize.Width,
                  Settings.ActualCardTemplate.Size.PhotoSize.Height);
            writer.RenderEndTag();

            // The include and exclude lists are serialized with JsonConvert, so names with quotes
            // or backslashes become valid JavaScript literals; single users are lower-cased and
            // group names keep their case. The site URL is inserted between single quotes without
            // such escaping.
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            // Each {n} is filled by string.Format, so literal braces in the script are doubled; a
            // new placeholder index must match the argument order below, where {16} is last (the
            // site URL).
            writer.WriteLine(
                @"var $jq = jQuery.noConflict(true);  
                    $jq(document).ready(function () {{
                    var includeUsers = {0};
                    var excludeUsers = {1};
                    var sortKey = {2};
                    var ascendingSort = {3};
                    var template = new Template({4} + '[[' + sortKey + '] ? []]', {5}, {6});
                    var userSearcher = new UserSearcher('{16}', new UserFilter(includeUsers.slice(), {7}, includeUsers.slice(), {8}), new UserFilter(excludeUsers.slice(), {9}, excludeUsers.slice(), {10}), template.usedADProperties, template.usedSPProperties);
                    userSearcher.search(function () {{
                        $jq('#{11}').html(getCardsString(template, userSearcher.users, sortKey, ascendingSort){12});
                        $jq('#{13}, #{14}').hide();
                        zoomer.addZoomCollection($jq('#{11} img.zoom'));
                    }},
                    function () {{
                        $jq('#{11}').html(getCardsString(template, userSearcher.users, sortKey, ascendingSort).replace(/IMNRC/g, ''));
                    }},
                    1000,
                    {15});
                }});",
                JsonConvert.SerializeObject(Settings.ActualIncludedList.Where(x => x.UnitType == UserUnitType.User).Select(x => x.Name.ToLower())),
                JsonConvert.SerializeObject(Settings.ActualExcludedList.Where(x => x.UnitType == UserUnitType.User).Select(x => x.Name.ToLower())),
                JsonConvert.SerializeObject(Settings.ActualSortOptions.Key),
                Settings.ActualSortOptions.Direction == SortDirection.Ascending ? "true" : "false",
                JsonConvert.SerializeObject(Settings.ActualCardTemplate.Text),
                JsonConvert.SerializeObject(Settings.ADProperties.ToDictionary(x => x.DisplayName)),
                JsonConvert.SerializeObject(Settings.SPProperties.ToDictionary(x => x.DisplayName)),
                JsonConvert.SerializeObject(Settings.ActualIncludedList.Where(x => x.UnitType == UserUnitType.DistributionList || x.UnitType == UserUnitType.SecurityGroup).Select(x => x.Name)),
                JsonConvert.SerializeObject(Settings.ActualIncludedList.Where(x => x.UnitType == UserUnitType.SharePointGroup).Select(x => x.Name)),
                JsonConvert.SerializeObject(Settings.ActualExcludedList.Where(x => x.UnitType == UserUnitType.DistributionList || x.UnitType == UserUnitType.SecurityGroup).Select(x => x.Name)),
                JsonConvert.SerializeObject(Settings.ActualExcludedList.Where(x => x.UnitType == UserUnitType.SharePointGroup).Select(x => x.Name)),

                _businessCards.ClientID,
                Settings.ActualUseCommunicatorStatus ? "" : ".replace(/IMNRC/g, '')",
                _loadingAnimation.ClientID,
                _loadingStatus.ClientID,
                Settings.DebugModeOn ? string.Format("function (message) {{ $jq('#{0}').append(message); }}", _log.ClientID) : "undefined",
                SPContext.Current.Site.Url
            );
            writer.RenderEndTag();
        }

        /// <summary>
        /// Create web part editor
        /// </summary>
        /// <returns>An <see cref="T:System.Web.UI.WebControls.WebParts.EditorPartCollection"/> collection that contains the <see cref="T:System.Web.UI.WebControls.WebParts.WebPart"/>-specific <see cref="T:System.Web.UI.WebControls.WebParts.EditorPart"/> controls.</returns>
        public override EditorPartCollection CreateEditorParts()
        {
            // The editor's ID comes from the web part's ID, so each part on a page gets its own
            // editor ID.
            EditorPart editor = new EditorPart { ID = ID + "_editor" };
            return new EditorPartCollection(new[] { editor });
        }
    }

    /// <summary>
    /// Specifies the type of user unit
    /// </summary>
    public enum UserUnitType
    {
        /// <summary>
        /// Specified user is single user
        /// </summary>
        User,

        /// <summary>
        /// Users from specified AD security group will be used
        /// </summary>
        SecurityGroup,

        /// <summary>
        /// Users from specified AD distribution list will be used
        /// </summary>
        DistributionList,

        /// <summary>
        /// Users from specified SP group will be used
        /// </summary>
        SharePointGroup
    }

    /// <summary>
    /// Specifies the kind of property
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Property type for properties of the User object in Active Directory
        /// </summary>
        ActiveDirectory,

        /// <summary>
        /// Property type for properties of the ListData object in SharePoint
        /// </summary>
        SharePoint
    }

    /// <summary>
    /// Specifies syntax of the property value of the type User in Active Directory
    /// </summary>
    public enum PropertySyntax
    {
        /// <summary>
        /// Property value has a BOOLEAN syntax
        /// </summary>
        Bool,
        /// <summary>
        /// Property value has an INTEGER syntax
        /// </summary>
        Int,
        /// <summary>
        /// Property value has a NUMERIC STRING syntax
        /// </summary>
        Number,
        /// <summary>
        /// Property value has a UTCTIME syntax
        /// </summary>
        DateTime,
        /// <summary>
        /// Property value has an IA5STRING or PRINTABLE STRING syntax
        /// </summary>
        String,
        /// <summary>
        /// Property value contains an absolute URL
        /// </summary>
        Url,
        /// <summary>
        /// Property value has an electronic mail address
        /// </summary>
        Email,
        /// <summary>
        /// Property value has a DISTINGUISHED NAME syntax
        /// </summary>
        DN,
        /// <summary>
        /// Property value has DN-String syntax
        /// </summary>
        User,
        /// <summary>
        /// Property value has an OCTET STRING syntax
        /// </summary>
        Binary
    }
}
