/*
 * Serves a cached chart image as PNG. It looks up the ImageCacheKey query value in the ASP.NET
 * cache and writes that MemoryStream's bytes.
 */
using System;

using System.Linq;
using System.Web;
using System.IO;



namespace Telvanor.SharePoint2010.OLAPCharts
{
    public class ChartCacheHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }


        public void ProcessRequest(HttpContext context)
        {                     
                   
            string key = context.Request.QueryString["ImageCacheKey"];
            // A missing key or an expired entry writes nothing.
            object cached = string.IsNullOrEmpty(key) ? null : context.Cache[key];
            if (cached != null)
            {
                
                context.Response.ContentType = "image/png";
                Byte[] image = ((MemoryStream)cached).ToArray(); 
                context.Response.BinaryWrite(image);
            }
        }
    }


}
