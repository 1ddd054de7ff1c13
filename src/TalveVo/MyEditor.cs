using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Security;
using System.Linq.Expressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;

namespace TalveVo
{
    /// <summary>
    /// MyEditor
    /// </summary>
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Title of EditorPain
            writer.Write("Sitemap Web Part<br>&nbsp;&nbsp;&copy; 2021 <a href='http://www.northwind-tools.example/sharepoint' title='Northwind Tools Sharepoint Homepage'>NORTHWIND TOOLS AG</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;Version 1.0.18</span>");
            // The details link opens in a new browser window.
            writer.Write("&nbsp;<a href='http://www.northwind-tools.example/apps/page.asp?Q=5783' target=_blank>(Details..)</a>");

            // show license info if valid
            if (ZalsaZo.licenseInfo != "")
            {
                // The license text goes on its own line and is shown in green.
                writer.Write("<br/>&nbsp;<font color=green>" + ZalsaZo.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// The editor holds no state, so there is nothing to load from the web part.
        /// </summary>
        public override void SyncChanges() { }

        /// <summary>
        /// Returning true reports success to the editor zone, though nothing is written back.
        /// </summary>
        public override Boolean ApplyChanges() { return true; }
    }
}
