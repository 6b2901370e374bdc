// Stand-in for SharePoint 2010's farm administration API (Microsoft.SharePoint.Administration), not
// SharePoint itself: the farm is one XML file, farm.xml in the working directory, and every call
// reads or writes it, so a second run of the setup sees what the first one did.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    internal static class FarmFile
    {
        internal static XDocument Load()
        {
            return XDocument.Load(Path.GetFullPath("farm.xml"));
        }

        internal static void Save(XDocument farm)
        {
            farm.Save(Path.GetFullPath("farm.xml"));
        }

        internal static XElement WebApplication(XDocument farm, Guid id)
        {
            return farm.Root.Elements("webApplication").First(w => (Guid)w.Attribute("id") == id);
        }

        internal static XElement Site(XDocument farm, Guid id)
        {
            return farm.Root.Descendants("site").First(s => (Guid)s.Attribute("id") == id);
        }
    }

    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public SPSolutionCollection Solutions
        {
            get { return new SPSolutionCollection(); }
        }

        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(); }
        }
    }

    public class SPServiceCollection
    {
        public T GetValue<T>() where T : class
        {
            // SharePoint returns the farm's service of type T. This stub returns a new
            // SPWebService on every call, so any T that SPWebService cannot be cast to gives null.
            return new SPWebService() as T;
        }
    }

    public class SPSolutionCollection : IEnumerable<SPSolution>
    {
        /// <summary>Adds a .wsp (a CAB file) to the store under the SolutionId of its manifest.xml.</summary>
        public SPSolution Add(string path)
        {
            string folder = Path.Combine(Path.GetTempPath(), "wsp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var gcab = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcab",
                    "-x -C \"" + folder + "\" \"" + Path.GetFullPath(path) + "\"") { UseShellExecute = false });
                gcab.WaitForExit();
                string manifest = Path.Combine(folder, "manifest.xml");
                if (gcab.ExitCode != 0 || !File.Exists(manifest))
                    throw new FileNotFoundException("The solution file " + path + " could not be read.");
                Guid id = new Guid(XDocument.Load(manifest).Root.Attribute("SolutionId").Value);
                var farm = FarmFile.Load();
                // SharePoint refuses a solution whose name is already in the solution store. This
                // stub appends another entry each time, so the same SolutionId can appear twice.
                farm.Root.Add(new XElement("solution", new XAttribute("id", id), new XAttribute("file", Path.GetFileName(path))));
                FarmFile.Save(farm);
                return new SPSolution(id);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        public IEnumerator<SPSolution> GetEnumerator()
        {
            return FarmFile.Load().Root.Elements("solution").Select(s => new SPSolution((Guid)s.Attribute("id"))).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPSolution
    {
        readonly Guid _id;

        internal SPSolution(Guid id)
        {
            _id = id;
        }

        public Guid Id { get { return _id; } }
        public Guid SolutionId { get { return _id; } }

        XElement Element(XDocument farm)
        {
            return farm.Root.Elements("solution").First(s => (Guid)s.Attribute("id") == _id);
        }

        public Collection<SPWebApplication> DeployedWebApplications
        {
            get
            {
                var farm = FarmFile.Load();
                return new Collection<SPWebApplication>(Element(farm).Elements("deployed")
                    .Select(d => new SPWebApplication(FarmFile.WebApplication(farm, (Guid)d.Attribute("webApplication")))).ToList());
            }
        }

        public void Deploy(DateTime deploymentTime, bool globalInstallWPPackDlls, Collection<SPWebApplication> webApplications, bool force)
        {
            // SharePoint schedules a timer job to deploy at deploymentTime. This stub ignores
            // deploymentTime, globalInstallWPPackDlls and force, and records the deployment at
            // once.
            var farm = FarmFile.Load();
            XElement solution = Element(farm);
            foreach (SPWebApplication webApp in webApplications)
            {
                if (!solution.Elements("deployed").Any(d => (Guid)d.Attribute("webApplication") == webApp.Id))
                    solution.Add(new XElement("deployed", new XAttribute("webApplication", webApp.Id)));
            }
            FarmFile.Save(farm);
        }

        public void Upgrade(string path)
        {
            // SharePoint schedules an upgrade job that replaces the deployed files. This stub only
            // records the new file name and the current time.
            var farm = FarmFile.Load();
            Element(farm).SetAttributeValue("file", Path.GetFileName(path));
            Element(farm).SetAttributeValue("upgraded", DateTime.Now);
            FarmFile.Save(farm);
        }

        public void RetractLocal(Collection<SPWebApplication> webApplications)
        {
            var farm = FarmFile.Load();
            Element(farm).Elements("deployed").Where(d => webApplications.Any(w => w.Id == (Guid)d.Attribute("webApplication"))).Remove();
            FarmFile.Save(farm);
        }
    }

    public class SPApplicationPool
    {
        public string Name { get; internal set; }
    }

    public class SPWebApplication
    {
        internal SPWebApplication(XElement element)
        {
            Id = (Guid)element.Attribute("id");
            IsAdministrationWebApplication = (bool?)element.Attribute("centralAdministration") ?? false;
            ApplicationPool = new SPApplicationPool { Name = (string)element.Attribute("appPool") };
            Port = (string)element.Attribute("port");
            WebConfigModifications = new Collection<SPWebConfigModification>(element.Elements("webConfigModification")
                .Select(m => new SPWebConfigModification
                {
                    Owner = (string)m.Attribute("owner"),
                    Name = (string)m.Attribute("name"),
                    Path = (string)m.Attribute("path"),
                    Value = (string)m.Attribute("value"),
                    Type = (SPWebConfigModification.SPWebConfigModificationType)Enum.Parse(typeof(SPWebConfigModification.SPWebConfigModificationType), (string)m.Attribute("type"))
                }).ToList());
        }

        public Guid Id { get; private set; }
        public bool IsAdministrationWebApplication { get; private set; }
        public SPApplicationPool ApplicationPool { get; private set; }
        internal string Port { get; private set; }
        public Collection<SPWebConfigModification> WebConfigModifications { get; private set; }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(Id); }
        }

        /// <summary>Stores the web.config modifications queued on this object in the farm file.</summary>
        public void Update()
        {
            var farm = FarmFile.Load();
            XElement element = FarmFile.WebApplication(farm, Id);
            element.Elements("webConfigModification").Remove();
            foreach (SPWebConfigModification m in WebConfigModifications)
            {
                element.Add(new XElement("webConfigModification", new XAttribute("owner", m.Owner ?? ""), new XAttribute("name", m.Name ?? ""),
                    new XAttribute("path", m.Path ?? ""), new XAttribute("type", m.Type), new XAttribute("value", m.Value ?? "")));
            }
            FarmFile.Save(farm);
        }
    }

    public class SPSiteCollection
    {
        readonly Guid _webApplicationId;

        internal SPSiteCollection(Guid webApplicationId)
        {
            _webApplicationId = webApplicationId;
        }

        public int Count
        {
            get { return FarmFile.WebApplication(FarmFile.Load(), _webApplicationId).Elements("site").Count(); }
        }

        public SPSite this[int index]
        {
            get
            {
                var sites = FarmFile.WebApplication(FarmFile.Load(), _webApplicationId).Elements("site").ToList();
                if (index >= sites.Count)
                    throw new ArgumentOutOfRangeException("index", "The web application has no site collection at " + index + ".");
                return new SPSite((string)sites[index].Attribute("url"));
            }
        }
    }

    public class SPWebService
    {
        public static SPWebService ContentService
        {
            get { return new SPWebService(); }
        }

        public IEnumerable<SPWebApplication> WebApplications
        {
            get { return FarmFile.Load().Root.Elements("webApplication").Select(w => new SPWebApplication(w)).ToList(); }
        }

        /// <summary>
        /// Writes each web application's stored modifications into its
        /// C:\inetpub\wwwroot\wss\VirtualDirectories\&lt;port&gt;\web.config.
        /// </summary>
        public void ApplyWebConfigModifications()
        {
            foreach (SPWebApplication webApp in WebApplications)
            {
                if (webApp.WebConfigModifications.Count == 0)
                    continue;
                string path = "C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\" + webApp.Port + "\\web.config";
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                foreach (SPWebConfigModification m in webApp.WebConfigModifications)
                {
                    XmlNode parent = doc.SelectSingleNode(m.Path);
                    if (parent == null)
                        throw new InvalidOperationException("The web.config node " + m.Path + " does not exist.");
                    // EnsureAttribute has no branch here, so this stub leaves such a modification
                    // out of web.config, whereas SharePoint sets the attribute.
                    if (m.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureSection)
                    {
                        if (parent.SelectSingleNode(m.Name) == null)
                            parent.AppendChild(doc.CreateElement(m.Name));
                    }
                    else if (m.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode)
                    {
                        if (parent.SelectSingleNode(m.Name) == null)
                        {
                            XmlDocumentFragment fragment = doc.CreateDocumentFragment();
                            fragment.InnerXml = m.Value;
                            parent.AppendChild(fragment);
                        }
                    }
                }
                doc.Save(path);
            }
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode = 0,
            EnsureAttribute = 1,
            EnsureSection = 2
        }

        public string Path { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Value { get; set; }
        public SPWebConfigModificationType Type { get; set; }
    }
}
