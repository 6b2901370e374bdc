/*
 * Appends one line per call, stamped with the local short date and time and a tab, to
 * Installation.log in the current directory, creating the file if it is missing.
 */
using System;
using System.IO;

namespace Telvanor.WebPart.Setup
{
    public class SetupLog
    {
        public static void Log(string message)
        {
            StreamWriter log = null;

            try
            {
                log = File.AppendText("Installation.log");
                log.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "\t" + message);
                log.Close();
            }
            finally
            {
                if (log != null)
                    log.Close();
            }
        }
    }
}
