/*
 * Renders a SharePoint web part that shows the subsites of a chosen web as an ASP.NET tree view, a
 * Google Charts org chart, a grid of coloured tiles or a plain list. CreateChildControls reads the
 * personalized properties, lets query-string parameters override them, parses the pipe-separated
 * options and resolves the starting web. ProcessWeb then walks that web's subwebs, and
 * GetNodeItems adds the next level; in tree mode GetNodeItems recurses through every level. Tree
 * mode builds TreeNode objects under a TreeView child control, while the other modes append markup
 * or JavaScript row literals to the shared rowData and nodeColors strings. RenderContents later
 * checks a license key or an evaluation period and writes the header, the child controls, the
 * collected markup, the footer, the styles and, when tracing is on, the dmp diagnostic list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.IO;
using System.Xml.XPath;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Administration;
namespace TalveVo
{
    /// <summary>
    /// Instance fields carry state from CreateChildControls to RenderContents within one request.
    /// The strings filled during the subsite walk are only written at render time, so the walk must
    /// run first; RenderContents calls EnsureChildControls before writing them.
    /// </summary>
    public class ZalsaZo : WebPart
    {

        /// <summary>
        /// The numeric values are what a numeric "type" query parameter maps to, so type=1 selects
        /// Orgchart; a name such as type=List is also accepted.
        /// </summary>
        public enum ChartTypes
        {
            Tree = 0,
            Orgchart = 1,
            Tiles = 2,
            List = 3
        }

        /// <summary>
        /// Holds text shown after the chart: per-subsite error messages, the site-not-found notice
        /// and, in org chart mode, the whole chart script and its container div. RenderContents
        /// writes it once, near the end.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Diagnostic HTML list items appended throughout the request. Some error paths append here
        /// even when tracing is off, but the list is written only when trace is true at render
        /// time.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Tree node image URLs, set from the versioned icon folder in CreateChildControls; the
        /// "nodeicon" option replaces only nodeIcon.
        /// </summary>
        private string nodeIcon = "";
        private string blogIcon = "";
        private string publIcon = "";
        private string header = "";
        private string footer = "";
        private string seleIcon = "";
        private bool treeOK = true;
        private string folderStyle = "";
        /// <summary>
        /// Output of the subsite walk: org chart row literals, list items or tile divs, depending
        /// on chartType. In org chart mode the root row is assigned first and every child row
        /// begins with a comma, so the concatenation forms the body of a single JavaScript array.
        /// </summary>
        private string rowData = "";

        /// <summary>
        /// Starts as bare CSS declarations and is wrapped into a style attribute before the walk,
        /// because the walk inserts it directly after "&lt;img ". The "iconstyle" option appends
        /// straight onto the bare text, so its value needs a leading ';'. For example,
        /// "iconstyle=;border-radius:50%" gives "max-width:32px;max-height:32px;border-radius:50%".
        /// </summary>
        private string iconStyle = "max-width:32px;max-height:32px";
        private string nodeSize = "medium";
        /// <summary>
        /// Background colours chosen by web template: blog, team, publishing and everything else.
        /// The blogcolor, teamcolor, publicolor and defaultcolor options replace them. teamColor is
        /// only used for tiles, and the org chart colours only blog and publishing rows.
        /// </summary>
        private string blogColor = "#009966";
        private string teamColor = "#0072C6";
        private string publColor = "#633F87";
        private string defaColor = "#c0c0c0";
        /// <summary>
        /// Default org chart node background, inserted into the AESMnodeClass rule at render time;
        /// the "nodecolor" option replaces it.
        /// </summary>
        private string nodeColor = "#0072c6";
        /// <summary>
        /// JavaScript lines that style org chart rows by index. Each index is nodeNbr, which must
        /// count rows in exactly the order rowData receives them.
        /// </summary>
        private string nodeColors = "";
        /// <summary>
        /// Base inline CSS shared by every tile. The "tilestyle" option appends after a ';', and in
        /// tile and list mode the CSSStyle value is HTML-encoded and appended. Each tile then adds
        /// its own background and possibly a darker text colour.
        /// </summary>
        private string tileStyle = "position:relative;float:left;width:100px;height:100px;padding:6px;color:#eee;background:orange;margin-right:10px;margin-bottom:10px;font:10pt Segoe UI;cursor:pointer;";
        /// <summary>
        /// Set by the "treelevel" option; int.TryParse writes 0 into it when the value is not a
        /// number.
        /// </summary>
        private int treeLevel = 99;
        /// <summary>
        /// Stage limit taken from the "aetrace" query parameter; the default of 9999 passes every
        /// check. Below 2 CreateChildControls stops before options are read, below 3 ProcessWeb
        /// stops after resolving the site URL, and below 4 every subsite is skipped. Below 5
        /// subsites are counted but produce no output, below 6 the extra level is skipped, and
        /// below 10 GetNodeItems returns null at once.
        /// </summary>
        private int aetrace = 9999;
        private string layoutsPath = "";
        /// <summary>
        /// Set to the layouts AEColor.aspx page ending in "color=", so the tile edit link appends
        /// the colour value directly, followed by further parameters.
        /// </summary>
        private string colorDialogUrl = "";
        /// <summary>
        /// Keys read from each subsite's AllProperties property bag: a custom tile colour, an icon
        /// (an image URL or a symbol name) and the icon's colour.
        /// </summary>
        private string bagColorKey = "AESMColor";
        private string bagIconKey = "AESMIcon";
        private string bagIconColorKey = "AESMIconColor";
        /// <summary>
        /// Pixel font size for symbol icons. It is kept as text because it is only concatenated
        /// into CSS, and the "iconsize" option replaces it.
        /// </summary>
        private string iconSize = "24";
        private string defaultIconColor = "white";
        /// <summary>
        /// When non-empty (set by the "tilecolor" option), this colour is used for every tile that
        /// has no colour of its own in the property bag, ahead of the template colours.
        /// </summary>
        private string tileColor = "";

        /// <summary>
        /// The effective chart type for this request. CreateChildControls overwrites it from
        /// ChartType and the "type" parameter, so this initializer only remains when that method
        /// returns early.
        /// </summary>
        private ChartTypes chartType = ChartTypes.Tiles;
        /// <summary>
        /// Text written inside a style element at the end of RenderContents. It starts as CSSStyle
        /// or the "css" query value, and the render code then prefixes or replaces it depending on
        /// the chart type.
        /// </summary>
        private string cssStyle = "";
        /// <summary>
        /// Either the SiteName property or the "site" query value. ProcessWeb opens it again as a
        /// site collection when it starts with "http".
        /// </summary>
        private string siteName = "";

        /// <summary>
        /// Static, so every instance in the application domain shares it. It holds the evaluation
        /// days-left text set in RenderContents and is cleared whenever a key is checked.
        /// </summary>
        public static string licenseInfo = "";

        // The web part properties
        #region Properties

        [WebDescription("Enter the name of the site")]
        [Personalizable()]
        [WebDisplayName("Site Name")]
        [WebBrowsable(true)]
        public string SiteName
        {
            get
            {
                return _SiteName;
            }
            set
            {
                _SiteName = value;
            }
        }
        /// <summary>
        /// Either an absolute URL starting with "http", opened as its own site collection, or a web
        /// path relative to the current site collection. An empty value means the current web or
        /// the root web, and the "site" query parameter overrides it.
        /// </summary>
        protected string _SiteName = "";

        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Show only Subsites")]
        [WebDescription("Display only the subsites of the current site")]
        public bool SubsitesOnly
        {
            get
            {
                return _SubsitesOnly;
            }
            set
            {
                _SubsitesOnly = value;
            }
        }
        /// <summary>
        /// With no site name, true starts the walk at the current web. False, or "allsites=1" in
        /// the query, starts it at the site collection's root web.
        /// </summary>
        protected bool _SubsitesOnly = true;

        [WebDescription("Display or hite the site icons")]
        [WebDisplayName("Display Site Icons")]
        [Personalizable]
        [WebBrowsable(true)]
        public bool ShowSiteIcon
        {
            get
            {
                return _ShowSiteIcon;
            }
            set
            {
                _ShowSiteIcon = value;
            }
        }
        /// <summary>
        /// Shows each site's logo from SiteLogoUrl in org chart nodes, tiles and the org chart
        /// root, and stops property-bag icons from being read. Tree nodes do not use it.
        /// </summary>
        protected bool _ShowSiteIcon;

        [WebDisplayName("Nbr. of Levels expanded")]
        [Personalizable]
        [WebDescription("nbr of levels to be expanded when entering the page")]
        [WebBrowsable(true)]
        public int ExpandNodes
        {
            get
            {
                return _ExpandNodes;
            }
            set
            {
                _ExpandNodes = value;
            }
        }
        /// <summary>
        /// In tree mode this becomes the TreeView's ExpandDepth. In the other modes any value above
        /// zero adds one more level of subsites. The "levels" query parameter overrides it.
        /// </summary>
        protected int _ExpandNodes;

        [Personalizable]
		[WebDescription("Select a sitemap chart type")]
		[WebBrowsable(true)]
        [WebDisplayName("Chart Type")]
        public ChartTypes ChartType
        {
            get
            {
                return _ChartType;
            }
            set
            {
                _ChartType = value;
            }
        }
        /// <summary>
        /// Until a value is saved, this backing field holds Tree, the enum's zero value.
        /// </summary>
        protected ChartTypes _ChartType;

		[WebDescription("Enter the optional CSS styles to style the Chart or Tiles view")]
		[WebBrowsable(true)]
        [WebDisplayName("CSS Style")]
        [Personalizable]
        public string CSSStyle
        {
            get
            {
                return _CSSStyle;
            }
            set
            {
                _CSSStyle = value;
            }
        }
        /// <summary>
        /// For the org chart and the tree it ends up as style rules inside the style element. For
        /// tiles it is HTML-encoded into every tile's inline style, so there it works as
        /// declarations, not rules.
        /// </summary>
        protected string _CSSStyle = "";

        [WebDescription("Enter any additional optional web part options as needed")]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        [Personalizable]
        public string Options
        {
            get
            {
                return _Options;
            }
            set
            {
                _Options = value;
            }
        }
        /// <summary>
        /// Pipe-separated name=value pairs parsed in CreateChildControls, for example
        /// "tilecolor=#333|symbols=1". An "options" query parameter replaces the whole string.
        /// </summary>
        protected string _Options = "";

        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get
            {
                return _LicenseKey;
            }
            set
            {
                _LicenseKey = value;
            }
        }
        /// <summary>
        /// The first of several key sources tried in RenderContents; when it is empty, application
        /// settings and a license file are read.
        /// </summary>
        protected string _LicenseKey = "";

        [Personalizable]
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get
            {
                return _InstallDate;
            }
            set
            {
                _InstallDate = value;
            }
        }
        /// <summary>
        /// Hidden from the property editor. OnPreRender sets it on the first render, and
        /// RenderContents uses it as the start of the evaluation period when no key is found.
        /// </summary>
        protected DateTime _InstallDate;
        #endregion

        /// <summary>
		/// Create the edit tool part
		/// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            // The editor part's ID is derived from this web part's ID, so each instance on a page
            // gets a distinct editor ID.
            ArrayList editorParts = new ArrayList();
            MyEditor editorPart = new MyEditor();
            editorPart.ID = this.ID + "_editorPart";
            editorParts.Add(editorPart);
            return new EditorPartCollection(editorParts);
        }

		/// <summary>
		/// Event
		/// </summary>
        private void TreeView_SelectedNodeChanged(object sender, System.EventArgs e)
        {
            // Only records the selected node's value and value path in the trace output; no state
            // changes.
            if (trace)
                dmp += "<li><b>Node changed</b>";
            TreeNode selectedNode = treeView.SelectedNode;
            if (trace)
            {
                dmp += "<br>Value=" + selectedNode.Value;
                dmp += "<br>VPath=" + selectedNode.ValuePath;
            }
        }

		/// <summary>
		/// Recursively get the node items of the sites 
		/// </summary>
        public TreeNode GetNodeItems(SPWeb web, TreeNode node)
        {
            // Adds the subsites of web that the current user can see. In tree mode each one
            // becomes a TreeNode, the method recurses into it, and node is returned filled with
            // the whole hierarchy below. In the other modes it appends one entry per subsite to
            // rowData without recursing and returns the node it was given, which is null when
            // called from ProcessWeb. It returns null when access to web is denied or aetrace is
            // below 10.
            if (trace)
                dmp += "<li>Expanding:" + web.Name;


            // With this off, SharePoint throws UnauthorizedAccessException on access denied
            // instead of redirecting to the access-denied page. That lets the catch blocks here
            // record the failure and continue the walk.
            SPSecurity.CatchAccessDeniedException = false;
            try
            {
                // Only subwebs the current user can access are returned, so the output follows the
                // viewer's permissions.
                SPWebCollection subSites = web.GetSubwebsForCurrentUser();
                if (aetrace < 10)
                    return null;
                foreach (SPWeb subSite in subSites)
                {
                    try
                    {
                        if (trace)
                            dmp += "<br>+ SUBNODE:" + subSite.Name + "|" + subSite.Url + "|" + subSite.WebTemplateId;

                        string theUrl = subSite.Url;
                        if (useRelativeUrl)
                            theUrl = subSite.ServerRelativeUrl;

                        if (chartType == ChartTypes.Tree)
                        {
                            string theHTMLText = @"&nbsp;<span class=AETVfolder>" + subSite.Title + "</span>";
                            string theIcon = nodeIcon;
                            // Template 9 (blog) and template 39 (publishing) get their own icons;
                            // every other template uses nodeIcon.
                            if (subSite.WebTemplateId == 9)
                                theIcon = blogIcon;
                            else if (subSite.WebTemplateId == 39)
                                theIcon = publIcon;

                            // Arguments are text, value, image, navigate URL and target. The URL
                            // serves as both value and link, and "_top" opens the site in the top
                            // window rather than inside a frame.
                            TreeNode newNode = new TreeNode(theHTMLText, theUrl, theIcon, theUrl, "_top");
                            // The subsite's own children are added to newNode before newNode is
                            // attached here, so the tree is built depth first.
                            node.ChildNodes.Add(GetNodeItems(subSite, newNode));
                        }
                        else if (chartType == ChartTypes.Orgchart)
                        {
                            // Single quotes become an HTML entity because the row is emitted
                            // inside single-quoted JavaScript strings, where a raw apostrophe
                            // would end the string early.
                            string theTitle = subSite.Title.Replace("'", "&#39;");
                            string theDesc = subSite.Description.Replace("'", "&#39;");
                            if (_ShowSiteIcon)
                                theTitle = "<img " + iconStyle + " src=\"" + subSite.SiteLogoUrl + "\">" + theTitle;
                            // The index of this row in the chart's DataTable. The root row is 0
                            // and rows are counted in output order, so with a first subsite
                            // holding two children and then a second subsite, the indexes run 1,
                            // 2, 3, 4.
                            nodeNbr++;
                            // Line breaks become spaces, since a raw newline inside the JavaScript
                            // string literal would break the script.
                            theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                            // Row shape is {v: id, f: displayed HTML}, then the parent id, then
                            // the tooltip. The parent id is web.Name, which equals the v written
                            // in the parent's own row.
                            rowData += ",[{v:'" + subSite.Name + "', f:'<a href=\"" + theUrl + "\">" + theTitle + "</a>'},'" + web.Name + "', '" + theDesc + "']\n";

                            // Only blog and publishing rows get an explicit background; all others
                            // keep the AESMnodeClass colour.
                            if (subSite.WebTemplateId == 9)
                                nodeColors += "    data.setRowProperty(" + nodeNbr + ", 'style', 'background:" + blogColor + "');\n";
                            else if (subSite.WebTemplateId == 39)
                                nodeColors += "    data.setRowProperty(" + nodeNbr + ", 'style', 'background:" + publColor + "');\n";
                        }
                        else if (chartType == ChartTypes.List)
                        {
                            string theTitle = subSite.Title.Replace("'", "&#39;");
                            string theDesc = subSite.Description.Replace("'", "&#39;");
                            // An empty description gets a placeholder so the tooltip is never
                            // blank.
                            if (string.IsNullOrEmpty(theDesc))
                                theDesc = "go to site..";
                            theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                            // Clicking navigates the top window, like the tree's "_top" target.
                            rowData += "<li class=AESMlistitem style='cursor:pointer' title='" + theDesc + "' onClick='top.location.href=\"" + theUrl + "\"'>" + theTitle + "</li>";
                        }
                        else
                        {
                            string theTileStyle = tileStyle;
                            string theTitle = subSite.Title.Replace("'", "&#39;");
                            string theDesc = subSite.Description.Replace("'", "&#39;");
                            if (string.IsNullOrEmpty(theDesc))
                                theDesc = "go to site..";

                            // Colour precedence: a non-empty colour in the subsite's property bag,
                            // then the tilecolor option, then the colour for blog, team or
                            // publishing templates, then defaColor. customColor records whether
                            // the first source won, which the edit button relies on.
                            string theColor = "";
                            bool customColor = false;
                            if (subSite.AllProperties.ContainsKey(bagColorKey))
                            {
                                theColor = subSite.AllProperties[bagColorKey].ToString();
                                customColor = !string.IsNullOrEmpty(theColor);
                                if (trace)
                                {
                                    dmp += "|Color=" + theColor;
                                }
                            }
                            if (!customColor)
                            {
                                if (!string.IsNullOrEmpty(tileColor))
                                    theColor = tileColor;
                                else if (subSite.WebTemplateId == 9)    // blog
                                    theColor = blogColor;
                                else if (subSite.WebTemplateId == 1)   // Team
                                    theColor = teamColor;
                                else if (subSite.WebTemplateId == 39)    // public
                                    theColor = publColor;
                                else
                                    theColor = defaColor;
                            }
                            theTileStyle += ";background:" + theColor;
                            try
                            {
                                // Perceived brightness: each channel is squared and weighted (the
                                // weights sum to 1), then the square root is taken, so a grey
                                // keeps its own value. #c0c0c0 gives 192, which is above 140, so
                                // the text turns dark (#444). #0072C6 gives about 107, so the
                                // light text from tileStyle stays. A colour FromHtml cannot parse
                                // throws, and the tile keeps its light text.
                                Color col = System.Drawing.ColorTranslator.FromHtml(theColor);
                                int d = (int)System.Math.Sqrt((col.R * col.R * .241) + (col.G * col.G * .691) + (col.B * col.B * .068));
                                if (trace)
                                    dmp += "<br>BG Brightness=" + d;
                                if (d > 140)
                                    theTileStyle += ";color:#444";
                            }
                            catch (Exception e1)
                            {
                                dmp += "<br>Color Value Error:" + e1.Message;
                            }
                            string theIcon = "";
                            string theIconColor = defaultIconColor;
                            // The property-bag icon is read only when site logos are off, because
                            // a logo takes the icon's place. Without a stored icon colour,
                            // defaultIconColor is used.
                            if (!_ShowSiteIcon && (subSite.AllProperties.ContainsKey(bagIconKey)))
                            {
                                theIcon = subSite.AllProperties[bagIconKey].ToString();
                                if (subSite.AllProperties.ContainsKey(bagIconColorKey))
                                {
                                    theIconColor = subSite.AllProperties[bagIconColorKey].ToString();
                                }
                            }

                            // tileEdit is true in page edit mode, while tracing, or for site
                            // admins, and it is always false in iframe (ifr) mode.
                            if (tileEdit)
                            {
                                // Tile edit button
                                string btnb = "red";
                                // The dot is red unless the tile itself is red, in which case it
                                // turns white so it stays visible.
                                if (theColor == "red")
                                    btnb = "white";
                                // When the colour came from defaults it is cleared, so the dialog
                                // opens without a preset colour instead of the derived template
                                // colour.
                                if (!customColor)
                                    theColor = "";
                                // Each '#' becomes %23 because a raw '#' in the URL would start
                                // the fragment and drop the remaining parameters. The dialog
                                // callback refreshes the page with its result, and stopPropagation
                                // keeps the click from reaching the tile's own navigation handler.
                                // The string ends with an escaped quote that closes the onclick
                                // attribute opened on the next line.
                                string nURL = "javascript:function editTile(){SP.UI.ModalDialog.showModalDialog({url:'" + colorDialogUrl + theColor.Replace("#","%23") + "&webid=" + subSite.ID + "&icon=" + theIcon + "&iconcolor=" + theIconColor.Replace("#", "%23") + "', title:'Tile Settings', width:'400', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}editTile();event.stopPropagation();\"";
                                // The dot is hidden until the hover rule written by RenderContents
                                // in tile mode makes it visible. The absolute position anchors to
                                // the tile, which tileStyle makes position:relative.
                                theTitle += "<div class=AESMeditbutton style='position:absolute;bottom:1px;left:3px;z-index:999' onclick=\"" + nURL + " title='edit Tile..'><span style='visibility:hidden;font-size:13pt;color:"+ btnb + "'>&#9679;</span></div>";
                            }
                            // A site logo takes priority over any property-bag icon. The line
                            // height is reduced so the title and the logo fit in the fixed tile
                            // height.
                            if (_ShowSiteIcon)
                            {
                                theTitle += "<br><img " + iconStyle + " src=\"" + subSite.SiteLogoUrl + "\">";
                                theTileStyle += ";line-height:20px";
                            }
                            else if (!string.IsNullOrEmpty(theIcon))
                            {
                                // Values ending in .jpg, .png or .gif become a full-cover
                                // background, with the title on a translucent dark band. Any other
                                // value is treated as an Office UI Fabric icon name and shown only
                                // when the symbols option is 1. The match is case-sensitive, so
                                // ".PNG" is treated as a symbol name.
                                if (theIcon.EndsWith(".jpg") || theIcon.EndsWith(".png") || theIcon.EndsWith(".gif"))
                                {
                                    theTitle = "<div style='margin:-6px -6px 0 -6px;padding:6px;color:white;background-color:rgba(0,0,0,0.4)'>" + theTitle + "</div>";
                                    theTileStyle += ";background-size:cover;background-image:url(" + theIcon + ")'";
                                }
                                else if (showSymbol)
                                {
                                    theTitle += "<p class= AESMicon style='text-align:center;margin-top:5px'><i style='color:" + theIconColor + ";font-size:" + iconSize + "px' class='ms-Icon ms-Icon--" + theIcon + "'></i>";
                                }
                            }
                            theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                            rowData += "<div class=AESMtile style='" + theTileStyle + "' title='" + theDesc + "' onClick='top.location.href=\"" + theUrl + "\"'>" + theTitle + "</div>";
                        }
                    }
                    catch (Exception eex)
                    {
                        // Access-denied errors stay out of the visible messages. Other errors are
                        // shown below the chart, and the loop moves on to the next subsite.
                        if (!eex.Message.Contains("ACCESSDENIED"))
                            lit += "<br>Node Item Error: " + eex.Message;
                        if (trace)
                            dmp += "<li>" + eex.Message + "<br>" + eex.StackTrace;
                    }
                    finally
                    {
                        // Each SPWeb produced by the enumeration is opened for this loop and must
                        // be disposed here. The finally block also runs after an error.
                        subSite.Dispose();
                    }
                } // of foreach
                return node;
            }
            catch (System.UnauthorizedAccessException ueex)
            {
                // When web itself is not accessible, only the trace records it and null is
                // returned.
                dmp += "<br>Web Access Denied Error:" + ueex.Message + "<br>" + ueex.StackTrace;
                return null;
            }
        }
        /// <summary>
        /// Row counter shared by ProcessWeb and GetNodeItems. It starts at 0, which is the root
        /// row's index.
        /// </summary>
        int nodeNbr = 0;
        /// <summary>
        /// Set by "symbols=1". It also decides whether the icon-font stylesheet is registered.
        /// </summary>
        bool showSymbol = false;
		/// <summary>
        /// Get the sub sites
		/// </summary>
        public void ProcessWeb(SPWeb nodeWeb, TreeNode rootNode)
        {
            // Walks the direct subwebs of nodeWeb. In tree mode each subweb becomes a node fully
            // built by GetNodeItems and attached under rootNode. Otherwise this method writes each
            // subsite's row, list item or tile itself and, when expandNodes is above zero, lets
            // GetNodeItems append that subsite's children right after it. rootNode is used only in
            // tree mode.
            if (trace)
                dmp += "<li><b>ProcessWeb</b>";
            try
            {
                // Resolves the site collection URL: the absolute site name when one is given,
                // otherwise the current site. A site opened here is disposed, while the context
                // site is left alone because SPContext owns it.
                SPSite aSite = null;
                if (!string.IsNullOrEmpty(siteName) && siteName.StartsWith("http"))
                    aSite = new SPSite(siteName);
                else
                    aSite = SPContext.Current.Site;
                string theSiteName = aSite.Url;
                if (aSite != SPContext.Current.Site)
                    aSite.Dispose();
                if (trace)
                    dmp += "<li>Site URL=" + theSiteName;
                if (aetrace < 3)
                    return;
                // The site collection is opened again for the duration of the walk and disposed by
                // the using block.
                using (SPSite siteNode = new SPSite(theSiteName))
                {
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        if (trace)
                            dmp += " ..entering";
                        SPWebCollection subSites = nodeWeb.GetSubwebsForCurrentUser();

                        // Placeholder that each tree iteration replaces with the node returned by
                        // GetNodeItems.
                        TreeNode trm = new TreeNode("folder.Name", "Folder");

                        foreach (SPWeb folder in subSites)
                        {
                            if (trace)
                                dmp += "<li>+ NODE:";

                            if (aetrace < 4)
                                continue;

                            SPSecurity.CatchAccessDeniedException = false;
                            try
                            {
                                if (trace)
                                    dmp += folder.Name + "|" + folder.Url + "|" + folder.WebTemplateId;

                                string theUrl = folder.Url;
                                if (useRelativeUrl)
                                    theUrl = folder.ServerRelativeUrl;

                                if (chartType == ChartTypes.Tree)
                                {
                                    string theHTMLText = @"<span class=AESMfolder>" + folder.Title + "</span>";
                                    string theIcon = nodeIcon;
                                    if (folder.WebTemplateId == 9)
                                        theIcon = blogIcon;
                                    else if (folder.WebTemplateId == 39)
                                        theIcon = publIcon;

                                    // The leading space separates the icon from the title text.
                                    TreeNode newNode = new TreeNode("&nbsp;" + theHTMLText, theUrl, theIcon, theUrl, "_top");
                                    trm = this.GetNodeItems(folder, newNode);
                                }
                                else
                                {
                                    // Parent id for org chart rows. It falls back to the title
                                    // when the web has no name, as a root web does, matching the
                                    // fallback the root row uses in CreateChildControls so the
                                    // children link to it.
                                    string parName = nodeWeb.Name;
                                    if (string.IsNullOrEmpty(parName))
                                        parName = nodeWeb.Title;
                                    string theTitle = folder.Title.Replace("'", "&#39;");
                                    string theDesc = folder.Description.Replace("'", "&#39;");
                                    // Advanced in every mode but used as a row index only by the
                                    // org chart. It must advance before GetNodeItems adds this
                                    // subsite's children, so their indexes follow this row.
                                    nodeNbr++;
                                    if (aetrace < 5)
                                        continue;
                                    if (chartType == ChartTypes.Orgchart)
                                    {
                                        if (_ShowSiteIcon)
                                            theTitle = "<img " + iconStyle + " src=\"" + folder.SiteLogoUrl + "\">" + theTitle;
                                        theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                                        rowData += ",[{v:'" + folder.Name + "', f:'<a href=\"" + theUrl + "\">" + theTitle + "</a>'},'" + parName + "', '" + theDesc + "']\n";

                                        if (folder.WebTemplateId == 9)
                                            nodeColors += "    data.setRowProperty(" + nodeNbr + ", 'style', 'background:" + blogColor + "');\n";
                                        else if (folder.WebTemplateId == 39)
                                            nodeColors += "    data.setRowProperty(" + nodeNbr + ", 'style', 'background:" + publColor + "');\n";
                                    }
                                    else if (chartType == ChartTypes.List)
                                    {
                                        if (string.IsNullOrEmpty(theDesc))
                                            theDesc = "go to site..";
                                        theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                                        rowData += "<li class=AESMlistitem style='cursor:pointer' title='" + theDesc + "' onClick='top.location.href=\"" + theUrl + "\"'>" + theTitle + "</li>";
                                    }
                                    else
                                    {
                                        string theTileStyle = this.tileStyle;

                                        string theColor = "";
                                        bool customColor = false;
                                        if (folder.AllProperties.ContainsKey(bagColorKey))
                                        {
                                            theColor = folder.AllProperties[bagColorKey].ToString();
                                            customColor = !string.IsNullOrEmpty(theColor);
                                            if (trace)
                                            {
                                                dmp += "|Color=" + theColor;
                                            }
                                        }
                                        if (!customColor)
                                        {
                                            if (!string.IsNullOrEmpty(tileColor))
                                                theColor = tileColor;
                                            else if (folder.WebTemplateId == 9)    // blog
                                                theColor = blogColor;
                                            else if (folder.WebTemplateId == 1)   // Team
                                                theColor = teamColor;
                                            else if (folder.WebTemplateId == 39)    // public
                                                theColor = publColor;
                                            else
                                                theColor = defaColor;
                                        }
                                        theTileStyle += ";background:" + theColor;
                                        try
                                        {
                                            Color col = System.Drawing.ColorTranslator.FromHtml(theColor);
                                            int d = (int)System.Math.Sqrt((col.R * col.R * .241) + (col.G * col.G * .691) + (col.B * col.B * .068));
                                            if (trace)
                                                dmp += "|BG Brightness=" + d;
                                            if (d > 140)
                                                theTileStyle += ";color:#444";
                                        }
                                        catch (Exception e1)
                                        {
                                            dmp += "<br>Color Value Error:" + e1.Message;
                                        }
                                        string theIcon = "";
                                        string theIconColor = defaultIconColor;
                                        if (!_ShowSiteIcon && (folder.AllProperties.ContainsKey(bagIconKey)))
                                        {
                                            theIcon = folder.AllProperties[bagIconKey].ToString();
                                            if (folder.AllProperties.ContainsKey(bagIconColorKey))
                                            {
                                                theIconColor = folder.AllProperties[bagIconColorKey].ToString();
                                            }
                                        }

                                        if (tileEdit)
                                        {
                                            // Tile edit button
                                            string btnb = "red";
                                            if (theColor == "red")
                                                btnb = "white";
                                            if (!customColor)
                                                theColor = "";
                                            string nURL = "javascript:function editTile(){SP.UI.ModalDialog.showModalDialog({url:'" + colorDialogUrl + theColor.Replace("#", "%23") + "&webid=" + folder.ID + "&icon=" + theIcon + "&iconcolor=" + theIconColor.Replace("#", "%23") + "', title:'Tile Settings', width:'400', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}editTile();event.stopPropagation();\"";
                                            theTitle += "<div class=AESMeditbutton style='position:absolute;bottom:1px;left:3px;z-index:999' onclick=\"" + nURL + " title='edit Tile..'><span style='visibility:hidden;font-size:13pt;color:" + btnb + "'>&#9679;</span></div>";
                                        }
                                        if (_ShowSiteIcon)
                                        {
                                            theTitle += "<br><img " + iconStyle + " src=\"" + folder.SiteLogoUrl + "\">";
                                            theTileStyle += ";line-height:20px";
                                        }
                                        else if (!string.IsNullOrEmpty(theIcon))
                                        {
                                            if (theIcon.EndsWith(".jpg") || theIcon.EndsWith(".png") || theIcon.EndsWith(".gif"))
                                            {
                                                theTitle = "<div style='margin:-6px -6px 0 -6px;padding:6px;color:white;background-color:rgba(0,0,0,0.4)'>" + theTitle + "</div>";
                                                theTileStyle += ";background-size:cover;background-image:url(" + theIcon + ")'";
                                            }
                                            else if (showSymbol)
                                            {
                                                theTitle += "<p class= AESMicon style='text-align:center;margin-top:5px'><i style='color:" + theIconColor + ";font-size:" + iconSize + "px' class='ms-Icon ms-Icon--" + theIcon + "'></i>";
                                            }
                                        }
                                        // An empty description gets a placeholder tooltip, as in
                                        // the list branch.
                                        if (string.IsNullOrEmpty(theDesc))
                                            theDesc = "go to site..";
                                        theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                                        rowData += "<div class=AESMtile style='" + theTileStyle + "' title='" + theDesc + "' onClick='top.location.href=\"" + theUrl + "\"'>" + theTitle + "</div>";
                                    }
                                    if (aetrace < 6)
                                        continue;
                                    // Any positive value adds exactly one more level here, because
                                    // GetNodeItems does not recurse outside tree mode; levels=3
                                    // shows the same as levels=1.
                                    if (expandNodes > 0)
                                    {
                                        trm = GetNodeItems(folder, null);
                                    }

                                }
                                // In tree mode the fully built subtree returned above is attached
                                // to the root.
                                if (chartType == ChartTypes.Tree)
                                {
                                    rootNode.ChildNodes.Add(trm);
                                }
                            }
                            catch (System.UnauthorizedAccessException eex)
                            {
                                dmp += "<br>Web Access Denied Error:" + eex.Message + "<br>" + eex.StackTrace;
                            }
                            finally
                            {
                                // The enumerated SPWeb is disposed even when this iteration failed
                                // or was skipped by continue.
                                folder.Dispose();
                            }
                        }
                    }
                    catch (System.UnauthorizedAccessException ueex)
                    {
                        dmp += "<br>Web Access Denied Error:" + ueex.Message + "<br>" + ueex.StackTrace;
                    }
                }
            }
            catch (Exception eex)
            {
                // Any other failure ends the whole walk and is recorded only in the trace.
                dmp += "<li>" + eex.Message;
            }
        }
        /// <summary>
        /// Turned on by any aetrace query value or by the trace=1 option. It controls the
        /// diagnostic output, and it also allows the tile edit button.
        /// </summary>
        bool trace = false;
        /// <summary>
        /// When true, CreateChildControls, OnPreRender and RenderContents all return at once, so
        /// the part renders nothing.
        /// </summary>
        bool isDisabled = false;
        private TreeView treeView;
        /// <summary>
        /// The farm's major build version. It selects the versioned layouts paths and the folder
        /// used to find the license file.
        /// </summary>
        private int SPVersion;
        private bool useRelativeUrl = false;

        protected override void CreateChildControls()
        {
            // Disabled by AEdisabled=1 or AELBdisabled=1 in the query, or by a title ending in
            // "/disabled".
            isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Page.Request.QueryString["AELBdisabled"] == "1" || this.Title.EndsWith("/disabled");
            if (isDisabled)
                return;
            base.CreateChildControls();
            dmp = "<li><b>CreateChildControls</b>";

            // get SP version

            SPVersion = SPFarm.Local.BuildVersion.Major;
            dmp += "<li>SP Version=" + SPVersion;

            // Version 15 and later keep layout files in a "15" subfolder, e.g.
            // /_layouts/15/images/TalveVo/; older farms use the unversioned path.
            string relativeIconPath = "/_layouts/images/TalveVo/";
            layoutsPath = SPContext.Current.Web.Url + "/_layouts/TalveVo/";
            if (SPVersion >= 15)
            {
                relativeIconPath = "/_layouts/15/images/TalveVo/";
                layoutsPath = SPContext.Current.Web.Url + "/_layouts/15/TalveVo/";
            }
            // A "wp" parameter selects tile mode: OnPreRender skips the install stamp, the key may
            // come from "lk" and a different evaluation notice is shown. An "ifr" value selects
            // iframe mode, which turns off tile editing and adds a height-sync script.
            isTile = HttpContext.Current.Request.QueryString["wp"] != null;
            isSPFx = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);

            // Any aetrace value turns tracing on. A number also sets the stage limit, so aetrace=1
            // stops here, while a non-number such as aetrace=x keeps 9999 and traces everything.
            if (HttpContext.Current.Request.QueryString["aetrace"] != null)
            {
                int theTrace = 0;
                if (int.TryParse(HttpContext.Current.Request.QueryString["aetrace"], out theTrace))
                    aetrace = theTrace;
                trace = true;
                if (aetrace < 2)
                    return;
            }
            nodeIcon = relativeIconPath + @"site.gif";
            blogIcon = relativeIconPath + @"siteblog.gif";
            publIcon = relativeIconPath + @"sitepubli.gif";
            seleIcon = relativeIconPath + @"folderActive.gif";

            string wpclass = "";

            string options = _Options;
            if (HttpContext.Current.Request.QueryString["options"] != null)
                options = SPHttpUtility.HtmlEncode(this.Page.Request.QueryString["options"]);

            string[] allOptions = options.Split('|');
            foreach (string ops in allOptions)
            {
                string opt = ops;
                string val = "";
                // Each entry is split at its first '=', so "tilestyle=width:80px" gives the name
                // tilestyle and the value width:80px, and later '=' signs stay in the value. An
                // entry without '=', or starting with it, keeps its whole text as the name with an
                // empty value. Names match case-insensitively, and unknown names are ignored.
                int p1 = opt.IndexOf("=");
                if (p1 > 0)
                {
                    val = opt.Substring(p1 + 1);
                    opt = opt.Substring(0, p1);
                }
                switch (opt.ToLower())
                {
                    case "nodeicon":
                        nodeIcon = val;
                        break;
                    case "header":
                        header = val;
                        break;
                    case "footer":
                        footer = val;
                        break;
                    case "folderstyle":
                        folderStyle = val;
                        break;
                    case "nodecolor":
                        nodeColor = val;
                        break;
                    case "blogcolor":
                        blogColor = val;
                        break;
                    case "teamcolor":
                        teamColor = val;
                        break;
                    case "publicolor":
                        publColor = val;
                        break;
                    case "defaultcolor":
                        defaColor = val;
                        break;
                    case "tilestyle":
                        // The value is appended after a ';', so its declarations override the
                        // defaults, e.g. tilestyle=width:80px;height:80px.
                        tileStyle += ";" + val;
                        break;
                    case "iconstyle":
                        iconStyle += val;
                        break;
                    case "nodesize":
                        nodeSize = val;
                        break;
                    case "symbols":
                        showSymbol = val == "1";
                        break;
                    case "iconsize":
                        iconSize =val;
                        break;
                    case "iconcolor":
                        defaultIconColor = val;
                        break;
                    case "treelevel":
                        // A non-numeric value leaves treeLevel at 0, because TryParse always
                        // writes its out argument.
                        int.TryParse(val, out treeLevel);
                        break;
                    case "wpclass":
                        wpclass = val;
                        break;
                    case "relativeurls":
                        useRelativeUrl = val == "1";
                        break;
                    case "tilecolor":
                        tileColor = val;
                        break;
                    case "trace":
                        trace = val == "1";
                        break;
                }
                // Every entry, known or not, is logged with its value encoded.
                dmp += "<li>Option " + opt + "=" + SPHttpUtility.HtmlEncode(val);
            }
            // Built after layoutsPath, which depends on the farm version checked above.
            colorDialogUrl = layoutsPath + "AEColor.aspx?color=";
            #region node output
            bool isPageEditing = SPContext.Current.FormContext.FormMode == Microsoft.SharePoint.WebControls.SPControlMode.Edit;
            bool isSiteAdmin = SPContext.Current.Web.UserIsWebAdmin;

            if (trace)
                dmp += "<li>PageEditMode=" + isPageEditing + "<br>SiteAdmin=" + isSiteAdmin;

            // Editing tiles is offered to site admins, in page edit mode and while tracing, but
            // never in iframe mode.
            tileEdit = isPageEditing || trace || isSiteAdmin;
            if (isSPFx)
                tileEdit = false;


            // A wpclass option replaces the default CSS classes entirely instead of adding to
            // them.
            if (!string.IsNullOrEmpty(wpclass))
                this.CssClass = wpclass;
            else
                this.CssClass = @"AESM AEWebpart";

            // Fluent UI:
            if (showSymbol && SPVersion>14)
                CssRegistration.Register("https://static2.sharepointonline.com/files/fabric/office-ui-fabric-core/11.0.0/css/fabric.min.css");

            // The query value can be a number or a case-sensitive enum name, e.g. type=2 or
            // type=Tiles; a value that parses as neither leaves the property's choice.
            chartType = _ChartType;
            if (HttpContext.Current.Request.QueryString["type"] != null)
            {
                string theType = HttpContext.Current.Request.QueryString["type"];
                int theTypeNbr = 0;
                ChartTypes theChartType = chartType;
                if (int.TryParse(theType, out theTypeNbr))
                    chartType = (ChartTypes)theTypeNbr;
                else if (Enum.TryParse(theType, out theChartType))
                    chartType = theChartType;
            }
            if (trace)
                dmp += "<li>ChartType=" + chartType;
            // levels=N overrides ExpandNodes when N parses as an integer.
            expandNodes = _ExpandNodes;
            if (HttpContext.Current.Request.QueryString["levels"] != null)
            {
                int theLevels = 0;
                if (int.TryParse(HttpContext.Current.Request.QueryString["levels"], out theLevels))
                    expandNodes = theLevels;
            }
            cssStyle = _CSSStyle;
            if (HttpContext.Current.Request.QueryString["css"] != null)
            {
                // Each '<' becomes the CSS escape \3C, so the text later written inside the style
                // element holds no literal '<'.
                cssStyle = HttpContext.Current.Request.QueryString["css"].Replace("<", "\\3C ");
            }
            bool subsitesOnly = _SubsitesOnly;
            if (HttpContext.Current.Request.QueryString["allsites"] == "1")
                subsitesOnly = false;
            SPSite spSite = null;
            SPWeb spWeb = null;
            bool hasNewSiteName = false;
            siteName = _SiteName;
            // The query value replaces the property entirely, including an empty property.
            if (HttpContext.Current.Request.QueryString["site"] != null)
            {
                siteName = HttpContext.Current.Request.QueryString["site"];
            }
            string gComName = "";
            if (!string.IsNullOrEmpty(siteName))
            {
                try
                {
                    // An absolute URL opens a new site collection and the web at that URL; any
                    // other value opens a web path relative to the current site collection.
                    if (siteName.StartsWith("http"))
                    {
                        hasNewSiteName = true;
                        spSite = new SPSite(siteName);
                        spWeb = spSite.OpenWeb();
                    }
                    else
                    {
                        spWeb = SPContext.Current.Site.OpenWeb(siteName);
                        gComName = spWeb.Name;
                    }
                }
                catch (Exception cex)
                {
                    // A bad site name shows a notice and stops before the walk, so no chart is
                    // produced.
                    lit += "<br><b>'" + SPHttpUtility.HtmlEncode(siteName) + "'</b> site not found!";
                    dmp += "<li>Site not found:" + SPHttpUtility.HtmlEncode(cex.Message);
                    return;
                }
            }
            else
            {
                // With no site name the context web or root web is used. These objects belong to
                // SPContext, which is why the finally block below disposes only webs opened here.
                if (subsitesOnly)
                    spWeb = SPContext.Current.Web;
                else
                    spWeb = SPContext.Current.Site.RootWeb;
            }
            // The root's name, title, description and logo are read here for the tree's root node
            // and the org chart's root row.
            gComName = spWeb.Name;
            string gTitle = spWeb.Title;
            string gDescription = spWeb.Description;
            string gIcon = spWeb.SiteLogoUrl;
            try
            {
                #region Tree
                if (chartType == ChartTypes.Tree)
                {
                    treeView = new TreeView();
                    treeView.ShowLines = true;
                    // ShowLines and ExpandDepth are set twice; the later assignments win, so lines
                    // are off and the depth comes from expandNodes.
                    treeView.ExpandDepth = 0;
                    treeView.CssClass = "ZalsaZo";
                    treeView.LineImagesFolder = relativeIconPath;

                    treeView.SelectedNodeChanged += new System.EventHandler(TreeView_SelectedNodeChanged);
                    treeView.ShowLines = false;
                    treeView.ExpandDepth = expandNodes;
                    treeView.SelectedNodeStyle.CssClass = "AETVactive";
                    TreeNode root = new TreeNode(@"<span class=AESMroot>" + gTitle + "</span>", "");
                    // The root node expands and collapses instead of navigating, and its value is
                    // empty.
                    root.SelectAction = TreeNodeSelectAction.Expand;
                    // The root is filled by ProcessWeb before it is added to the TreeView.
                    this.ProcessWeb(spWeb, root);
                    treeView.Nodes.Add(root);
                    this.Controls.Add(treeView);
                    #endregion
                    // Returning here skips the other chart types; the finally block still disposes
                    // any web opened above.
                    return;
                }
                #endregion
                #region Orgchart
                if (chartType == ChartTypes.Orgchart)
                {
                    // The root row's id uses the same name-or-title fallback as ProcessWeb's
                    // parent id, so top-level rows attach to it.
                    string theName = gComName;
                    if (string.IsNullOrEmpty(theName))
                        theName = gTitle;
                    string theTitle = gTitle.Replace("'", "&#39;");
                    string theDesc = gDescription.Replace("'", "&#39;");
                    if (_ShowSiteIcon)
                    {
                        // The icon style is wrapped in a style attribute only here, before
                        // ProcessWeb inserts it after "<img ".
                        iconStyle = @"style=""" + iconStyle + @"""";
                        theTitle = "<img " + iconStyle + " src=\"" + gIcon + "\">" + theTitle;
                    }
                    theDesc = Regex.Replace(theDesc, @"\r\n?|\n", " ");
                    // The root row is assigned rather than appended, and its empty parent places
                    // it at the top of the chart. It has no leading comma, unlike the child rows.
                    rowData = "[{v:'" + theName + "', f:'" + theTitle + "'},'', '" + theDesc + "']\n";
                    ProcessWeb(spWeb, null);

                    return;
                }


                #endregion
                #region Tiles, List
                if (chartType == ChartTypes.Tiles || chartType == ChartTypes.List)
                {
                    // Tiles and list wrap the icon style with an extra top margin before the walk
                    // inserts it.
                    iconStyle = "style='margin-top:8px;" + iconStyle +"'";
                    if (!string.IsNullOrEmpty(cssStyle))
                    {
                        // The CSS property is HTML-encoded and appended to every tile's inline
                        // style.
                        tileStyle += SPHttpUtility.HtmlEncode(cssStyle);
                    }
                    ProcessWeb(spWeb, null);
                }
                #endregion
            }
            finally
            {
                // Only objects opened from a site name are disposed: the web always, and the site
                // collection when it came from an absolute URL.
                if (!string.IsNullOrEmpty(siteName))
                {
                    if (hasNewSiteName)
                        spSite.Dispose();
                    spWeb.Dispose();
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Skipped when disabled or in tile mode. On the first render with no stored date,
            // InstallDate is set to now, and SetPersonalizationDirty asks the manager to save the
            // changed property.
            if (isDisabled || !treeOK || isTile)
                return;
			if (trace)
                dmp += "<li><b>PreRender</b>";
            bool hasWPM = false;
            try
            {
                // A lookup failure is shown to the user and leaves hasWPM false, so the date is
                // not marked for saving.
                System.Web.UI.WebControls.WebParts.WebPartManager wpm = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);
                hasWPM = wpm != null;

            }
            catch (Exception ex)
            {
                lit += "Web Part Manager:" + ex.Message;
            }


            if (this.InstallDate == DateTime.MinValue)
            {
                InstallDate = DateTime.Now;
                if (hasWPM)
                    SetPersonalizationDirty();
            }
        }
        private bool tileEdit = false;
        private bool isTile = false;
        private bool isSPFx = false;
        int expandNodes = 0;
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Disabled parts write nothing at all, not even the license notice.
            if (isDisabled)
                return;

            #region License Info

            if (trace)
                dmp += "<li><b>Render</b>";

            string msg = "";
            int licensed = 0;

            // Key sources in order: the LicenseKey property, the AETV and then AEWB application
            // settings, a License.txt file in the feature folder, and, in tile mode only, the "lk"
            // query value.
            string theKey = _LicenseKey;
            if (string.IsNullOrEmpty(theKey))
                theKey = ConfigurationSettings.AppSettings["AETV"];
            if (string.IsNullOrEmpty(theKey))
                theKey = ConfigurationSettings.AppSettings["AEWB"];
            if (string.IsNullOrEmpty(theKey))
            {
                try
                {
                    // MapPath of the layouts folder is adjusted from a "\14" path to the running
                    // version. For example, C:\X\14\TEMPLATE\LAYOUTS on version 15 becomes
                    // C:\X\15\TEMPLATE\LAYOUTS.
                    string featDir = HttpContext.Current.Server.MapPath(@"~\_layouts");
						if (SPVersion == 15)
							featDir = featDir.Replace(@"\14", @"\15");
						else if (SPVersion == 16)
							featDir = featDir.Replace(@"\14", "\\16");
                    if (trace)
                        dmp += "<li>Feature Folder=" + featDir;
                    // The last folder is cut off, so the example above yields
                    // C:\X\15\TEMPLATE\Features\TalveVo\License.txt.
                    int p = featDir.LastIndexOf("\\");
                    string licFile = featDir.Substring(0, p) + @"\Features\TalveVo\License.txt";
                    if (trace)
						dmp +="<br>LicFile=" + licFile;
                    // The whole file content becomes the key. Any read failure leaves the key
                    // empty and is reported only in the trace.
                    StreamReader sr = new StreamReader(licFile);
                    theKey = sr.ReadToEnd();
                    if (trace)
                        dmp += "<br>LicKey=[" + (string.IsNullOrEmpty(theKey) ? "" : "***") + "]";
                    sr.Close();
                }
                catch (Exception ex1)
                {
                    if (trace)
                    {
                        dmp += "<br>License File Read Error:" + ex1.Message;
                    }
                }
            }
            if (string.IsNullOrEmpty(theKey) && isTile)
            {
                theKey = HttpContext.Current.Request.QueryString["lk"];
            }
            if (string.IsNullOrEmpty(theKey))
            {
                if (!isTile)
                {
                    // Days are counted from InstallDate. Installed 10 days ago shows "20 days
                    // left"; after more than 30 days the expiry message is set and licensed stays
                    // 0.
                    TimeSpan ts2 = DateTime.Now - InstallDate;
                    if (ts2.Days > 30)
                    {
                        msg = "30 day Evaluation period has expired!";
                    }
                    else
                    {
                        licensed = 4;
                        licenseInfo = "30 day Evaluation period: " + (30 - ts2.Days) + " days left";
                    }
                }
            }
            else
            {
                try
                {
                    licenseInfo = "";
                    // The defaults assume failure; only a passing check below clears msg and sets
                    // licensed.
                    msg = "Invalid License Key";
                    if (trace)
                        dmp += "<br>LicKey=[" + (string.IsNullOrEmpty(theKey) ? "" : "***") + "]";
                    // The key is dash-separated: a prefix, a variant, three numeric fields and a
                    // checksum field. A missing part or a non-numeric field throws and becomes
                    // "License Key Error".
                    string[] bits = theKey.Split('-');
                    if ((bits[0] == "AETV" && (bits[1] == "2" || bits[1] == "3")) || (bits[0] == "AEWB"))
                    {
                        int a1 = int.Parse(bits[2]);
                        int a2 = int.Parse(bits[3]);
                        int a3 = int.Parse(bits[4]);
                        int a4 = ((bits[0][2] - 64) * 1000) + (bits[0][3] - 64);
                        int a5 = (a1 + a2 + a3 + a4) % 999;
                        if (bits[0] == "AEWB")
                            a5 = (a1 + a2) % 99;
                        // When the checksum matches, the fourth part is compared with the number
                        // of days elapsed since a fixed reference day. One value of the fifth part
                        // keeps a days-left message even though the key is accepted.
                        if (a5 == int.Parse(bits[5]))
                        {
                            DateTime a6 = new DateTime(1951, 10, 17);
                            TimeSpan ts = DateTime.Now - a6;
                            int tsb = ts.Days;
                            if (bits[0] == "AEWB" && a2 < 27832)
                            {
                                msg = "Master License has expired!";
                            }
                            else if (tsb <= a2)
                            {
                                msg = "";
                                licensed = 4;
                                if (a3 == 11)
                                    msg = "Evaluation copy:" + (a2 - tsb) + " days left";
                            }
                            else
                            {
                                msg = "Trial License has expired!";
                            }

                        }
                    }
                }
                catch
                {
                    msg = "License Key Error";
                }
            }
            // The evaluation notice appears whenever no check succeeded outside tile mode,
            // including expired or invalid keys, with msg placed before it.
            if (licensed == 0 && !isTile)
                writer.Write(msg + @"<div style='clear:both'><b><a href='http://www.vendor.example/apps/page.asp?Q=5783'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2021 <a href='http://www.vendor.example'>EXAMPLE VENDOR LTD</a>)</div>");
            #endregion
            // The header option is written as raw HTML; when it comes from the query it was
            // encoded during option parsing.
            writer.Write(this.header);
            // EnsureChildControls guarantees the walk has filled rowData before it is written.
            // RenderChildren outputs the TreeView in tree mode.
            EnsureChildControls();

            RenderChildren(writer);
            // Output orgchart
            #region Orgcart
            if (chartType == ChartTypes.Orgchart)
            {
                if (trace)
                    dmp += rowData;
                // The chart script loads the Google Charts loader and draws once the orgchart
                // package is ready. The rows fill a three-column DataTable, and the nodeColors
                // lines style rows by index before drawing. allowHtml lets the f parts render as
                // links and images.
                lit += "<script type='text/javascript' src='https://www.gstatic.com/charts/loader.js'></script>\n";
                lit += "<script type='text/javascript'>\n";
                lit += "  google.charts.load('current', {packages:['orgchart']});\n";
                lit += "  google.charts.setOnLoadCallback(drawChart);\n";
                lit += "  function drawChart() {\n";
                lit += "    var data = new google.visualization.DataTable();\n";
                lit += "    data.addColumn('string', 'Name');\n";
                lit += "    data.addColumn('string', 'Parent');\n";
                lit += "    data.addColumn('string', 'Tooltip');\n";
                lit += "    data.addRows([" + rowData + "]);\n";
                lit += nodeColors;

                lit += "    var chart = new google.visualization.OrgChart(document.getElementById('orgchart'));\n";

                // The built-in node rules come first, so rules in the user's CSS that follow them
                // can override them.
                cssStyle = @".AESMnodeClass {vertical-align:middle;font-family:Segoe UI;font-size:11px;cursor:default;background-color:" + nodeColor + ";color:white;padding:3px}  .AESMnodeClass A {color:white !important} " + cssStyle;
                lit += "    chart.draw(data, {allowHtml:true, nodeClass:'AESMnodeClass', size:'" + nodeSize + "'});\n";
                lit += "  }\n";
                lit += "</script>\n";
                lit += "<div id='orgchart'></div>";
            }
            #endregion
            #region Tiles
            if (chartType == ChartTypes.Tiles)
            {
                writer.Write(rowData);
                // For tiles the custom CSS already went into each tile's inline style, so cssStyle
                // is replaced by the hover rules, including the one that reveals the edit dot.
                cssStyle = @".AESMtile:hover {opacity:0.75} .AESMeditbutton:hover span {visibility:visible !important;cursor:pointer}";
            }
            #endregion
            #region List
            if (chartType == ChartTypes.List)
            {
                writer.Write(rowData);
                cssStyle = @" .AESMlistitem:hover {text-decoration:underline}";
            }
            #endregion
            // lit is written after the chart markup, so error messages and the org chart container
            // appear below tiles or lists.
            writer.Write(this.lit);
            if (!string.IsNullOrEmpty(footer))
                writer.Write("<div style='clear:both'>" + footer + "</div>");

            // The style element is written last, after all markup, whatever the chart type.
            writer.Write(@"<style>" + cssStyle + @"</style>");
            if (isSPFx)
            {
                // In iframe mode the script sets the parent page's element "AEIF_" plus the ifr
                // value to this part's scroll height after load; an "ih" parameter suppresses it.
                // JavaScriptStringEncode keeps the query value inside the string literal.
                string iFrameNbr = HttpContext.Current.Request.QueryString["ifr"];
                string paramIH = HttpContext.Current.Request.QueryString["ih"];
                if (trace)
                    dmp += "<li>ih=" + SPHttpUtility.HtmlEncode(paramIH);
                if (string.IsNullOrEmpty(paramIH))
                {
                    string fc = "<script type=\"text/javascript\">\n";
                    fc += "window.onload=function() {window.parent.document.getElementById('AEIF_" + HttpUtility.JavaScriptStringEncode(iFrameNbr) + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
                    fc += "</script>\n";
                    writer.Write(fc);
                }
            }
            // Tile mode shows its own compact evaluation notice at the bottom, instead of the one
            // at the top.
            if (isTile && licensed == 0)
                writer.Write(@"<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.vendor.example/apps/page.asp?Q=5843' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2021 <a href='http://www.vendor.example' target=_blank>EXAMPLE VENDOR LTD</a></div>");
            // The trace list is written last, so it includes entries added during rendering, such
            // as the org chart rows.
            if (trace)
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + this.dmp + "</ul>");
        }
    }
}
