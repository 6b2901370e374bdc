/*
 * Starts the setup wizard on its first form, unless the executable is running from a temporary
 * folder, in which case it asks the user to extract the zip and exits.
 */
using System;
using System.Windows.Forms;

namespace Telvanor.WebPart.Setup
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Both tests need a match after position 0; the second lowercases the path to catch
            // the short 8.3 form of the temp folder.
            if (Application.ExecutablePath.IndexOf(@"\AppData\Local\Temp\") > 0 ||
                Application.ExecutablePath.ToLower().IndexOf(@"locals~1\temp\") > 0)
            {
                MessageBox.Show("Please, extract contents of OLAPChartsSetup.zip to local folder and run Setup.exe from that location.", "Telvanor OLAPCharts Setup");
                return;
            }

            Application.Run(new frm01Start());
        }
    }
}
