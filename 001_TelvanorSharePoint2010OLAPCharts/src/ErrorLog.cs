/*
 * Exposes a static Log method that takes an exception and reads its message.
 */
using System;

namespace Telvanor.SharePoint2010.OLAPCharts
{
    public class ErrorLog
    {
         
        public static void Log (Exception ex)
        {
            string errMessage=ex.Message;
        }
            
    }
}
