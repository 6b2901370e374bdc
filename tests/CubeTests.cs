/*
 * Runs the chart analyzer, the metadata cache and the two web services against the sample Sales
 * cube and checks their answers value by value. Each analyzer test builds a CubeAnalyzer through
 * Analyzer, changes its properties between runs and reads the CellSet through Captions and Column,
 * where axis 0 holds the columns and axis 1 the category rows. CubeCache is called statically with
 * a connection string and cube name, while DataService and FilterService are created inside a test
 * and answer with delimited strings or HTML fragments. A failure comes back either as an exception
 * from the analyzer or as text starting with "Exception:" from a service.
 */
using System;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using Telvanor.SharePoint2010.OLAPCharts;
using Xunit;

namespace Telvanor.Tests
{
    /// <summary>The data jobs on the sample database SalesDemo: the chart query, the metadata calls and both services.</summary>
    public class CubeTests
    {
        const string Category = "[Product].[Product Categories].[Category]";
        const string Sales = "[Measures].[Sales Amount]";
        /// <summary>
        /// A filter entry as these tests build it: fields separated by '!' for the hierarchy, its
        /// caption, a comma-terminated list of member unique names and a comma-terminated list of
        /// their captions; FiltersMakeASubcube joins two entries with '@'.
        /// </summary>
        const string Year2025 = "[Date].[Calendar]!Calendar![Date].[Calendar].[Year].&[2025],!2025,";
        const string North = "[Region].[Region]!Region![Region].[Region].[Region].&[North],!North,";

        /// <summary>
        /// xUnit creates a new instance for each test, so this constructor runs once before every
        /// test.
        /// </summary>
        public CubeTests()
        {
            TestContext.NewHttpContext();
        }

        /// <summary>
        /// With seriesLevel null the measure itself fills axis 0; with a series level the members
        /// of that level fill axis 0 instead, as the series test shows.
        /// </summary>
        static CubeAnalyzer Analyzer(string seriesLevel = null)
        {
            return new CubeAnalyzer { ConnString = TestContext.ConnString, CubeName = "Sales", CategoryLevelUnique = Category, MeasureUnique = Sales, SeriesLevelUnique = seriesLevel };
        }

        static string[] Captions(CellSet cellSet, int axis)
        {
            // Reads only the first member of each tuple, which is enough here because every axis
            // in these tests carries a single level.
            return Enumerable.Range(0, cellSet.Axes[axis].Set.Tuples.Count).Select(i => cellSet.Axes[axis].Set.Tuples[i].Members[0].Caption).ToArray();
        }

        static object[] Column(CellSet cellSet, int column)
        {
            // Cells takes the column index first and the row index second; empty cells come back
            // as null.
            return Enumerable.Range(0, cellSet.Axes[1].Set.Tuples.Count).Select(i => cellSet.Cells[column, i].Value).ToArray();
        }

        [Fact]
        public void MeasureByCategoryLevel()
        {
            CellSet cellSet = Analyzer().ExecuteCellSet();
            Assert.Equal(new[] { "Sales Amount" }, Captions(cellSet, 0));
            Assert.Equal(new[] { "Bikes", "Accessories", "Clothing" }, Captions(cellSet, 1));
            Assert.Equal(new object[] { 2711.0, 4386.0, 1575.0 }, Column(cellSet, 0));
            // The member's LevelName is expected to equal the unique name given as
            // CategoryLevelUnique.
            Assert.Equal(Category, cellSet.Axes[1].Set.Tuples[0].Members[0].LevelName);
        }

        [Fact]
        public void SeriesLevelWithTheMeasureAsSlicerAndHideEmpty()
        {
            CellSet all = Analyzer("[Region].[Region].[Region]").ExecuteCellSet();
            Assert.Equal(new[] { "North", "South", "East", "West" }, Captions(all, 0));
            Assert.Equal(new object[] { 762.0, 1512.0, 550.0 }, Column(all, 0));
            // Column 3 is the fourth region, which has no sales for any category, so it is the one
            // HideEmpty removes below.
            Assert.Equal(new object[] { null, null, null }, Column(all, 3));

            CubeAnalyzer analyzer = Analyzer("[Region].[Region].[Region]");
            analyzer.HideEmpty = true;
            Assert.Equal(new[] { "North", "South", "East" }, Captions(analyzer.ExecuteCellSet(), 0));
        }

