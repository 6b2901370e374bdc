// Stand-in for SharePoint 2010's page classes and encoders (Microsoft.SharePoint.WebControls,
// Microsoft.SharePoint.Utilities), not SharePoint itself: plain ASP.NET underneath.
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A page served from the _layouts folder.</summary>
    public class LayoutsPageBase : Page
    {
    }

    public class SPGridView : GridView
    {
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s)
        {
            return HttpUtility.HtmlEncode(s);
        }

        /// <summary>Escapes quotes, backslashes, markup and control characters as \uXXXX, for a script string literal.</summary>
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in scriptLiteralToEncode ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c) || " .,:;[]()&_-#!@".IndexOf(c) >= 0)
                    sb.Append(c);
                else
                    sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }
    }
}
