// Stand-in for SharePoint 2010's page classes, encoders and form digest (Microsoft.SharePoint.WebControls,
// Microsoft.SharePoint.Utilities), not SharePoint itself: plain ASP.NET underneath. A form digest is
// an HMAC, under a key made at the server's start, of the web's ID and the time it was given.
using System;
using System.Security.Cryptography;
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

    /// <summary>Writes a new form digest into the hidden field __REQUESTDIGEST, which the page's posts carry.</summary>
    public class FormDigest : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"__REQUESTDIGEST\" id=\"__REQUESTDIGEST\" value=\""
                + Utilities.SPUtility.Digest(DateTime.UtcNow.Ticks) + "\" />");
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        static readonly byte[] key = Guid.NewGuid().ToByteArray();
        static readonly TimeSpan timeout = TimeSpan.FromMinutes(30);

        internal static string Digest(long ticks)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(SPContext.Current.Web.ID + "," + ticks));
                return "0x" + BitConverter.ToString(hash).Replace("-", "") + "," + ticks;
            }
        }

        /// <summary>Whether the request's __REQUESTDIGEST field is a digest given for the current web in the last 30 minutes.</summary>
        public static bool ValidateFormDigest()
        {
            string digest = HttpContext.Current.Request.Form["__REQUESTDIGEST"];
            long ticks;
            if (digest == null || !long.TryParse(digest.Substring(digest.IndexOf(',') + 1), out ticks))
                return false;
            long age = DateTime.UtcNow.Ticks - ticks;
            return age >= 0 && age <= timeout.Ticks && digest == Digest(ticks);
        }
    }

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
