/*
 * Builds AnalysisChart controls from cube queries, renders them inside a ChartAnalysis page and
 * checks the SVG text for menu script calls, shapes, labels and axis formats. Query runs a
 * CubeAnalyzer, Chart applies the settings the tests share, and Render sets the page's master
 * flag, makes the page the chart's parent and renders the chart to a string. The constructor gives
 * each test a fresh HttpContext first. Further tests run ChartAnalysis through ProcessRequest to
 * check cell-set caching per query, round-trip Crypto strings, check the licence response and read
 * a cached stream back through ChartCacheHandler.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.DataVisualization.Charting;
using Microsoft.AnalysisServices.AdomdClient;
using Telvanor.SharePoint2010.OLAPCharts;
using Xunit;

namespace Telvanor.Tests
{
    /// <summary>AnalysisChart inside a ChartAnalysis page, set up the way ChartAnalysis sets it; Crypto, Licensing, ChartCacheHandler.</summary>
    public class ChartTests
    {
        const string Sales = "[Measures].[Sales Amount]";

        public ChartTests()
        {
            TestContext.NewHttpContext();
        }

        /// <summary>
        /// hideEmpty defaults to true; the pie tests pass false, which is how the fourth,
        /// zero-valued point appears there.
        /// </summary>
        static CellSet Query(string category, string series, bool hideEmpty = true)
        {
            return new CubeAnalyzer { ConnString = TestContext.ConnString, CubeName = "Sales", CategoryLevelUnique = category, SeriesLevelUnique = series, MeasureUnique = Sales, HideEmpty = hideEmpty }.ExecuteCellSet();
        }

        /// <summary>
        /// Fixes a ClientWidth of 500 and ClientHeight of 300, Gray fonts at size 9, the
        /// BrightPastel palette, a Top legend and the Subcategory drill-down level that the column
        /// test looks for in the markup.
        /// </summary>
        static AnalysisChart Chart(CellSet cellSet, SeriesChartType type)
        {
            AnalysisChart chart = new AnalysisChart
            {
                OLAPCellSet = cellSet, ClientHeight = 300, ClientWidth = 500, ChartType = type, ChartTheme = Theme.White, Measure = "Sales Amount",
                MeasureUnique = Sales, FrameControlID = "frame1", CategoryLevelTitle = "Category", SeriesLevelTitle = "Region", FontColor = "Gray",
                TitleFontColor = "Gray", ValuesFontColor = "Gray", FontSize = 9, TitleFontSize = 9, ValuesFontSize = 9,
                Pallete = ChartColorPalette.BrightPastel, PieDetails = "ValuesPercentage", LegendOptions = "Top", DrillDownLevel = "[Product].[Product Categories].[Subcategory]",
                DrillDownLevelName = "Subcategory"
            };
            chart.Font.Name = "Verdana";
            return chart;
        }

        static string Render(AnalysisChart chart, bool masterChart)
        {
            ChartAnalysis page = new ChartAnalysis { _masterChart = masterChart };
            page.Controls.Add(chart);
            chart.FindControl("none");
            StringWriter output = new StringWriter();
            chart.RenderControl(new HtmlTextWriter(output));
            return output.ToString();
        }

        static int Count(string text, string part)
        {
            // Regex.Escape keeps parentheses in parts such as "raiseMenu(" literal; matches are
            // counted without overlap.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void ColumnChartHasASeriesPerRowTupleAndMenus()
        {
            string svg = Render(Chart(Query("[Product].[Product Categories].[Category]", "[Region].[Region].[Region]"), SeriesChartType.Column), true);
            Assert.Contains("<svg", svg);
            Assert.Equal(1, Count(svg, "onmouseup=\"raiseAreaMenu("));
            Assert.Equal(3, Count(svg, "raiseLegendMenu("));
            // Each "<rect x=" is a column, a legend swatch or the plot background, so removing the
            // one background and three swatches (one per region series) leaves the 9 columns of
            // three categories by three regions.
            Assert.Equal(9, Count(svg, "<rect x=") - 1 - 3);
            Assert.Equal(9, Count(svg, "raiseMenu("));
            Assert.Contains("<title>Accessories-North : 1,512.00</title>", svg);
            Assert.Contains("[Product].[Product Categories].[Subcategory]','Subcategory'", svg);
            // Each series is drawn in its palette colour (BrightPastel starts with #418CF0).
            Assert.Contains("fill=\"rgba(65,140,240,1)\"", svg);
        }

        [Fact]
        public void PrintViewAndPagesOtherThanTheMasterChartHaveFewerMenus()
        {
            CellSet cellSet = Query("[Product].[Product Categories].[Category]", "[Region].[Region].[Region]");
            string notMaster = Render(Chart(cellSet, SeriesChartType.Column), false);
            // The non-master page drops the point menus but keeps the legend ones; print view then
            // drops legend and area menus even on the master page.
            Assert.Equal(0, Count(notMaster, "raiseMenu("));
            Assert.Equal(3, Count(notMaster, "raiseLegendMenu("));

            AnalysisChart print = Chart(cellSet, SeriesChartType.Column);
            print.PrintView = true;
            string printed = Render(print, true);
            Assert.Equal(0, Count(printed, "raiseLegendMenu("));
            Assert.Equal(0, Count(printed, "raiseAreaMenu("));
        }

        [Fact]
        public void PieChartSumsColumnsAndBlanksSlicesUnderOnePercent()
        {
            AnalysisChart chart = Chart(Query("[Region].[Region].[Region]", "[Product].[Product Categories].[Category]", false), SeriesChartType.Pie);
            chart.PieDetails = "Percentage";
            string svg = Render(chart, true);
            DataPointCollection points = chart.Chart.Series[0].Points;
            Assert.Equal(new[] { 2824.0, 2362.0, 3486.0, 0.0 }, points.Select(p => p.YValue).ToArray());
            // The zero slice gets a blank label, which DrawPie's whitespace check skips, yet its
            // path is still drawn, giving four paths.
            Assert.Equal(new[] { "#PERCENT{P1}", "#PERCENT{P1}", "#PERCENT{P1}", " " }, points.Select(p => p.Label).ToArray());
            Assert.Equal("North", points[0].LegendText);
            Assert.Equal(4, Count(svg, "<path"));
            Assert.Equal(4, Count(svg, "raiseMenu("));
            // 2824 / (2824 + 2362 + 3486) = 0.3256, which P1 shows as 32.6 when the current
            // culture uses a period as its decimal separator.
            Assert.Contains("32.6", svg);

            chart = Chart(Query("[Region].[Region].[Region]", null, false), SeriesChartType.Doughnut);
            chart.PieDetails = "CategoriesValues";
            chart.MeasureCurrencySymbols[Sales + "prefix"] = "$";
            Render(chart, true);
            Assert.Equal("North ($2,824.00)", chart.Chart.Series[0].Points[0].Label);
        }

        [Fact]
        public void LegendThemeAndThousandsFormat()
        {
            CellSet cellSet = Query("[Product].[Product Categories].[Category]", null);
            AnalysisChart chart = Chart(cellSet, SeriesChartType.Column);
            chart.LegendOptions = "Left";
            chart.ChartTheme = Theme.Warm;
            string svg = Render(chart, true);
            Assert.Equal(Docking.Left, chart.Chart.Legends.Single().Docking);
            Assert.Contains("class=\"legend\"", svg);
            Assert.Contains("fill=\"rgba(244,225,197,1)\"", svg);
            Assert.Equal("{0:#,k}", chart.Chart.ChartAreas[0].AxisY.LabelStyle.Format);
            // The comma ending the digit placeholders divides by 1000, so a Y tick of 5000 renders
            // as 5k.
            Assert.Contains(">5k</text>", svg);

            chart = Chart(cellSet, SeriesChartType.Line);
            chart.LegendOptions = "None";
            svg = Render(chart, true);
            Assert.Empty(chart.Chart.Legends);
            Assert.DoesNotContain("class=\"legend\"", svg);
            Assert.Contains("<polyline", svg);
        }

        [Fact]
        public void MillionsGetTheMillionsFormat()
        {
            // Points the data lookup at tests/Data for the BigSales catalog; finally clears the
            // variable so later tests in this process don't see it.
            Environment.SetEnvironmentVariable("OLAP_STANDIN_DATA", TestContext.RepoFile("tests/Data"));
            try
            {
                CellSet cellSet = new CubeAnalyzer { ConnString = "Data Source=localhost;Catalog=BigSales;", CubeName = "Sales", CategoryLevelUnique = "[Region].[Region].[Region]", MeasureUnique = Sales }.ExecuteCellSet();
                AnalysisChart chart = Chart(cellSet, SeriesChartType.Column);
                string svg = Render(chart, true);
                // Two trailing commas divide by 1,000,000, so a tick of 4,000,000 renders as 4M.
                Assert.Equal("{0:#,,M}", chart.Chart.ChartAreas[0].AxisY.LabelStyle.Format);
                Assert.Contains(">4M</text>", svg);
            }
            finally
            {
                Environment.SetEnvironmentVariable("OLAP_STANDIN_DATA", null);
            }
        }

        /// <summary>The chart page of one frame, run up to its licence wall; it keeps the cell set it got.</summary>
        class ChartPage : ChartAnalysis
        {
            public ChartPage()
            {
                form1 = new System.Web.UI.HtmlControls.HtmlForm();
            }

            public CellSet Run(string query)
            {
                // Each run gets a new HttpContext carrying its own query string; the response
                // writes to TextWriter.Null, so page output is discarded.
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/_layouts/DalteLor/ChartAnalysis.aspx", query), new HttpResponse(TextWriter.Null));
                ProcessRequest(HttpContext.Current);
                // Reads the private OLAPCellSet field by reflection, since the test needs the
                // exact object the page ended with.
                return (CellSet)typeof(ChartAnalysis).GetField("OLAPCellSet", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            }
        }

        [Fact]
        public void ChartPageServesACachedCellSetOnlyToTheSameQuery()
        {
            // The query ends with an empty CategoryLevelUnique, so each run appends its own level.
            // Assert.Same then needs the third run to get back the first run's object, while the
            // second, with another level, gets a set whose first member is North.
            string query = "RunAnalysis=1&Server=localhost&OLAPDatabase=SalesDemo&CubeName=Sales&ClientControlID=cachedFrame&Caching=5&CategoryLevelUnique=";
            CellSet categories = new ChartPage().Run(query + "[Product].[Product Categories].[Category]");
            Assert.Equal("North", new ChartPage().Run(query + "[Region].[Region].[Region]").Axes[1].Set.Tuples[0].Members[0].Caption);
            Assert.Same(categories, new ChartPage().Run(query + "[Product].[Product Categories].[Category]"));
        }

        [Fact]
        public void CryptoRoundTripsAndTheLicenceStaysInForce()
        {
            string secret = Crypto.EncryptString("Server@!@host@!@SPOLAPChart", "passphrase");
            Assert.NotEqual("Server@!@host@!@SPOLAPChart", secret);
            Assert.Equal("Server@!@host@!@SPOLAPChart", Crypto.DecryptString(secret, "passphrase"));

            // NewHttpContext returns the writer behind the new response; Flush pushes buffered
            // output into it before its text is read.
            StringWriter response = TestContext.NewHttpContext();
            Assert.Null(Licensing.IsLicensed());
            HttpContext.Current.Response.Flush();
            Assert.Contains("Telvanor OLAP Chart Execption", response.ToString());
            Assert.ThrowsAny<CryptographicException>(() => Licensing.GetTrialHTML());
        }
        /// <summary>A request for the handler whose response body is kept.</summary>
        class HandlerRequest : System.Web.Hosting.SimpleWorkerRequest
        {
            /// <summary>
            /// SendResponseFromMemory is overridden so flushed response bytes land here instead of
            /// in the TextWriter.Null output.
            /// </summary>
            public readonly MemoryStream Body = new MemoryStream();

            public HandlerRequest(string query) : base("ChartCacheHandler.ashx", query, TextWriter.Null)
            {
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                Body.Write(data, 0, length);
            }
        }

        static HandlerRequest Handle(string query)
        {
            HandlerRequest request = new HandlerRequest(query);
            HttpContext context = new HttpContext(request);
            new ChartCacheHandler().ProcessRequest(context);
            // Without this Flush the buffered response would not reach Body.
            context.Response.Flush();
            return request;
        }

        [Fact]
        public void CacheHandlerAnswersTheCachedPngByKeyAndNothingElse()
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            HttpRuntime.Cache.Insert("chart-key", new MemoryStream(png));
            Assert.Equal(png, Handle("ImageCacheKey=chart-key").Body.ToArray());
            // An unknown key leaves the body empty rather than sending other cached content.
            Assert.Empty(Handle("ImageCacheKey=other").Body.ToArray());
        }
    }
}