        [Fact]
        public void SortingByTheMeasureOrBySeriesMemberThenShowTop()
        {
            CubeAnalyzer analyzer = Analyzer();
            analyzer.EnableSorting = true;
            analyzer.AscSorting = true;
            // Ascending by the measure orders the totals 1575, 2711 and 4386, giving Clothing,
            // Bikes, Accessories; descending reverses it.
            Assert.Equal(new[] { "Clothing", "Bikes", "Accessories" }, Captions(analyzer.ExecuteCellSet(), 1));
            analyzer.AscSorting = false;
            Assert.Equal(new[] { "Accessories", "Bikes", "Clothing" }, Captions(analyzer.ExecuteCellSet(), 1));
            analyzer.AscSorting = true;
            analyzer.SortSeriesLevelUnique = "[Date].[Calendar].[Year].&[2025]";
            // Sorting on a series member uses that member's values instead of the total: under the
            // year filter they are Bikes 987, Clothing 1575, Accessories 2112, which gives this
            // ascending order.
            Assert.Equal(new[] { "Bikes", "Clothing", "Accessories" }, Captions(analyzer.ExecuteCellSet(), 1));
            analyzer.ShowTop = "2";
            // ShowTop is a string; "2" keeps the first two rows of the sorted order, so the sort
            // is applied before the cut.
            Assert.Equal(new[] { "Bikes", "Clothing" }, Captions(analyzer.ExecuteCellSet(), 1));
        }

        [Fact]
        public void FiltersMakeASubcube()
        {
            CubeAnalyzer analyzer = Analyzer();
            analyzer.Filters = Year2025;
            Assert.Equal(new object[] { 987.0, 2112.0, 1575.0 }, Column(analyzer.ExecuteCellSet(), 0));
            analyzer.Filters = Year2025 + "@" + North;
            // With both filters the first cell is the Bikes row for one year and one region only,
            // 175, instead of the yearly 987.
            Assert.Equal(175.0, analyzer.ExecuteCellSet().Cells[0, 0].Value);
            // A filter holds member names only: MDX of its own is refused before anything is sent.
            analyzer.Filters = "[Date].[Calendar]!Calendar!TOPCOUNT([Date].[Calendar].[Year], 1),!first,";
            Assert.Throws<ArgumentException>(() => analyzer.ExecuteCellSet());
        }

        [Fact]
        public void UnknownLevelFailsLikeAServerError()
        {
            CubeAnalyzer analyzer = Analyzer();
            analyzer.CategoryLevelUnique = "[Product].[Nope].[Category]";
            Exception error = Assert.ThrowsAny<Exception>(() => analyzer.ExecuteCellSet());
            // An unknown level is expected to fail with a message that names the bad level, as a
            // server error would.
            Assert.Contains("[Product].[Nope].[Category]", error.Message);
        }

        [Fact]
        public void CubeCacheMetadata()
        {
            string c = TestContext.ConnString;
            Assert.Equal(Sales, CubeCache.GetDefaultMeasure(c, "Sales"));
            Assert.Equal("Sales Amount", CubeCache.GetMeasureTitle(c, "Sales", Sales));
            Assert.Equal("Quarter", CubeCache.GetLevelName(c, "Sales", "[Date].[Calendar].[Quarter]"));
            string name;
            Assert.Equal("[Date].[Calendar].[Year]", CubeCache.GetDrillUpLevel(c, "Sales", "[Date].[Calendar]", "[Date].[Calendar].[Quarter]", out name));
            Assert.Equal("Year", name);
            // The top level has nothing above it, so the drill-up answer is an empty string rather
            // than null; Month likewise has nothing below it.
            Assert.Equal("", CubeCache.GetDrillUpLevel(c, "Sales", "[Date].[Calendar]", "[Date].[Calendar].[Year]", out name));
            Assert.Equal("[Date].[Calendar].[Month]", CubeCache.GetDrillDownLevel(c, "Sales", "[Date].[Calendar]", "[Date].[Calendar].[Quarter]", out name));
            Assert.Equal("", CubeCache.GetDrillDownLevel(c, "Sales", "[Date].[Calendar]", "[Date].[Calendar].[Month]", out name));
            Assert.Equal(2, CubeCache.GetDimensionHierarchies(c, "Sales", "[Product]").Length);
            // Measure groups and dimensions come back as tables, counted by their rows.
            Assert.Equal(2, CubeCache.GetMeasureGroups(c, "Sales").Rows.Count);
            Assert.Equal(3, CubeCache.GetDimensions(c, "Sales").Rows.Count);
            Assert.Equal(new DateTime(2026, 6, 30, 12, 0, 0), CubeCache.GetCubeLastUpdateTime(c, "Sales"));
            Assert.Equal(typeof(decimal), CubeCache.GetMeasureType(c, "Sales", Sales));
            Assert.Equal(typeof(int), CubeCache.GetMeasureType(c, "Sales", "[Measures].[Order Count]"));
            Assert.True(CubeCache.IsMeasureCurrency(c, "Sales", Sales));
            Assert.False(CubeCache.IsMeasureCurrency(c, "Sales", "[Measures].[Order Count]"));
            Assert.True(CubeCache.IsTimeDimension(c, "Sales", "[Date]"));
            Assert.False(CubeCache.IsTimeDimension(c, "Sales", "[Product]"));
            // The cube name is matched without regard to case: "sales" still finds the Sales cube.
            Assert.Equal("Connection tested succesfully!", CubeCache.TestConnection(c, "sales"));
            Assert.Equal("OLAP database connection is succesfully open, but cube was not found.", CubeCache.TestConnection(c, "Stock"));
            // For an unreachable server the returned text carries the server name from the
            // connection string.
            Assert.Contains("otherhost", CubeCache.TestConnection("Data Source=otherhost;Catalog=SalesDemo;", "Sales"));
        }

