/*
 * Nests the web part's option enums in the RensaTra partial class, so they are referenced as
 * RensaTra.ListTypes, RensaTra.Dates and so on.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;

namespace SeltaNia
{
  public partial class RensaTra : System.Web.UI.WebControls.WebParts.WebPart
  {
    // List Types
    public enum ListTypes
    {
      Document,
      Picture,
      Wiki,
      Page,
      Asset,
      Form
    }

    // Title Columns
    public enum TitleColumns
    {
      Title,
      Name
    }

    // Dates
    public enum Dates
    {
      Created,
      Modified
    }

    // Pictures
    public enum Pictures
    {
      /// <summary>
      /// As the first member, none is zero, the default for an unset Pictures value.
      /// </summary>
      none,
      Author,
      SiteIcon,
      Preview,
      FileIcon,
      RoundFileIcon
    }
  }
}
