using System;
using System.IO;
using System.Web;

namespace Telvanor.Tests
{
    /// <summary>Paths in the repository, and a current HttpContext for code that reads one.</summary>
    static class TestContext
    {
        public const string ConnString = "Data Source=localhost;Catalog=SalesDemo;";

        public static string RepoFile(string relative)
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(TestContext).Assembly.CodeBase).LocalPath);
            return Path.GetFullPath(Path.Combine(dir, "..", "..", "..", relative));
        }

        /// <summary>A request of an application rooted at the test folder, so that web configuration can be read.</summary>
        public static StringWriter NewHttpContext()
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(TestContext).Assembly.CodeBase).LocalPath);
            AppDomain.CurrentDomain.SetData(".appPath", dir + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appId", "Telvanor.Tests");
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
            StringWriter output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(output));
            return output;
        }
    }
}
