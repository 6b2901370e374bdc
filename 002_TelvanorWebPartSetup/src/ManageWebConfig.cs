/*
 * Registers an ASP.NET chart image handler and a fixed set of appSettings keys in a SharePoint web
 * application's web.config, and reads or writes the license key entry there. There are two install
 * routes. InstallWebConfig1 and InstallWebConfig2 queue SPWebConfigModification entries under one
 * owner string, save them on the web application and have the farm's content service apply them.
 * InstallWebConfigOLD instead loads the physical web.config for a port number, lets three private
 * helpers edit the XmlDocument in place, and saves only when one of them reports a change. Each
 * install step looks for an existing entry before adding one, and the license methods work on the
 * appSettings entry that the install creates with an empty value.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Telvanor.WebPart.Setup
{
    class ManageWebConfig
    {
        /// <summary>
        /// Queues EnsureSection modifications so that three parent sections exist: httpHandlers
        /// under system.web, handlers under system.webServer, and appSettings under configuration.
        /// It then saves the modifications and applies them to the web.config files. Returns true
        /// only when the whole try block completes; any exception is logged with one fixed message
        /// and the method returns false, so the caller cannot tell which step failed.
        /// </summary>
        internal static bool InstallWebConfig1(SPWebApplication webApp)
        {
            bool result = false;
            try
            {
                #region * Http Handlers

               SPWebConfigModification modHttpHandlers = null;

               // The lookup matches Owner and Name together, so an entry registered by an earlier
               // run is found and not queued again. A modification with the same Name under a
               // different owner does not count, and a new one is queued next to it.
               if(webApp.WebConfigModifications.FirstOrDefault(w => 
               w.Owner == "Telvanor.OLAPCharts" && w.Name== "httpHandlers") == null) 
               {
                    modHttpHandlers = new SPWebConfigModification();
                    modHttpHandlers.Path = "configuration/system.web";
                    modHttpHandlers.Name = "httpHandlers";
                    modHttpHandlers.Owner = "Telvanor.OLAPCharts";
                    // EnsureSection creates the element named by Name under Path when it is
                    // missing, and leaves an existing element and its children in place.
                    modHttpHandlers.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                    webApp.WebConfigModifications.Add(modHttpHandlers);
               }

                #endregion

                #region * Handlers

                SPWebConfigModification modHandlers = null;

                if(webApp.WebConfigModifications.FirstOrDefault(
                    w => w.Owner == "Telvanor.OLAPCharts" && w.Name == "handlers") == null)
                {
                    modHandlers = new SPWebConfigModification();
                    modHandlers.Path = "configuration/system.webServer";
                    modHandlers.Name = "handlers";
                    modHandlers.Owner = "Telvanor.OLAPCharts";
                    modHandlers.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                    webApp.WebConfigModifications.Add(modHandlers);
                }

                #endregion

                #region * App Settings

                SPWebConfigModification modAppSettings = null;

                if (webApp.WebConfigModifications.FirstOrDefault(
                    w => w.Owner == "Telvanor.OLAPCharts" && w.Name == "appSettings") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Path = "configuration";
                    modAppSettings.Name = "appSettings";
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                    webApp.WebConfigModifications.Add(modAppSettings);
                }
                // Update saves the modification collection on the web application object, so the
                // apply step below can see the newly queued entries.
                webApp.Update();
                #endregion

                // The farm's content web service writes the pending modifications into the
                // web.config files of the web applications it serves; until this call the files
                // themselves are unchanged.
                SPWebService contentService = webApp.Farm.Services.GetValue<SPWebService>();
                contentService.ApplyWebConfigModifications();

                webApp.Update();

                // Reached only when nothing above threw, so a true result means the modifications
                // were both saved and applied.
                result = true;
            }
            catch (Exception)
            {
                SetupLog.Log("Error while updating web.config");
            }
            return result;
        }

        /// <summary>
        /// Queues EnsureChildNode modifications for the chart image handler in both handler
        /// sections and for the fixed appSettings keys, then saves and applies them the same way as
        /// InstallWebConfig1. The child nodes go under the sections that InstallWebConfig1 ensures.
        /// Returns false and logs one fixed message when any step throws.
        /// </summary>
        internal static bool InstallWebConfig2(SPWebApplication webApp)
        {
            bool result = false;
            try
            {
              

                #region * Http Handlers

                SPWebConfigModification modHttpHandlers = null;

                // Only Owner and Name are compared, so changing the Value below will not reach a
                // web application where an entry with this Name is already registered; the stored
                // entry keeps its old Value.
                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@path='ChartImg.axd']") == null)
                {
                    modHttpHandlers = new SPWebConfigModification();
                    modHttpHandlers.Owner = "Telvanor.OLAPCharts";
                    modHttpHandlers.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modHttpHandlers.Path = "/configuration/system.web/httpHandlers";
                    // For EnsureChildNode, Name is an XPath relative to Path that must select the
                    // node that Value creates. Here add[@path='ChartImg.axd'] matches the element
                    // in Value because that element carries path="ChartImg.axd", so the two must
                    // be changed together.
                    modHttpHandlers.Name = "add[@path='ChartImg.axd']";
                    modHttpHandlers.Value = @"<add path=""ChartImg.axd"" verb=""GET,HEAD"" type=""System.Web.UI.DataVisualization.Charting.ChartHttpHandler, System.Web.DataVisualization, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"" validate=""false"" />";
                    webApp.WebConfigModifications.Add(modHttpHandlers);
                }
                

                #endregion

                #region * Handlers

                // The earlier object is already held by the collection, so the variable can be
                // reused for the next modification.
                modHttpHandlers = null;

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@name='ChartImageHandler']") == null)
                {
                    modHttpHandlers = new SPWebConfigModification();
                    modHttpHandlers.Owner = "Telvanor.OLAPCharts";
                    modHttpHandlers.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    // The integratedMode precondition limits this entry to the IIS integrated
                    // pipeline, while the httpHandlers entry above serves the classic pipeline;
                    // both send ChartImg.axd with GET or HEAD to the same handler type.
                    modHttpHandlers.Path = "/configuration/system.webServer/handlers";
                    modHttpHandlers.Name = "add[@name='ChartImageHandler']";
                    modHttpHandlers.Value = @"<add name=""ChartImageHandler"" preCondition=""integratedMode"" verb=""GET,HEAD"" path=""ChartImg.axd"" type=""System.Web.UI.DataVisualization.Charting.ChartHttpHandler, System.Web.DataVisualization, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"" />";
                    webApp.WebConfigModifications.Add(modHttpHandlers);
                }

                #endregion

                #region * AppSettings

               SPWebConfigModification modAppSettings = null;

                // Each appSettings key gets its own modification, with a Name of the form
                // add[@key=...]. Each key is therefore checked on its own: a key already
                // registered is skipped while the missing ones are still queued.
                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='ChartImageHandler']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='ChartImageHandler']";
                    // This is the same settings string that installAppSettings writes, so both
                    // install routes leave an identical ChartImageHandler entry.
                    modAppSettings.Value = @"<add key=""ChartImageHandler"" value=""storage=memory;timeout=20;url=~/tempImages/;"" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_OLAPCharts_LicenseKey']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_OLAPCharts_LicenseKey']";
                    // The entry is created with an empty value. InstallLicenseKey fills it later,
                    // and isLicensed treats an empty value as unlicensed.
                    modAppSettings.Value = @"<add key=""Telvanor_OLAPCharts_LicenseKey"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_OLAPCharts_EnableCache']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_OLAPCharts_EnableCache']";
                    // Apart from the chart handler settings, the cache flag is the only key here
                    // written with a non-empty default, "0".
                    modAppSettings.Value = @"<add key=""Telvanor_OLAPCharts_EnableCache"" value=""0"" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                // The remaining Default keys are all written with empty values, matching the keys
                // and values that installAppSettings adds.
                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_CubeName']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_CubeName']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_CubeName"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_Server']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_Server']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_Server"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_OLAPDatabase']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_OLAPDatabase']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_OLAPDatabase"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_FontName']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_FontName']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_FontName"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_FontColor']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_FontColor']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_FontColor"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_FontSize']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_FontSize']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_FontSize"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_ChartTheme']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_ChartTheme']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_ChartTheme"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }

                if (webApp.WebConfigModifications.FirstOrDefault(w =>
                w.Owner == "Telvanor.OLAPCharts" && w.Name == "add[@key='Telvanor_Default_ChartColorPallete']") == null)
                {
                    modAppSettings = new SPWebConfigModification();
                    modAppSettings.Owner = "Telvanor.OLAPCharts";
                    modAppSettings.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                    modAppSettings.Path = "/configuration/appSettings";
                    modAppSettings.Name = "add[@key='Telvanor_Default_ChartColorPallete']";
                    modAppSettings.Value = @"<add key=""Telvanor_Default_ChartColorPallete"" value="""" />";
                    webApp.WebConfigModifications.Add(modAppSettings);
                }
                #endregion

                // This is the same save, apply, save sequence as InstallWebConfig1. The apply step
                // runs even when nothing new was queued above, and then it applies whatever
                // modifications are already stored.
                webApp.Update();

                SPWebService contentService = webApp.Farm.Services.GetValue<SPWebService>();
                contentService.ApplyWebConfigModifications();

                webApp.Update();

                result = true;
            }
            catch (Exception)
            {
                SetupLog.Log("Error while updating web.config");
            }
            return result;
        }

        // Old web.config modification style.
        internal static bool InstallWebConfigOLD(string portNumber)
        {
            // The path is the SharePoint virtual directory folder for the given port, so
            // portNumber "80" loads C:\inetpub\wwwroot\wss\VirtualDirectories\80\web.config. Load
            // throws if no file is at that path, and nothing in this method catches the exception.
            XmlDocument doc = new XmlDocument();
            doc.Load("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\" + portNumber + "\\web.config");

            // Each helper is called and its result stored before the combined test, so all three
            // run even after an earlier one has changed the document. Putting the calls inside the
            // || expression would stop at the first true.
            bool httpHandlerAdded = installHttpHandler(doc);
            bool handlerAdded = installHandlers(doc);
            bool appSettingsAdded = installAppSettings(doc);

            // The file is written only when a helper changed the document, so a second run over an
            // already updated file leaves it untouched and returns false. For example, results of
            // false, false and true (only appSettings keys added) still lead to the save and a
            // true result.
            if (httpHandlerAdded ==true || handlerAdded ==true || appSettingsAdded==true)
            {
                doc.Save("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\" + portNumber + "\\web.config");
                SetupLog.Log("web.config updated");
                return true;
            }
            SetupLog.Log("web.config ok");
            return false;
        }

        /// <summary>
        /// Uses the first appSettings element in the document, creating one under the first
        /// configuration element when none exists, then appends an add element for each fixed key
        /// that it lacks. It returns false without changes when neither element exists. A newly
        /// created appSettings has none of the keys, so keys are always added after it and the true
        /// result also covers saving the new section.
        /// </summary>
        private static bool installAppSettings(XmlDocument doc)
        {
            bool result = false;
            bool isExists = false;
            // GetElementsByTagName searches every depth in document order, so the element taken at
            // index 0 is the first appSettings in the file, wherever it is nested.
            XmlNodeList nodes = doc.GetElementsByTagName("appSettings");
            if (nodes.Count > 0)
            {
                isExists = true;
            }

            XmlElement appSettings = null;

            if (!isExists)
            {
                SetupLog.Log("appSettings not found!");
                XmlNodeList config = doc.GetElementsByTagName("configuration");
                if (config.Count == 0)
                {
                    SetupLog.Log("Configuration tag not found!");
                    return false;
                }
                // The element returned by AddElement becomes the parent for every key added below.
                appSettings = XMLHelper.AddElement((XmlElement)config[0], "appSettings");
                SetupLog.Log("appSettings created");
            }
            else
            {
                appSettings = (XmlElement)nodes[0];
            }

            // The XPath is relative to appSettings, so only its direct add children are tested; a
            // matching key elsewhere in the file does not count. Each block sets result on its
            // own, so an existing key never stops the later keys from being added.
            if (appSettings.SelectNodes("add[@key='ChartImageHandler']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "ChartImageHandler");
                XMLHelper.AddAttribute(add, "value", "storage=memory;timeout=20;url=~/tempImages/;");
                result = true;
            }

            if (appSettings.SelectNodes("add[@key='Telvanor_OLAPCharts_LicenseKey']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_OLAPCharts_LicenseKey");
                XMLHelper.AddAttribute(add, "value", "");

                result = true;
            }

            if (appSettings.SelectNodes("add[@key='Telvanor_OLAPCharts_EnableCache']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_OLAPCharts_EnableCache");
                // As in the modification route, the cache flag defaults to "0" and every other
                // Telvanor key defaults to an empty string.
                XMLHelper.AddAttribute(add, "value", "0");

                result = true;
            }

            if (appSettings.SelectNodes("add[@key='Telvanor_Default_CubeName']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_CubeName");
                XMLHelper.AddAttribute(add, "value", "");
                result = true;
            }

            if (appSettings.SelectNodes("add[@key='Telvanor_Default_Server']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_Server");
                XMLHelper.AddAttribute(add, "value", "");
                result = true;
            }

            if (appSettings.SelectNodes("add[@key='Telvanor_Default_OLAPDatabase']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_OLAPDatabase");
                XMLHelper.AddAttribute(add, "value", "");
                result = true;
            }
            if (appSettings.SelectNodes("add[@key='Telvanor_Default_FontName']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_FontName");
                XMLHelper.AddAttribute(add, "value", "");
                result = true;
            }
            if (appSettings.SelectNodes("add[@key='Telvanor_Default_FontColor']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_FontColor");
                XMLHelper.AddAttribute(add, "value", "");
                result = true; 
            }
            if (appSettings.SelectNodes("add[@key='Telvanor_Default_FontSize']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_FontSize");
                XMLHelper.AddAttribute(add, "value", "");
                result = true;
            }
            if (appSettings.SelectNodes("add[@key='Telvanor_Default_ChartTheme']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_ChartTheme");
                XMLHelper.AddAttribute(add, "value", "");
                result = true;
            }
            if (appSettings.SelectNodes("add[@key='Telvanor_Default_ChartColorPallete']").Count == 0)
            {
                XmlElement add = XMLHelper.AddElement(appSettings, "add");
                XMLHelper.AddAttribute(add, "key", "Telvanor_Default_ChartColorPallete");
                XMLHelper.AddAttribute(add, "value", "");

                result = true;
            }
            
            return result;
        }

        internal static bool doesExistsChildWithAttribute()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\80\\web2.config");
            XmlNodeList nodes = doc.SelectNodes("appSettings/add[@key='ChartImageHandler']");

            XDocument xd = XDocument.Load("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\80\\web.config");
            var result = from e in xd.Elements("add")
                         select e;


            string a = string.Empty;
            foreach (var res in result)
            {
                a += res.ToString();
            }
            
            MessageBox.Show(a);
            return true;
      
        }



        /// <summary>
        /// Adds the chart image handler to the IIS handlers section only when the document has
        /// exactly one handlers element. With none or several, it logs and returns false without
        /// creating anything, unlike installAppSettings, which creates a missing section. Returns
        /// true only when it appended the entry.
        /// </summary>
        private static bool installHandlers(XmlDocument doc)
        {
            XmlNodeList nodes = doc.GetElementsByTagName("handlers");
            if (nodes.Count == 0)
            {
                SetupLog.Log("Tag handlers not found.");
            }
            else if (nodes.Count > 1)
            {
                SetupLog.Log("Tag handlers found more then once.");
            }
            else
            {
                XmlNode handlersNode = nodes[0];
                bool chartHandlerFound = false;
                // Only direct children of the handlers element are scanned, and the first matching
                // add ends the loop.
                foreach (XmlNode node in handlersNode.ChildNodes)
                {
                    if (node.Name == "add" && node.Attributes["path"] != null && node.Attributes["name"].Value == "ChartImageHandler")
                    {
                        chartHandlerFound = true;
                        break;
                    }
                }
                if (chartHandlerFound)
                {
                    SetupLog.Log("ChartImageHandler found in handlers");
                    return false;
                }

                else
                {
                    // The attributes and values are the same as the Value string of the handlers
                    // modification in InstallWebConfig2, so both install routes produce the same
                    // element.
                    XmlElement add = XMLHelper.AddElement((XmlElement)handlersNode, "add");
                    XMLHelper.AddAttribute(add, "name", "ChartImageHandler");
                    XMLHelper.AddAttribute(add, "preCondition", "integratedMode");
                    XMLHelper.AddAttribute(add, "path", "ChartImg.axd");
                    XMLHelper.AddAttribute(add, "verb", "GET,HEAD");
                    XMLHelper.AddAttribute(add, "type", "System.Web.UI.DataVisualization.Charting.ChartHttpHandler, System.Web.DataVisualization, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                    SetupLog.Log("ChartImageHandler created in handlers");

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Has the same structure as installHandlers, but for the system.web httpHandlers section,
        /// and identifies an existing entry by its path attribute. For example, one httpHandlers
        /// element whose add children all have other path values gets a new add with
        /// validate="false", and the method returns true.
        /// </summary>
        private static bool installHttpHandler(XmlDocument doc)
        {
            XmlNodeList nodes = doc.GetElementsByTagName("httpHandlers");
            if (nodes.Count == 0)
            {
                SetupLog.Log("Tag httpHandlers not found.");
            }
            else if (nodes.Count > 1)
            {
                SetupLog.Log("Tag httpHandlers found more then once.");
            }
            else
            {
                XmlNode httpHandlersNode = nodes[0];
                bool chartHandlerFound = false;
                foreach (XmlNode node in httpHandlersNode.ChildNodes)
                {
                    // The path attribute is checked for null before its Value is read, so add
                    // elements without a path are skipped rather than causing an exception.
                    if (node.Name == "add" && node.Attributes["path"] != null && node.Attributes["path"].Value == "ChartImg.axd")
                    {
                        chartHandlerFound = true;
                        break;
                    }
                }
                if (chartHandlerFound)
                {
                    SetupLog.Log("ChartImg.axd found in httpHandlers");
                    return false;
                }
                else
                {
                    XmlElement add = XMLHelper.AddElement((XmlElement)httpHandlersNode, "add");

                    XMLHelper.AddAttribute(add, "path", "ChartImg.axd");
                    XMLHelper.AddAttribute(add, "verb", "GET,HEAD");
                    XMLHelper.AddAttribute(add, "type", "System.Web.UI.DataVisualization.Charting.ChartHttpHandler, System.Web.DataVisualization, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                    XMLHelper.AddAttribute(add, "validate", "false");
                    SetupLog.Log("ChartImg.axd created in httpHandlers");

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the license key into the existing Telvanor_OLAPCharts_LicenseKey entry and saves
        /// the file. The entry has to be created beforehand by the web.config install; this method
        /// never creates it and throws when it is missing.
        /// </summary>
        internal static void InstallLicenseKey(string licKey, string portNumber)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\" + portNumber + "\\web.config");

            // The leading // searches at any depth, and only the first match is changed; any later
            // entries with the same key keep their values.
            XmlNodeList nodes = doc.SelectNodes("//appSettings/add[@key='Telvanor_OLAPCharts_LicenseKey']");

            if (nodes.Count == 0)
            {
                throw new Exception("Lincense registration 'Telvanor_OLAPCharts_LicenseKey' key cannot be found in web.config." + System.Environment.NewLine +
                    "Please, Retract and again Deploy solution before your import license key.");
            }

            XmlNode licenseEntry = nodes[0];

            // The key is written exactly as given, so passing an empty string makes isLicensed
            // report false again.
            licenseEntry.Attributes["value"].Value = licKey;

            // This writes straight to the physical file for the port rather than through the
            // modification collection used by InstallWebConfig2, so the change affects only the
            // file at this path. Exceptions from Load or Save reach the caller.
            doc.Save("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\" + portNumber + "\\web.config");

        }

        /// <summary>
        /// Reports whether the first license entry in the port's web.config has a non-empty value
        /// attribute. Returns false when the entry is missing, has no value attribute, or holds an
        /// empty string. Only IsNullOrEmpty is tested, so a value of a single space counts as
        /// licensed. A missing file makes Load throw instead of returning false.
        /// </summary>
        internal static bool isLicensed(string portNumber)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\" + portNumber + "\\web.config");

            XmlNodeList nodes = doc.SelectNodes("//appSettings/add[@key='Telvanor_OLAPCharts_LicenseKey']");

            if (nodes.Count == 0)
            {
               return false;
            }

            XmlNode licenseEntry = nodes[0];

            XmlAttribute result = licenseEntry.Attributes["value"];
            if (result != null)
            {
                if (!string.IsNullOrEmpty(result.Value))
                {
                    return true;
                }
            }
            return false;

        }
    }
}