        [Fact]
        public void DataServiceAnswers()
        {
            DataService service = new DataService();
            string c = TestContext.ConnString;
            // Every entry is followed by ";@;", including the last one.
            Assert.Equal("Internet Sales;@;Orders;@;", service.GetMeasureGroups(c, "Sales"));
            // A measure is written as its unique name, ";#;" and its caption.
            Assert.Equal("[Measures].[Order Count];#;Order Count;@;", service.GetMeasures(c, "Sales", "Orders"));
            // OtherUngroupedMeasures returns Discount Amount, which neither Internet Sales nor
            // Orders lists.
            Assert.Equal("[Measures].[Discount Amount];#;Discount Amount;@;", service.GetMeasures(c, "Sales", "OtherUngroupedMeasures"));
            // The measure "undefined" returns every dimension as caption#unique name, each
            // followed by ";"; a real measure narrows the list to the dimensions it uses.
            Assert.Equal("Date#[Date];Product#[Product];Region#[Region];", service.GetDimensionsByMeasure(c, "Sales", "undefined"));
            Assert.Equal("Date#[Date];Region#[Region];", service.GetDimensionsByMeasure(c, "Sales", "[Measures].[Order Count]"));
            // Hierarchies are caption#level unique name#number, separated by ";!!;" with no
            // trailing separator.
            Assert.Equal("Product Categories#[Product].[Product Categories].[Category]#1;!!;Color#[Product].[Color].[Color]#2;",
                service.GetDimensionHierarchies(c, "Sales", "[Product]"));
            Assert.Equal("OK", service.TestConnection(c, "Sales"));
            Assert.Equal("OLAP database connection is succesfully open, but the cube was not found.", service.TestConnection(c, "Stock"));
            Assert.StartsWith("Either the user does not have access to the 'Nope' database", service.TestConnection("Data Source=localhost;Catalog=Nope;", "Sales"));
            // Service errors are returned as text beginning with "Exception:" rather than thrown.
            Assert.StartsWith("Exception:", service.GetDimensionsByMeasure(c, "Stock", "undefined"));
        }

        [Fact]
        public void FilterServiceMemberTreeAndGrandfather()
        {
            FilterService service = new FilterService();
            // Level 0 with no member returns the whole first tree: the All member's element comes
            // before its ChildMembers container, which holds the year members with '&' written as
            // "&amp;".
            string root = service.GetHierarchyLevelMembers(TestContext.ConnString, "Sales", "[Date].[Calendar]", 0, null);
            int children = root.IndexOf("id='ChildMembers_[Date].[Calendar].[All]'");
            Assert.True(root.IndexOf("id='f_[Date].[Calendar].[All]'") < children);
            Assert.True(root.IndexOf("id='f_[Date].[Calendar].[Year].&amp;[2026]'") > children);
            Assert.Contains("name='LevelNumber1'", root);

            // Level 2 with a year member returns only that year's quarters, so no member of the
            // other year appears.
            string quarters = service.GetHierarchyLevelMembers(TestContext.ConnString, "Sales", "[Date].[Calendar]", 2, "[Date].[Calendar].[Year].&[2025]");
            Assert.Contains("title='Q1 2025'", quarters);
            Assert.Contains("title='Q2 2025'", quarters);
            Assert.DoesNotContain("2026", quarters);

            // The answer is the member two levels up, as unique name and caption joined by ";".
            Assert.Equal("[Date].[Calendar].[Year].&[2025];2025", service.findGrandFather(TestContext.ConnString, "Sales", "[Date].[Calendar].[Month].&[Feb 2025]"));
            Assert.StartsWith("Exception:", service.findGrandFather(TestContext.ConnString, "Sales", "[Date].[Calendar].[Month].&[Feb 2030]"));
        }
    }
}
