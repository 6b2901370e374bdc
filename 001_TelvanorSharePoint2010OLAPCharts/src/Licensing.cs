/*
 * Works out the license level of the running part from a configured license value, matched against
 * this server, site collection or site. The appSettings key and the license value are both
 * decrypted with Crypto, each with a different key. IsLicensed returns "Server", "SiteCollection",
 * "Site" or null. GetTrialHTML returns a decrypted message for display. DomainCompName yields the
 * same domain\machine text as Utils.GetDomainServerName.
 */
using System;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net.NetworkInformation;



namespace Telvanor.SharePoint2010.OLAPCharts
{
    public class Licensing
    {
        public static string IsLicensed()
        {
            string licenseLevel = null;
            try
            {


                string licKey = Crypto.DecryptString("9Pzt62N0y5WJZnjmPtLS8rxxOOhgcMN5jZthO5Nmq5A=",
                    Crypto.key2);
                // A missing or empty setting leaves the result null.
                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings[licKey]))
                {

                    string lic = Crypto.DecryptString(System.Configuration.ConfigurationManager.AppSettings[licKey],
                        Crypto.key1);

                    string[] puid = Regex.Split(lic, "@!@");
                    //First index: =0 Server, =1 SiteCollection, =2 Site
                    //Second index: = serverName api, siteCollectioGuid, siteGuid
                    //Third index: Part name = SPOLAPChart

                    if (puid.Length == 3 && puid[2] == "SPOLAPChart")
                    {
                        // Any other field count, part name or scope leaves null, and so does an
                        // identifier that differs in any character; the identifiers come from
                        // Utils, e.g. the current web's GUID string for Site.
                        switch (puid[0])
                        {
                            case "Server":
                                if (puid[1] == Utils.GetDomainServerName())
                                {
                                    licenseLevel = "Server";
                                }
                                break;
                            case "SiteCollection":
                                if (puid[1] == Utils.GetPortalName())
                                {
                                    licenseLevel = "SiteCollection";
                                }
                                break;
                            case "Site":
                                if (puid[1] == Utils.GetWebName())
                                {
                                    licenseLevel = "Site";
                                }
                                break;

                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // The error is written into the current response and null is returned, the same
                // result as having no license.
                System.Web.HttpContext.Current.Response.Write("Telvanor OLAP Chart Execption: " + ex.Message);
            }
            return licenseLevel;
        }

        public static string DomainCompName
        {
            // Both parts are lowercased and joined by a backslash, e.g. corp\web01.
            get { return IPGlobalProperties.GetIPGlobalProperties().DomainName.ToLower() + @"\" + Environment.MachineName.ToLower(); }
        }

        public static string GetTrialHTML()
        {
            string trialMessage=
                 Crypto.DecryptString("v4KL0nYPxAIZoCm3zYgf7yTS0wvWyDAGmz2ewQAnQwpaonKbeF4Dn/VKH6AFBlQeCObmQgWwihI2JWhsbk39smEP1Vod79RM9h3VtdI49adhD9VaHe/UTAEO9RTNrrYkZ2llDviKs5QCxNAqDZSdg7C6sxCU7l40",
                 Crypto.key2);
            
            return trialMessage;
        }
    }
}
