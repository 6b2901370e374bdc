/*
 * Lists six theme options as an enum, each with a fixed integer value.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace Telvanor.SharePoint2010.OLAPCharts
{
    /// <summary>
    /// The explicit values 0 to 5 keep each member's number the same if members are reordered.
    /// </summary>
    public enum Theme
    {
        Blue=0,
        White=1,
        Warm=2,
        BlueGradient=3,
        WhiteGradient=4,
        WarmGradient=5
    }
}
