/*
 * Exercises the setup's web.config and licence steps against copies of a sample farm file and
 * web.config placed in a new temporary folder. The constructor copies both files and makes that
 * folder the current directory, and Dispose restores the previous directory and deletes the
 * folder, so every test starts from unmodified files. The two-step install goes through SPSite and
 * the web application's queued modifications recorded in farm.xml, while the old-style install and
 * the licence calls take only a port and edit the web.config directly. XMLHelper is checked
 * separately on an in-memory document.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Telvanor.WebPart.Setup;
using Xunit;

namespace Telvanor.Tests
{
    /// <summary>The setup's web.config and licence steps, in a folder holding the sample farm (run with MONO_IOMAP=all).</summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// An absolute Windows path; it reaches the copy under the temporary folder because that
        /// folder is the current directory during each test.
        /// </summary>
        const string WebConfig = "C:\\inetpub\\wwwroot\\wss\\VirtualDirectories\\8080\\web.config";
        readonly string _previous = Directory.GetCurrentDirectory();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each test instance gets its own
        /// folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "setup" + Guid.NewGuid().ToString("N"));

        public SetupTests()
        {
            string dir = _dir;
            // On Unix "C:" is not a root, so Path.Combine places this tree inside the temporary
            // folder.
            Directory.CreateDirectory(Path.Combine(dir, "C:/inetpub/wwwroot/wss/VirtualDirectories/8080"));
            File.Copy(TestContext.RepoFile("stubs/farm/farm.xml"), Path.Combine(dir, "farm.xml"));
            File.Copy(TestContext.RepoFile("stubs/farm/web.config"), Path.Combine(dir, "C:/inetpub/wwwroot/wss/VirtualDirectories/8080/web.config"));
            // Done after the copies, since the copies use full paths and the code under test finds
            // farm.xml relative to this directory.
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose()
        {
            // The previous directory is restored before the folder is deleted so the process is
            // not left inside a removed directory.
            Directory.SetCurrentDirectory(_previous);
            Directory.Delete(_dir, true);
        }

        static XDocument Config()
        {
            return XDocument.Load(WebConfig);
        }

        [Fact]
        public void BothWebConfigStepsWriteTheSectionsAndEntriesOnce()
        {
            Assert.True(ManageWebConfig.InstallWebConfig1(new SPSite("http://localhost:8080").WebApplication));
            Assert.True(ManageWebConfig.InstallWebConfig2(new SPSite("http://localhost:8080").WebApplication));
            string installed = File.ReadAllText(WebConfig);
            XDocument doc = Config();
            Assert.Single(doc.XPathSelectElements("/configuration/system.web/httpHandlers/add[@path='ChartImg.axd']"));
            Assert.Single(doc.XPathSelectElements("/configuration/system.webServer/handlers/add[@name='ChartImageHandler']"));
            // Eleven appSettings entries after a first install; the cache setting is written as
            // "0".
            Assert.Equal(11, doc.XPathSelectElements("/configuration/appSettings/add").Count());
            Assert.Equal("0", (string)doc.XPathSelectElement("//appSettings/add[@key='Telvanor_OLAPCharts_EnableCache']").Attribute("value"));

            // A second install (the upgrade path) queues and writes nothing new.
            Assert.True(ManageWebConfig.InstallWebConfig1(new SPSite("http://localhost:8080").WebApplication));
            Assert.True(ManageWebConfig.InstallWebConfig2(new SPSite("http://localhost:8080").WebApplication));
            Assert.Equal(installed, File.ReadAllText(WebConfig));
            // The farm still records 16 modifications after both runs, so the second run added
            // none.
            Assert.Equal(16, XDocument.Load("farm.xml").Descendants("webConfigModification").Count());
        }

        [Fact]
        public void SecondStepWithoutTheSectionsOfTheFirstFails()
        {
            // Without the sections from the first step, step two reports false and writes no
            // appSettings at all.
            Assert.False(ManageWebConfig.InstallWebConfig2(new SPSite("http://localhost:8080").WebApplication));
            Assert.Empty(Config().Descendants("appSettings"));
        }

        [Fact]
        public void OldStyleInstallAddsOnlyWhatIsMissing()
        {
            // No httpHandlers or handlers tag: only appSettings is created.
            Assert.True(ManageWebConfig.InstallWebConfigOLD("8080"));
            Assert.Empty(Config().Descendants("add").Where(a => (string)a.Attribute("path") == "ChartImg.axd"));
            Assert.Equal(11, Config().Descendants("appSettings").Single().Elements("add").Count());
            Assert.False(ManageWebConfig.InstallWebConfigOLD("8080"));

            XDocument doc = Config();
            // Adding the empty handler tags makes the next old-style run fill them in, while
            // appSettings is left as it is.
            doc.Root.Element("system.web").Add(new XElement("httpHandlers"));
            doc.Root.Element("system.webServer").Add(new XElement("handlers"));
            doc.Save(WebConfig);
            Assert.True(ManageWebConfig.InstallWebConfigOLD("8080"));
            Assert.Equal("false", (string)Config().Descendants("httpHandlers").Single().Element("add").Attribute("validate"));
            Assert.Equal("integratedMode", (string)Config().Descendants("handlers").Single().Element("add").Attribute("preCondition"));
            Assert.False(ManageWebConfig.InstallWebConfigOLD("8080"));
        }

        [Fact]
        public void LicenseKeyIsWrittenOnlyIntoTheInstalledEntry()
        {
            // Without an installed licence entry the key is refused with a plain Exception, and
            // nothing makes the site licensed.
            Assert.Throws<Exception>(() => ManageWebConfig.InstallLicenseKey("KEY-1", "8080"));
            Assert.False(ManageWebConfig.isLicensed("8080"));

            ManageWebConfig.InstallWebConfigOLD("8080");
            // The installed entry alone does not count as licensed until a key is written into it.
            Assert.False(ManageWebConfig.isLicensed("8080"));
            ManageWebConfig.InstallLicenseKey("KEY-1", "8080");
            Assert.True(ManageWebConfig.isLicensed("8080"));
            Assert.Equal("KEY-1", (string)Config().Descendants("add").Single(a => (string)a.Attribute("key") == "Telvanor_OLAPCharts_LicenseKey").Attribute("value"));
        }

        [Fact]
        public void InstallStepListsTheWebApplicationsThatHaveASiteCollection()
        {
            XDocument farm = XDocument.Load("farm.xml");
            // A web application without a site collection is put first in farm.xml; the list must
            // still skip it.
            farm.Root.AddFirst(new XElement("webApplication", new XAttribute("id", Guid.NewGuid()), new XAttribute("url", "http://localhost:7070"),
                new XAttribute("port", "7070"), new XAttribute("appPool", "SharePoint - 7070")));
            farm.Save("farm.xml");
            string[] items = null;
            // A failed listing shows a modal message box, so the step is made on a thread of its own.
            Thread thread = new Thread(() =>
            {
                using (frm07Install install = new frm07Install())
                    items = ((ComboBox)install.Controls.Find("ddlSiteCollections", true)[0]).Items.Cast<object>().Select(i => i.ToString()).ToArray();
            }) { IsBackground = true };
            // Windows Forms controls need a single-threaded apartment, which a new thread does not
            // get by default.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join gives up after 60 seconds, and IsBackground keeps a stuck thread from holding
            // the process open.
            Assert.True(thread.Join(60000), "The install step is still loading its list.");
            // "-" is the first entry, followed only by the web application that has a site
            // collection.
            Assert.Equal(new[] { "-", "http://localhost:8080" }, items);
        }

        [Fact]
        public void XmlHelperEscapesAttributesOnceMoreAndUnescapesOneLayer()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<root />");
            // Spaces and parentheses in the name become underscores, so "my key (1)" turns into
            // "my_key__1_".
            XmlElement element = XMLHelper.AddElement(doc.DocumentElement, "my key (1)");
            XMLHelper.AddAttribute(element, "value", "a&b");
            XMLHelper.AddAttribute(element, "empty", null);
            // AddAttribute escapes '&' once itself and the serializer escapes it again, giving
            // "&amp;amp;"; a null value is written as the text "null".
            Assert.Equal("<root><my_key__1_ value=\"a&amp;amp;b\" empty=\"null\" /></root>", doc.OuterXml);
            // GetAttribute removes the serializer's layer and leaves "a&amp;b", which UnescapeXML
            // turns back into "a&b".
            Assert.Equal("a&b", XMLHelper.UnescapeXML(element.GetAttribute("value")));
            // Only one layer is removed: "&amp;lt;" becomes "&lt;", not "<".
            Assert.Equal("&lt;", XMLHelper.UnescapeXML("&amp;lt;"));
        }
    }
}
