/*
 * A SharePoint web part editor pane that renders fixed vendor and version markup, then an optional
 * license status line taken from the shared static SelneTor.licenseInfo, and edits no web part
 * properties.
 */
using System;



using System.Web.Configuration;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;

namespace TelvoTor
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            // Write emits these strings as raw markup with no encoding, so the links and entities
            // appear exactly as typed.
            writer.Write("&nbsp;&copy; 2017 <a href='http://www.vendor.example/sharepoint' title='Northwind Software Sharepoint Homepage'>NORTHWIND SOFTWARE AG</a>");
            writer.Write("<br><span style='color:gray'>&nbsp;&nbsp;Version 1.3.3</span>");
            writer.Write("&nbsp;&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5791' target=_blank>(Details..)</a>");

            // The status line is written only when SelneTor.licenseInfo is not empty; its text goes
            // into the markup unencoded, so it must already be valid HTML.
            if ( SelneTor.licenseInfo != "") {
                writer.Write("<br/>&nbsp;<font color=green>" + SelneTor.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// Left empty because the pane holds no input controls to fill from the web part.
        /// </summary>
        public override void SyncChanges()
        {
        }

        public override bool ApplyChanges()
        {
            // Reports success to the framework although nothing is saved.
            return true;

        }
    }
}
