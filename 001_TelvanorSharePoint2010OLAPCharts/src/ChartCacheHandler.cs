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
            if (!string.IsNullOrEmpty(key) && context.Cache[key] != null)
            {
                
                context.Response.ContentType = "image/png";
                Byte[] image = ((MemoryStream)context.Cache[key]).ToArray(); 
                context.Response.BinaryWrite(image);
            }
        }
    }


}
