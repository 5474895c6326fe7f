/*
 * Renders a read-only information panel in the web part's editor zone: fixed HTML text and links,
 * plus RensaTra.licenseInfo in green when it is non-empty.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;

namespace SeltaNia
{
  public class MyEditor : EditorPart
  {
    protected override void RenderContents(HtmlTextWriter writer)
    {
      writer.Write("Document Rollup Web Part<br>&copy; 2023 <a href='http://www.northwind.example/sharepoint' title='Northwind Solutions Sharepoint Homepage'>NORTHWIND SOLUTIONS</a>");
      writer.Write("<br><span style='color:gray'>Version 1.2.14</span>");
      writer.Write("&nbsp;<a href='http://www.northwind.example/apps/page.asp?Q=5812' target=_blank>(Details..)</a>");
      if (RensaTra.licenseInfo != "")
      {
        writer.Write("<br/><font color=green>" + RensaTra.licenseInfo + "</font>");
      }
    }

    /// <summary>
    /// There are no editor fields, so nothing is loaded from the web part.
    /// </summary>
    public override void SyncChanges()
    {
    }

    public override bool ApplyChanges()
    {
      // Reports success without altering the web part.
      return true;
    }
  }
}
