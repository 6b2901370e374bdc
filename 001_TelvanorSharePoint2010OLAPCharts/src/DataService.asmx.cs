/*
 * Exposes ASP.NET web methods, callable from page script, that read OLAP cube metadata and save a
 * chart web part's settings. The metadata methods pass the connection string and cube name on to
 * CubeCache and flatten the returned rows into delimited strings that the caller splits on the
 * client side. If one of them fails, it logs the exception through ErrorLog and returns
 * "Exception:" plus the message. GetDimensionsByMeasure resolves a measure to its group before
 * listing that group's dimensions. GetMeasureGroups and GetMeasures together give a
 * group-then-measure listing. SaveChartData writes every chart setting onto one web part on a
 * given page and answers "ok".
 */
namespace Telvanor.SharePoint2010.OLAPCharts
{
    #region Using Statements

    using System;
    using System.Data;
    using System.Xml.Serialization;
    using System.Text;
    using System.Web;
    using System.Web.Services;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.Script;
    using System.Web.Script.Services;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;
    using System.Web.Caching;

    #endregion

    /// <summary>
    /// ScriptService lets ASP.NET AJAX page script call these web methods with JSON as well as
    /// SOAP.
    /// </summary>
    [ScriptService]
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class DataService : WebService
    {
        /// <summary>
        /// Get dimensions on columns/rows by a CUBE measure.
        /// </summary>
        /// <param name="connString">Connection String</param>
        /// <param name="cubeName">Cube Name</param>
        /// <param name="measure">Measure Name</param>
        /// <returns>OK;#Error Message</returns>
        [WebMethod]
        public string GetDimensionsByMeasure(string connString, string cubeName, string measure)
        {
            // Stays empty when the measure group has no dimensions, so an empty reply means no
            // rows rather than a failure.
            string ret = string.Empty;

            // Besides a real null or empty string, the literal texts "null" and "undefined" are
            // treated as no measure, since script callers that stringify unset values produce
            // those texts.
            try
            {
                // If the measure is empty
                if (measure == string.Empty || measure == null || measure == "null" || measure == "undefined")
                {
                    // Get first measure
                    measure = CubeCache.GetDefaultMeasure(connString, cubeName);
                }

                StringBuilder allDimsList = new StringBuilder();

                // Dimensions are listed per measure group, so the measure has to be resolved to
                // its group name first; a measure filled in by the default step above goes through
                // the same path.
                string measureGroup = CubeCache.GetMeasureGroup(connString, cubeName, measure);

                DataTable dimensions = CubeCache.GetMeasureGroupDimensions(connString, cubeName, measureGroup);
                foreach (DataRow dim in dimensions.Rows)
                {
                    // Each entry is display text and unique name joined by # and ended by ;, with
                    // every square bracket stripped from the display part: [Sales Territory] gives
                    // Sales Territory#[Sales Territory];.
                    allDimsList.Append(dim["DIMENSION_UNIQUE_NAME"].ToString().Replace("[", "").Replace("]", "") +
                        "#" + dim["DIMENSION_UNIQUE_NAME"].ToString() + ";");
                }
                ret = allDimsList.ToString();
            }
            catch (Exception exception)
            {
                // A failure becomes a reply starting with Exception:, which callers can tell apart
                // from data by that prefix; the exception is also logged.
                ret = "Exception:" + exception.Message;
                ErrorLog.Log(exception);
            }
            return ret;
        }

        /// <summary>
        /// Get dimension hierarchies by a dimension.
        /// </summary>
        /// <param name="connString">Connection String</param>
        /// <param name="cubeName">Cube Name</param>
        /// <param name="dimensionUnique">Dimension Unique Name</param>
        /// <returns>Hierarchies</returns>
        [WebMethod]
        public string GetDimensionHierarchies(string connString, string cubeName, string dimensionUnique)
        {
            string ret = string.Empty;

            try
            {
                // Get all the hierarchies in the given dimension
                DataRow[] hierarchies =
                    CubeCache.GetDimensionHierarchies(connString, cubeName, dimensionUnique);

                // Prepare the hierarchies as string to return from the web service.
                StringBuilder hierarchiesList = new StringBuilder();
                // Holds the most recent non-empty display folder, so a marker is written only when
                // the folder changes.
                string lastHierarchyFolder = string.Empty;

                for (int i = 0; i < hierarchies.Length; i++)
                {
                    // Iterate through the hierarchies.
                    DataRow hierarchy = hierarchies[i];
                    string hierarchyFolder = hierarchy["HIERARCHY_DISPLAY_FOLDER"].ToString();
                    // Hierarchies with no folder never emit a marker and leave lastHierarchyFolder
                    // unchanged, so folders A, none, A write !!; once, while A, B write it twice.
                    if (hierarchyFolder != string.Empty && lastHierarchyFolder != hierarchyFolder)
                    {
                        // Insert special value if entered new hierarchy folder.
                        hierarchiesList.Append("!!;");
                        lastHierarchyFolder = hierarchyFolder;
                    }

                    // A hierarchy whose default level comes back empty is left out of the reply,
                    // though a folder marker written just above for it stays in.
                    string defaultLevelUnique = CubeCache.GetDefaultLevel(connString, cubeName, hierarchy["HIERARCHY_UNIQUE_NAME"].ToString());
                    if (defaultLevelUnique != string.Empty)
                    {
                        // Entry format is name#defaultLevelUnique#origin;, for example
                        // Calendar#[Date].[Calendar].[Year]# followed by the origin value exactly
                        // as the row holds it.
                        hierarchiesList.Append(hierarchy["HIERARCHY_NAME"]
                        .ToString() + "#" + defaultLevelUnique + "#" + hierarchy["HIERARCHY_ORIGIN"].ToString() + ";");
                    }
                }
                ret = hierarchiesList.ToString();
            }
            catch (Exception exception)
            {
                ret = "Exception:" + exception.Message;
                ErrorLog.Log(exception);
            }
            return ret;
        }

        /// <summary>
        /// Get measure groups by cube name.
        /// </summary>
        /// <param name="connString">Connection String</param>
        /// <param name="cubeName">Cube Name</param>
        /// <returns>Measure groups and measures.</returns>
        [WebMethod]
        public string GetMeasureGroups(string connString, string cubeName)
        {
            string ret = string.Empty;
            try
            {
                // Get all the measure groups in the given cube
                DataTable measureGroups = CubeCache.GetMeasureGroups(connString, cubeName);

                foreach (DataRow measureGroup in measureGroups.Rows)
                {
                    // Each group name is followed by the ;@; separator, so groups Sales and Stock
                    // give Sales;@;Stock;@; with a trailing separator the caller has to allow for.
                    ret += measureGroup["Measuregroup_name"] + ";@;";
                }
            }
            catch (Exception exception)
            {
                ret = "Exception:" + exception.Message;
                ErrorLog.Log(exception);
            }
            return ret;
        }

        /// <summary>
        /// Get measures by measure group and cube name.
        /// </summary>
        /// <param name="connString">Connection String</param>
        /// <param name="cubeName">Cube Name</param>
        /// <param name="measureGroup">Measure Group</param>
        /// <returns>Measures</returns>
        [WebMethod]
        public string GetMeasures(string connString, string cubeName, string measureGroup)
        {
            string ret = string.Empty;
            try
            {
                DataRow[] measures = null;
                DataTable allMeasures = CubeCache.GetMeasures(connString, cubeName);

                // OtherUngroupedMeasures is a reserved name: it selects measures that belong to no
                // group instead of filtering by group name.
                if (measureGroup != "OtherUngroupedMeasures")
                {
                    // Single quotes are doubled to suit DataTable.Select expression syntax, so a
                    // group named Bob's is matched as 'Bob''s'; a null group filters on the empty
                    // name.
                    measures = allMeasures.Select("[Measuregroup_name]='" + (measureGroup ?? string.Empty).Replace("'", "''") + "'");

                    foreach (DataRow measure in measures)
                    {
                        // Each measure is written as unique name, ;#;, display name, ;@;, so the
                        // caller splits first on ;@; and then on ;#;.
                        ret += measure["Measure_unique_name"] + ";#;";
                        ret += measure["Measure_name"] + ";@;";
                    }
                }
                else
                {
                    foreach (DataRow measure in allMeasures.Rows)
                    {
                        // A group value that is DBNull or an empty string both count as ungrouped.
                        if (measure["MEASUREGROUP_NAME"] == System.DBNull.Value || string.IsNullOrEmpty(measure["MEASUREGROUP_NAME"].ToString()))
                        {
                            ret += measure["Measure_unique_name"] + ";#;";
                            ret += measure["Measure_name"] + ";@;";
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ret = "Exception:" + exception.Message;
                ErrorLog.Log(exception);
            }
            return ret;
        }

        /// <summary>
        /// Save chart data into the web part proeprties using web service.
        /// </summary>
        /// <param name="PageURL">Page URL</param>
        /// <param name="Server">Server</param>
        /// <param name="CubeName">Cube Name</param>
        /// <param name="SeriesLevelUnique">Series Level Unique</param>
        /// <param name="CategoryLevelUnique">Category Level Unique</param>
        /// <param name="SeriesLevelTitle">Series Level Title</param>
        /// <param name="CategoryLevelTitle">Category Level Title</param>
        /// <param name="MeasureUnique">MeasureUnique</param>
        /// <param name="MeasureTitle">Measure Name</param>
        /// <param name="ChartType">Chart Type</param>
        /// <param name="ChartColorPallete">Chart Color Pallete</param>
        /// <param name="PieDetails">Pie Details</param>
        /// <param name="ChartTheme">Chart Theme</param>
        /// <param name="FontName">Font Name</param>
        /// <param name="FontSize">Font Size</param>
        /// <param name="FontColor">Font Color</param>
        /// <param name="LegendOptions">Legend Options</param>
        /// <param name="SortSeriesLevelUnique">Sort Series Levels Unique</param>
        /// <param name="EnableSorting">Enable Sorting</param>
        /// <param name="AscSorting">Asc Sorting</param>
        /// <param name="Enable3D">Enable 3D</param>
        /// <param name="ShowValues">Show Values</param>
        /// <param name="HideFilters">Hide Filters</param>
        /// <param name="HideCategoryTitle">Hide Category Title</param>
        /// <param name="HideEmpty">Hide Empty Members</param>
        /// <param name="HideMeasureTitle">Hide Measure Title</param>
        /// <param name="ShowTop">Show Top</param>
        /// <param name="DrillthroughMembers">Drillthrough Members</param>
        /// <param name="Filters">Filters</param>
        /// <param name="Caching">Caching</param>
        /// <returns>Return Message</returns>
        [WebMethod]
        public string SaveChartData(string PageURL, string webPartID,
            string Server, string CubeName, string OLAPDatabase, string SeriesLevelUnique,
            string CategoryLevelUnique, string SeriesLevelTitle, string CategoryLevelTitle,
            string MeasureUnique, string MeasureTitle, string ChartType, string ChartColorPallete, string PieDetails,
            string ChartTheme, string FontName, string FontSize,
            string FontColor, string LegendOptions, string SortSeriesLevelUnique,
            string EnableSorting, string AscSorting, string Enable3D,
            string ShowValues, string HideFilters, string HideCategoryTitle,
            string HideEmpty, string HideMeasureTitle, string ShowTop, string DrillthroughMembers, string Filters, string Caching)
        {
            SPWeb site = null;
            SPSite curSite = null;
            SPLimitedWebPartManager manager = null;
            try
            {
                curSite = SPContext.Current.Site;
                site = SPContext.Current.Web;
                // Unsafe updates are switched on for both the site collection and the web before
                // anything is saved; the finally block switches them off again whether the save
                // succeeds or fails.
                curSite.AllowUnsafeUpdates = true;
                site.AllowUnsafeUpdates = true;

                // The request must carry the form digest of the page it comes from.
                if (!SPUtility.ValidateFormDigest())
                {
                    // Thrown into the catch below, so a request without a valid digest gets an
                    // Exception: reply and nothing is saved.
                    throw new UnauthorizedAccessException("The security validation for this page is invalid.");
                }

                SPFile spFile = site.GetFile(PageURL);
                // Shared scope means the changes go to the settings every user sees, not to one
                // user's personalization.
                manager = spFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);

                // An unknown webPartID or a part of another type makes this line or the next one
                // throw, and the catch returns an Exception: reply before SaveChanges is reached.
                TelvanorOLAPChart2010 myWP = (TelvanorOLAPChart2010)manager.WebParts[webPartID];
                // Every property is reset first, so any argument sent as null or empty clears the
                // stored setting to null, false or 0 instead of keeping its old value.
                myWP.Server = null;
                myWP.CubeName = null;
                myWP.OLAPDatabase = null;
                myWP.SeriesLevelUnique = null;
                myWP.CategoryLevelUnique = null;
                myWP.SeriesLevelTitle = null;
                myWP.CategoryLevelTitle = null;
                myWP.MeasureUnique = null;
                myWP.MeasureTitle = null;
                myWP.ChartType = null;
                myWP.ChartColorPallete = null;
                myWP.PieDetails = null;
                myWP.ChartTheme = null;
                myWP.FontName = null;
                myWP.FontSize = null;
                myWP.FontColor = null;
                myWP.LegendOptions = null;
                myWP.SortSeriesLevelUnique = null;
                myWP.EnableSorting = false;
                myWP.AscSorting = false;
                myWP.Enable3D = false;
                myWP.ShowValues = false;
                myWP.HideFilters = false;
                myWP.HideCategoryTitle = false;
                myWP.HideEmpty = false;
                myWP.HideMeasureTitle = false;
                myWP.ShowTop = 0;
                myWP.DrillthroughMembers = null;
                myWP.Filters = null;
                myWP.Caching = 0;

                if (!string.IsNullOrEmpty(Server))
                {
                    myWP.Server = Server;
                }
                if (!string.IsNullOrEmpty(CubeName))
                {
                    myWP.CubeName = CubeName;
                }
                if (!string.IsNullOrEmpty(OLAPDatabase))
                {
                    myWP.OLAPDatabase = OLAPDatabase;
                }
                if (!string.IsNullOrEmpty(SeriesLevelUnique))
                {
                    myWP.SeriesLevelUnique = SeriesLevelUnique;
                }
                if (!string.IsNullOrEmpty(CategoryLevelUnique))
                {
                    myWP.CategoryLevelUnique = CategoryLevelUnique;
                }
                if (!string.IsNullOrEmpty(SeriesLevelTitle))
                {
                    myWP.SeriesLevelTitle = SeriesLevelTitle;
                }
                if (!string.IsNullOrEmpty(CategoryLevelTitle))
                {
                    myWP.CategoryLevelTitle = CategoryLevelTitle;
                }
                if (!string.IsNullOrEmpty(MeasureUnique))
                {
                    myWP.MeasureUnique = MeasureUnique;
                }
                if (!string.IsNullOrEmpty(MeasureTitle))
                {
                    myWP.MeasureTitle = MeasureTitle;
                }
                if (!string.IsNullOrEmpty(ChartType))
                {
                    myWP.ChartType = ChartType;
                }
                if (!string.IsNullOrEmpty(ChartColorPallete))
                {
                    myWP.ChartColorPallete = ChartColorPallete;
                }
                if (!string.IsNullOrEmpty(PieDetails))
                {
                    myWP.PieDetails = PieDetails;
                }
                if (!string.IsNullOrEmpty(ChartTheme))
                {
                    myWP.ChartTheme = ChartTheme;
                }
                if (!string.IsNullOrEmpty(FontName))
                {
                    myWP.FontName = FontName;
                }
                if (!string.IsNullOrEmpty(FontSize))
                {
                    myWP.FontSize = FontSize;
                }
                if (!string.IsNullOrEmpty(FontColor))
                {
                    myWP.FontColor = FontColor;
                }
                if (!string.IsNullOrEmpty(LegendOptions))
                {
                    myWP.LegendOptions = LegendOptions;
                }
                if (!string.IsNullOrEmpty(SortSeriesLevelUnique))
                {
                    myWP.SortSeriesLevelUnique = SortSeriesLevelUnique;
                }
                if (!string.IsNullOrEmpty(EnableSorting))
                {
                    // Convert.ToBoolean accepts true or false in any letter case, with surrounding
                    // spaces; other text such as 1 or yes throws FormatException and the whole
                    // save is abandoned.
                    myWP.EnableSorting = Convert.ToBoolean(EnableSorting);
                }
                if (!string.IsNullOrEmpty(AscSorting))
                {
                    myWP.AscSorting = Convert.ToBoolean(AscSorting);
                }
                if (!string.IsNullOrEmpty(Enable3D))
                {
                    myWP.Enable3D = Convert.ToBoolean(Enable3D);
                }
                if (!string.IsNullOrEmpty(ShowValues))
                {
                    myWP.ShowValues = Convert.ToBoolean(ShowValues);
                }
                if (!string.IsNullOrEmpty(HideFilters))
                {
                    myWP.HideFilters = Convert.ToBoolean(HideFilters);
                }
                if (!string.IsNullOrEmpty(HideCategoryTitle))
                {
                    myWP.HideCategoryTitle = Convert.ToBoolean(HideCategoryTitle);
                }
                if (!string.IsNullOrEmpty(HideEmpty))
                {
                    myWP.HideEmpty = Convert.ToBoolean(HideEmpty);
                }
                if (!string.IsNullOrEmpty(HideMeasureTitle))
                {
                    myWP.HideMeasureTitle = Convert.ToBoolean(HideMeasureTitle);
                }
                if (!string.IsNullOrEmpty(ShowTop))
                {
                    // ShowTop and Caching must be whole-number text within Int32 range: 10 gives
                    // 10, while 10.5 or an out-of-range value throws and nothing is saved.
                    myWP.ShowTop = Convert.ToInt32(ShowTop);
                }
                if (!string.IsNullOrEmpty(DrillthroughMembers))
                {
                    myWP.DrillthroughMembers = DrillthroughMembers;
                }
                if (!string.IsNullOrEmpty(Filters))
                {
                    myWP.Filters = Filters;
                }
                //Caching
                if (!string.IsNullOrEmpty(Caching))
                {
                    myWP.Caching = Convert.ToInt32(Caching);
                }
                // Nothing is persisted until this call, so an exception in any conversion above
                // leaves the stored web part as it was.
                manager.SaveChanges(myWP);


            }
            catch (Exception exception)
            {
                // Returning from the catch still runs the finally block, so unsafe updates are
                // reset on this path too.
                return "Exception:" + exception.Message;
            }
            finally
            {
                site.AllowUnsafeUpdates = false;
                curSite.AllowUnsafeUpdates = false;
                // The manager stays null when the failure comes before it is created, and the
                // check keeps that case from reaching Dispose.
                if (manager != null)
                {
                    manager.Web.Dispose();
                    manager.Dispose();
                }
            }
            // ok is returned only when SaveChanges completed without throwing.
            return "ok";
        }

        /// <summary>
        /// Test Connection
        /// </summary>
        /// <param name="connString">Connection String</param>
        /// <param name="cubeName">Cube Name</param>
        /// <returns>Result: ok or Exception Message.</returns>
        [WebMethod]
        public string TestConnection(string connString, string cubeName)
        {
            string ret = string.Empty;
            try
            {
                // The reply is whatever CubeAnalyzer.TestConnection returns; only a thrown
                // exception is turned into an Exception: reply here.
                ret = CubeAnalyzer.TestConnection(connString, cubeName);
            }
            catch (Exception exception)
            {
                return "Exception:" + exception.Message;
            }
            return ret;
        }
    }
}
