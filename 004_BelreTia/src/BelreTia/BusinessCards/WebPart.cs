/*
 * Business-cards web part that builds an empty page section on the server and leaves the loading
 * and drawing of the cards to browser script. OnInit restores the settings object from the part
 * and creates a centred loading animation and status label, followed by a table that holds a debug
 * log panel and the card panel. RenderContents uses those settings to choose one of three outputs.
 * In the normal case it writes script references, the child controls, a card style block and a
 * startup script that searches for users and fills the card panel. CreateEditorParts attaches the
 * editor used to change the settings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using BelreTia.Licensing;
using HarePoint.Extensions;
using Newtonsoft.Json;
using BelreTia.BusinessCards.Layouts;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Sets how an included or excluded entry is sent to the script: User entries go as lower-cased
    /// names, security groups and distribution lists share one group list, and SharePoint groups go
    /// in a separate list.
    /// </summary>
    public enum UserUnitType
    {
        User,
        SecurityGroup,
        DistributionList,
        SharePointGroup
    }

    /// <summary>
    /// The part is hidden from the toolbox, and the fixed Guid gives the class a stable COM
    /// identity.
    /// </summary>
    [ToolboxItemAttribute(false)]
    [Guid("142cd0aa-6d71-4aa2-8d9e-84cb43d9e176")]
    public class WebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        // Object used for configuring web-part
        public AppSettings Settings;
        /// <summary>
        /// This string is persisted once for all users of the page (shared scope) and is not shown
        /// in the browser property pane.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
        [System.Web.UI.WebControls.WebParts.Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared)]
        public string WebPartSettings { get; set; }

        // These controls are filled or hidden by script after all info is downloaded
        Image _loadingAnimation;
        Label _loadingStatus;
        Panel _log;
        /// <summary>
        /// The startup script refers to these panels by their client IDs, so OnInit must create
        /// them before RenderContents runs.
        /// </summary>
        Panel _businessCards;

        protected override void OnInit(EventArgs e)
        {
            // Settings must be restored first, because RenderContents reads them for the licence
            // check, the styles and the script; if Settings were left null, rendering would throw.
            Settings = AppSettings.Restore(this);

            // Configure all web-part controls

            // Loading animation & message
            HtmlGenericControl loadingPanel = new HtmlGenericControl("center");

            Table loadingTable = new Table {HorizontalAlign = HorizontalAlign.Center};

            TableRow loadingAnimationRow = new TableRow();
            TableCell loadingAnimationCell = new TableCell();

                // The image URL is built from the current site collection URL, so a SharePoint
                // context is required; every script path below depends on it in the same way.
                _loadingAnimation = new Image
                {
                    ID = "loadingAnimation",
                    ImageUrl = SPContext.Current.Site.Url +
                               @"/_layouts/images/HarePointBusinessCards/loading.gif"
                };

                loadingAnimationCell.Controls.Add(_loadingAnimation);
                loadingAnimationRow.Cells.Add(loadingAnimationCell);
                
            loadingTable.Rows.Add(loadingAnimationRow);                        

            TableRow loadingStatusRow = new TableRow();
            TableCell loadingStatusCell = new TableCell();

                // This text stays visible until the search callback hides the label once the cards
                // are drawn.
                _loadingStatus = new Label
                {
                    ID = "loadingStatus",
                    Text = "Loading..."
                };

                loadingStatusCell.Controls.Add(_loadingStatus);
                loadingStatusRow.Cells.Add(loadingStatusCell);
                
            loadingTable.Rows.Add(loadingStatusRow);

            loadingPanel.Controls.Add(loadingTable);                       
            // The loading panel is added before the results table, so it appears above the log and
            // the cards.
            this.Controls.Add(loadingPanel);                   

            // Table which will contain business cards and debug data
            Table table = new Table();
            TableRow logRow = new TableRow();
            TableCell logCell = new TableCell();

                // When DebugModeOn is set, the script's logging callback appends its messages to
                // this panel.
                _log = new Panel {ID = "log", CssClass = "ms-descriptiontext"};

                logCell.Controls.Add(_log);
                logRow.Cells.Add(logCell);

            table.Rows.Add(logRow);

            TableRow businessCardsRow = new TableRow();
            TableCell businessCardsCell = new TableCell();

                // The script replaces this panel's content with the generated card markup.
                _businessCards = new Panel {ID = "businessCards"};

                businessCardsCell.Controls.Add(_businessCards);
                businessCardsRow.Cells.Add(businessCardsCell);

            table.Rows.Add(businessCardsRow);

            this.Controls.Add(table);
        }
        
        /// <summary>
        /// An unlicensed part writes a notice and stops. In page design mode the part writes only a
        /// notice. Otherwise it writes the library scripts, the child controls, the styles and the
        /// startup code, in that order.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Check license state
            if (!Settings.LicenseInfo.Licensed)
            {
                writer.WriteLine("<span style='color: red'>Trial version of HarePoint Business Cards is expired. " +
                                 "You can buy this web part on</span> <a href='http://harepoint.com'>harepoint.com</a>");
                // Returning here skips base.RenderContents, so neither the loading panel nor the
                // card panel is rendered.
                return;
            }

            // Checking if we are in the end-user or design mode (design mode lacks support for resource url)
            if (WebPartManager.DisplayMode.AllowPageDesign)
            {
                // Output a message
                writer.WriteLine("<span style='color: red'>In design mode profiles are not visible.</span>");
            }
            else
            {
                // jQuery
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                // All library tags come before the startup script, because the startup script
                // calls $, Template, UserSearcher, getCardsString and zoomer.
                writer.AddAttribute(HtmlTextWriterAttribute.Src, SPContext.Current.Site.Url + "/_layouts/HarePointBusinessCards/jQuery/js/jquery-1.7.1.min.js");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                // An explicit end tag is written because browsers do not honour a self-closed
                // script element.
                writer.RenderEndTag();

                // Zoomer
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, SPContext.Current.Site.Url + "/_layouts/HarePointBusinessCards/zoomer/zoomer.js");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.RenderEndTag();

                // json2
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, SPContext.Current.Site.Url + "/_layouts/HarePointBusinessCards/json/json2.js");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.RenderEndTag();

                // Template
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, SPContext.Current.Site.Url + "/_layouts/HarePointBusinessCards/Template.js");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.RenderEndTag();                
                
                // UserSearcher
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, SPContext.Current.Site.Url + "/_layouts/HarePointBusinessCards/UserSearcher.js");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.RenderEndTag();

                // webPart.js
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.AddAttribute(HtmlTextWriterAttribute.Src, SPContext.Current.Site.Url + "/_layouts/HarePointBusinessCards/WebPart.js");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.RenderEndTag();

                // The child controls (the loading panel, the log panel and the card panel) render
                // between the library scripts and the style block.
                base.RenderContents(writer);

                // Styles
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
                writer.RenderBeginTag(HtmlTextWriterTag.Style);
                    // The braces are doubled because this text is a String.Format pattern, and
                    // arguments 0 to 8 come from the card template. For example, a card 200 wide
                    // and 120 high with a margin of 5 produces width: 200px; height: 120px;
                    // margin: 5px.
                    writer.WriteLine(@".harepoint-business-card 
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
                      Settings.ActualCardTemplate.Size.PhotoSize.Height
                  );  
                writer.RenderEndTag();

                // Trigger downloading of users
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                    // Arguments 0 to 10 are serialized to JSON so that they arrive as valid script
                    // literals. Arguments 11, 13 and 14 are client IDs, and argument 15 is either
                    // a logging function or undefined. Argument 12 is empty when the communicator
                    // status is used; otherwise it appends a replace that strips every IMNRC
                    // marker. The second callback always strips these markers. Calling slice()
                    // gives each filter its own copy of the user array. Ascending sort maps to
                    // true and any other direction to false.
                    writer.WriteLine(@"$(document).ready(function () {{
                    var includeUsers = {0};
                    var excludeUsers = {1};
                    var sortKey = {2};
                    var ascendingSort = {3};
                    var template = new Template({4} + '[[' + sortKey + '] ? []]', {5}, {6});
                    var userSearcher = new UserSearcher('{16}', new UserFilter(includeUsers.slice(), {7}, includeUsers.slice(), {8}), new UserFilter(excludeUsers.slice(), {9}, excludeUsers.slice(), {10}), template.usedADProperties, template.usedSPProperties);
                    userSearcher.search(function () {{
                        $('#{11}').html(getCardsString(template, userSearcher.users, sortKey, ascendingSort){12});
                        $('.harepoint-business-card-picture').load(function () {{ $(this).ensureMaxSize(); }});
                        $('#{13}, #{14}').hide();
                        zoomer.addZoomCollection($('#{11} img.zoom'));
                    }},
                    function () {{
                        $('#{11}').html(getCardsString(template, userSearcher.users, sortKey, ascendingSort).replace(/IMNRC/g, ''));
                        $('.harepoint-business-card-picture').load(function () {{ $(this).ensureMaxSize(); }});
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
                    this._businessCards.ClientID,
                    Settings.ActualUseCommunicatorStatus ? "" : ".replace(/IMNRC/g, '')",
                    this._loadingAnimation.ClientID,
                    this._loadingStatus.ClientID,
                    Settings.DebugModeOn ? string.Format("function (message) {{ $('#{0}').append(message); }}", this._log.ClientID) : "undefined",
                    SPContext.Current.Site.Url
                 );
                // This closes the startup script element, which is the last output in the normal
                // rendering path.
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Returns a single editor part whose ID is derived from this part's ID; for example, a
        /// part with the ID WebPart1 gets an editor with the ID WebPart1_editor. Inside this
        /// namespace, the name EditorPart refers to the project's own editor class.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            EditorPart part = new EditorPart() { ID = this.ID + "_editor" };

            return new EditorPartCollection(
                new EditorPart[]{part}
            );
        }
    }
}
