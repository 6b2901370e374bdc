/*
 * Tests the example site end to end over HTTP. SiteFixture starts the site through a bash script,
 * waits until the default page answers and stops it when the class's tests are done, so all
 * SiteTests share one running site and one web part store. The tests send GET requests, JSON and
 * SOAP calls to the ASMX services and form posts to pages, then match the returned HTML or JSON
 * with plain string checks and regular expressions. The store is deleted before start, so the web
 * part begins with its default settings; SaveChartData is the only test that changes them.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Telvanor.Tests
{
    /// <summary>Starts the example site (stubs/site/serve.sh) on a test port with a fresh web part store, and stops it.</summary>
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Port is a compile-time constant, so this initializer sees its value even though it is
        /// declared below.
        /// </summary>
        public readonly string Root = "http://127.0.0.1:" + Port;
        const string Port = "8097";

        static void Serve(string command)
        {
            // The script path is quoted so a path with spaces stays one argument; UseShellExecute
            // must be false for EnvironmentVariables to be passed on.
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + TestContext.RepoFile("stubs/site/serve.sh") + "\" " + command) { UseShellExecute = false };
            start.EnvironmentVariables["SITE_PORT"] = Port;
            // Waits for the script to finish, not for the site, which is why the constructor polls
            // afterwards.
            Process.Start(start).WaitForExit();
        }

        public SiteFixture()
        {
            // Removing the saved store makes the web part start from its defaults on every run.
            string store = TestContext.RepoFile("out/site/App_Data/WebParts.xml");
            if (File.Exists(store))
                File.Delete(store);
            Serve("start");
            // Polls up to 60 times, a second apart, and returns on the first page that loads; if
            // none loads the constructor simply ends and the tests fail on their own requests.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    new WebClient().DownloadString(Root + "/default.aspx");
                    return;
                }
                catch (WebException)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        public void Dispose()
        {
            // As an IClassFixture this runs once, after every test of SiteTests has finished.
            Serve("stop");
        }
    }

    /// <summary>The web part, its pages, services and handler, over HTTP.</summary>
    public class SiteTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// JSON members without braces; Json wraps them and the callers append further members
        /// after a comma.
        /// </summary>
        const string Conn = "\"connString\":\"Data Source=localhost;Catalog=SalesDemo;\",\"cubeName\":\"Sales\"";
        /// <summary>
        /// The category is the Bikes member, and DrillthroughMembers lists the columns, each entry
        /// starting with '@' and holding a level unique name, '!' and its caption.
        /// </summary>
        const string Drillthrough = "/_layouts/DalteLor/Drillthrough.aspx?Server=localhost&OLAPDatabase=SalesDemo&CubeName=Sales"
            + "&CategoryLevelUnique=%5BProduct%5D.%5BProduct%20Categories%5D.%5BCategory%5D.%26%5BBikes%5D&MeasureUnique=%5BMeasures%5D.%5BSales%20Amount%5D"
            + "&DrillthroughMembers=%40%5BDate%5D.%5BCalendar%5D.%5BMonth%5D!Month%40%5BRegion%5D.%5BRegion%5D.%5BRegion%5D!Region";
        readonly string _root;

        public SiteTests(SiteFixture site)
        {
            _root = site.Root;
        }

        string Get(string path)
        {
            return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(_root + path);
        }

        string Post(string path, string contentType, string body)
        {
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.ContentType] = contentType;
            return client.UploadString(_root + path, body);
        }

        string Json(string service, string method, string args)
        {
            // ASMX script services take a JSON object of named arguments and wrap the result as
            // {"d": ...}.
            return Post("/_layouts/DalteLor/" + service + ".asmx/" + method, "application/json; charset=utf-8", "{" + args + "}");
        }

        string FrameSource()
        {
            // The src is HTML-decoded and then URL-decoded so the assertions can use plain
            // brackets and ampersands.
            return WebUtility.UrlDecode(WebUtility.HtmlDecode(Regex.Match(Get("/default.aspx"), "<iframe[^>]* src=\"([^\"]*)\"").Groups[1].Value));
        }

        [Fact]
        public void WebPartFrameCarriesTheDefaultsAndStopsAtTheLicence()
        {
            string source = FrameSource();
            Assert.StartsWith("/_layouts/DalteLor/ChartAnalysis.aspx?RunAnalysis=1&Server=localhost&OLAPDatabase=SalesDemo&CubeName=Sales&", source);
            Assert.Contains("&ClientControlID=g_salesChart_ChartFrame&License=", source);
            // The frame page is expected to stop at the licence value it receives, reporting a
            // padding error while decrypting it.
            Assert.Contains("Error Message: Bad PKCS7 padding", Get(source));

            string missingLevel = Get("/_layouts/DalteLor/ChartAnalysis.aspx?RunAnalysis=1&Server=localhost&OLAPDatabase=SalesDemo&CubeName=Sales&CategoryLevelUnique=%5BProduct%5D.%5BNope%5D.%5BCategory%5D");
            // The server error is shown on the page with its quotes HTML-encoded as &#39;.
            Assert.Contains("Error Message: Query (1, 1) The &#39;[Product].[Nope].[Category]&#39;", missingLevel);

            // The database name is one value of the connection string, not a place for more keywords.
            string catalog = Get(source.Replace("OLAPDatabase=SalesDemo", "OLAPDatabase=Nope%3BCatalog%3DSalesDemo"));
            Assert.Contains("Error Message: Either the user does not have access to the &#39;Nope;Catalog=SalesDemo&#39; database", catalog);
        }

        [Fact]
        public void DataServiceOverJsonAndSoap()
        {
            // The JSON answer is the same delimited text DataService returns directly, inside the
            // "d" member.
            Assert.Equal("{\"d\":\"Internet Sales;@;Orders;@;\"}", Json("DataService", "GetMeasureGroups", Conn));
            Assert.Equal("{\"d\":\"Date#[Date];Product#[Product];Region#[Region];\"}", Json("DataService", "GetDimensionsByMeasure", Conn + ",\"measure\":\"undefined\""));
            Assert.Contains("!!;Color#[Product].[Color].[Color]#2;", Json("DataService", "GetDimensionHierarchies", Conn + ",\"dimensionUnique\":\"[Product]\""));
            Assert.Equal("{\"d\":\"OK\"}", Json("DataService", "TestConnection", Conn));
            Assert.Contains("otherhost", Json("DataService", "TestConnection", "\"connString\":\"Data Source=otherhost;Catalog=SalesDemo;\",\"cubeName\":\"Sales\""));

            // A SOAP 1.1 call to the same service; the result comes back in a GetMeasuresResult
            // element.
            string soap = Post("/_layouts/DalteLor/DataService.asmx", "text/xml; charset=utf-8",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<GetMeasures xmlns=\"http://tempuri.org/\"><connString>Data Source=localhost;Catalog=SalesDemo;</connString><cubeName>Sales</cubeName>"
                + "<measureGroup>Internet Sales</measureGroup></GetMeasures></soap:Body></soap:Envelope>");
            Assert.Contains("<GetMeasuresResult>[Measures].[Sales Amount];#;Sales Amount;@;</GetMeasuresResult>", soap);
        }

        static string SaveForm(string webPartId)
        {
            // Only these fields carry values; the rest of the settings are sent empty.
            NameValueCollection form = new NameValueCollection
            {
                { "PageURL", "/default.aspx" }, { "webPartID", webPartId }, { "Server", "localhost" }, { "CubeName", "Sales" }, { "OLAPDatabase", "SalesDemo" },
                { "CategoryLevelUnique", "[Date].[Calendar].[Year]" }, { "MeasureUnique", "[Measures].[Order Count]" }, { "ChartType", "17" }, { "ShowTop", "3" },
                { "HideEmpty", "true" }
            };
            string[] empty = { "SeriesLevelUnique", "SeriesLevelTitle", "CategoryLevelTitle", "MeasureTitle", "ChartColorPallete", "PieDetails", "ChartTheme", "FontName",
                "FontSize", "FontColor", "LegendOptions", "SortSeriesLevelUnique", "EnableSorting", "AscSorting", "Enable3D", "ShowValues", "HideFilters",
                "HideCategoryTitle", "HideMeasureTitle", "DrillthroughMembers", "Filters", "Caching" };
            // Set fields come first, escaped with EscapeDataString, then every empty field as
            // "name=".
            return string.Join("&", form.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(form[k])).Concat(empty.Select(k => k + "=")));
        }

        [Fact]
        public void SaveChartDataChangesTheWebPartsSettings()
        {
            string save = "/_layouts/DalteLor/DataService.asmx/SaveChartData", form = "application/x-www-form-urlencoded";
            // The request digest is taken from the default page's hidden field and sent with the
            // save.
            string digest = "&__REQUESTDIGEST=" + Uri.EscapeDataString(Regex.Match(Get("/default.aspx"), "name=\"__REQUESTDIGEST\"[^>]* value=\"([^\"]+)\"").Groups[1].Value);
            Assert.Contains(">Exception:The security validation for this page is invalid.<", Post(save, form, SaveForm("g_salesChart")));
            // A digest changed by one inserted digit is rejected as well.
            Assert.Contains(">Exception:The security validation", Post(save, form, SaveForm("g_salesChart") + digest.Replace("0x", "0x1")));
            // Rejected saves leave the frame settings unchanged.
            Assert.DoesNotContain("[Order Count]", FrameSource());

            Assert.Contains(">ok<", Post(save, form, SaveForm("g_salesChart") + digest));
            string source = FrameSource();
            // After a valid save the frame carries the saved values in place of the defaults.
            Assert.Contains("&CategoryLevelUnique=[Date].[Calendar].[Year]&MeasureUnique=[Measures].[Order Count]&ChartType=17&", source);
            Assert.Contains("&HideEmpty=true&ShowTop=3&", source);
            // An empty DrillthroughMembers value is left out of the frame address.
            Assert.DoesNotContain("DrillthroughMembers", source);
            // An unknown web part id is answered with "Exception:" text.
            Assert.Contains(">Exception:", Post(save, form, SaveForm("g_missing") + digest));
        }

        [Fact]
        public void FilterServiceOverJson()
        {
            // A JSON null is passed for the member when the tree is asked for from its root.
            string tree = Json("FilterService", "GetHierarchyLevelMembers", Conn + ",\"filterUnique\":\"[Date].[Calendar]\",\"levelNumber\":0,\"memberUnique\":null");
            Assert.Contains("ChildMembers_[Date].[Calendar].[All]", tree);
            Assert.Contains("f_[Date].[Calendar].[Year].&amp;[2026]", tree);
            string children = Json("FilterService", "GetHierarchyLevelMembers", Conn + ",\"filterUnique\":\"[Date].[Calendar]\",\"levelNumber\":2,\"memberUnique\":\"[Date].[Calendar].[Year].&[2026]\"");
            Assert.Contains("title=\\u0027Q2 2026\\u0027", children);
            Assert.DoesNotContain("2025", children);
            Assert.Equal("{\"d\":\"[Date].[Calendar].[Year].&[2026];2026\"}", Json("FilterService", "findGrandFather", Conn + ",\"grandChild\":\"[Date].[Calendar].[Month].&[May 2026]\""));
        }

        static string[] Amounts(string page)
        {
            // Takes the number in the last cell of each row, which is the measure column of the
            // drillthrough grid.
            return Regex.Matches(page, @"<td>(\d+)</td>\s*</tr>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        string SortPostBack(string page, string column)
        {
            // Replays every hidden field of the page except the __EVENT fields, which are set
            // below to a GridView sort on the given column, as an ASP.NET postback would.
            string fields = string.Join("&", Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .Where(m => !m.Groups[1].Value.StartsWith("__EVENT")).Select(m => m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value)));
            return Post(Drillthrough, "application/x-www-form-urlencoded", fields + "&__EVENTTARGET=GridView1&__EVENTARGUMENT=" + Uri.EscapeDataString("Sort$" + column));
        }

        [Fact]
        public void DrillthroughGridFiltersSortingAndPrintView()
        {
            string filtered = Get(Drillthrough + "&Filters=%5BDate%5D.%5BCalendar%5D!Calendar!%5BDate%5D.%5BCalendar%5D.%5BYear%5D.%26%5B2025%5D%2C!2025%2C");
            Assert.Contains(">Month</a></th><th scope=\"col\"><a href=\"javascript:__doPostBack(&#39;GridView1&#39;,&#39;Sort$Region&#39;)\">Region</a></th>", filtered);
            Assert.Contains("Applied filters:<br>Calendar: 2025<br>", filtered);
            Assert.Contains("<td>Jan 2025</td><td>North</td><td>100</td>", filtered);
            // The year filter halves the grid from 16 rows to 8 and is listed under the applied
            // filters.
            Assert.Contains("Total: 8<", filtered);

            string page = Get(Drillthrough);
            Assert.Contains("Applied filters:<br>None<br>", page);
            Assert.Contains("Total: 16<", page);
            Assert.Contains(">Print view</a>", page);
            string ascending = SortPostBack(page, "Sales Amount");
            Assert.Equal(new[] { "50", "62", "75" }, Amounts(ascending).Take(3).ToArray());
            // Sorting the same column again from the ascending page gives descending order.
            Assert.Equal(new[] { "325", "300", "275" }, Amounts(SortPostBack(ascending, "Sales Amount")).Take(3).ToArray());

            // The print view leaves out its own link.
            Assert.DoesNotContain("Print view", Get(Drillthrough + "&PrintView=1"));
            Assert.Contains("Error message: ", Get(Drillthrough.Replace("%26%5BBikes%5D", "%26%5BBoats%5D")));

            // Cell values are HTML text; a filter or level is member names, not MDX of the request's own.
            string accessories = Drillthrough.Replace("%26%5BBikes%5D", "%26%5BAccessories%5D").Replace("%5BDate%5D.%5BCalendar%5D.%5BMonth%5D!Month", "%5BProduct%5D.%5BProduct%20Categories%5D.%5BSubcategory%5D!Subcategory");
            // The ampersand in a caption is HTML-encoded in the grid cell.
            Assert.Contains("<td>Bottles &amp; Cages</td>", Get(accessories));
            Assert.Contains("Error message: Not a unique name: TOPCOUNT(", Get(Drillthrough + "&Filters=%5BDate%5D.%5BCalendar%5D!Calendar!TOPCOUNT(%5BDate%5D.%5BCalendar%5D.%5BYear%5D%2C1)%2C!first%2C"));
            // A member name with a trailing '}' is refused as not being a unique name.
            Assert.Contains("Error message: Not a unique name: ", Get(Drillthrough.Replace("%26%5BBikes%5D", "%26%5BBikes%5D%7D")));
        }

        [Fact]
        public void CacheHandlerAnswersNothingForAKeyNotCached()
        {
            // An unknown cache key is answered with an empty body rather than an error page.
            Assert.Equal("", Get("/_layouts/DalteLor/ChartCacheHandler.ashx?ImageCacheKey=none"));
        }
    }
}
