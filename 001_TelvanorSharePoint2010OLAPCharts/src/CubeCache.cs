using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;

namespace Telvanor.SharePoint2010.OLAPCharts
{
    /// <summary>
    /// Static lookups over ADOMD.NET schema rowsets. Every cache access goes through
    /// HttpContext.Current, so these only work inside an ASP.NET request. Cached DataTables are one
    /// shared instance for all requests, so callers must not modify them.
    /// </summary>
    public class CubeCache
    {
        /// <summary>
        /// Returns an unopened connection. The caller opens and disposes it.
        /// </summary>
        public static AdomdConnection getConnection(string connString)
        {
            return new AdomdConnection(connString);
        }

        /// <summary>
        /// Escapes a value for use inside a quoted DataTable filter expression.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // Doubles single quotes for a quoted filter literal, so O'Brien becomes O''Brien. Null
            // passes through as null, so the surrounding quotes form '' and the filter matches
            // empty values.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Gets cube default measure.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>Default measure unique name.</returns>
        public static string GetDefaultMeasure(string connString, string cubeName)
        {
            // Takes the first row in rowset order. Throws IndexOutOfRangeException when the cube
            // has no measures.
            return CubeCache.GetMeasures(connString, cubeName).Rows[0]["MEASURE_UNIQUE_NAME"].ToString();
        }

        public static string GetMeasureTitle(string connString, string cubeName, string measureUnique)
        {
            DataTable dt = CubeCache.GetMeasures(connString, cubeName);
            DataRow[] rows = dt.Select("[MEASURE_UNIQUE_NAME]= '" + EscapeFilterValue(measureUnique) + "'");
            // Returns null when the measure is not found, unlike the other name lookups here,
            // which return an empty string.
            if (rows.Length > 0)
            {
                return rows[0]["MEASURE_NAME"].ToString();
            }
            else
            {
                return null;
            }

        }

        public static DataTable GetMeasureGroups(string connString, string cubeName)
        {
            // The key is connString + cubeName + a suffix, so each connection string gets its own
            // entries. The cache is always read, even when caching is switched off in config.
            object measureGroups = HttpContext.Current.Cache[connString + cubeName + "MeasureGroups"];

            if (measureGroups != null)
            {
                return (DataTable)measureGroups;
            }
            AdomdRestriction cubeRestric = new AdomdRestriction("CUBE_NAME", cubeName);
            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(cubeRestric);

            DataSet dataSet;
            using (AdomdConnection connection = new AdomdConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_MEASUREGROUPS", restricts);

                // Entries are added only when the setting is exactly "1". They never expire and
                // leave only through cache scavenging, so schema changes on the server stay unseen
                // until then or until the app restarts. Cache.Add does not replace an existing
                // entry, so when two requests miss at once the first stored table is kept.
                if (ConfigurationManager.AppSettings["Telvanor_OLAPCharts_EnableCache"] == "1")
                {
                    HttpContext.Current.Cache.Add(connString + cubeName + "MeasureGroups", dataSet.Tables[0], null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                }
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Gets the measures.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>DataTable with list of all cube measures.</returns>
        public static DataTable GetMeasures(string connString, string cubeName)
        {
            object measures = HttpContext.Current.Cache[connString + cubeName + "Measures"];

            if (measures != null)
            {
                return (DataTable)measures;
            }

            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(new AdomdRestriction("CUBE_NAME", cubeName));

            DataSet dataSet;
            using (AdomdConnection connection = new AdomdConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_MEASURES", restricts);
                if (ConfigurationManager.AppSettings["Telvanor_OLAPCharts_EnableCache"] == "1")
                {
                    HttpContext.Current.Cache.Add(connString + cubeName + "Measures", dataSet.Tables[0], null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                }
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Gets the type of the measure for pivot table value setting.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="measure">The measure.</param>
        /// <returns>Data type for measure</returns>
        public static Type GetMeasureType(string connString, string cubeName, string measure)
        {
            DataTable measures = CubeCache.GetMeasures(connString, cubeName);

            // measure is trimmed before matching, and a null measure throws
            // NullReferenceException. Unmatched measures and DATA_TYPE codes not listed below map
            // to string.
            DataRow[] rows = measures.Select("[MEASURE_UNIQUE_NAME]='" + EscapeFilterValue(measure.Trim()) + "'");

            if (rows.Length > 0)
            {

                if (Convert.ToInt16(rows[0]["DATA_TYPE"]) == 3) //tinyint and int
                    return typeof(Int32);
                if (Convert.ToInt16(rows[0]["DATA_TYPE"]) == 5 || Convert.ToInt16(rows[0]["DATA_TYPE"]) == 6 || Convert.ToInt16(rows[0]["DATA_TYPE"]) == 12)  //float, money and decimal
                    return typeof(Decimal);
                else if (Convert.ToInt16(rows[0]["DATA_TYPE"]) == 7) //date
                    return typeof(DateTime);
                else
                    return typeof(string);
            }
            else
                return typeof(string);
        }

        /// <summary>
        /// Determines whether [is measure currency] [the specified cube name].
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="measure">The measure.</param>
        /// <returns>
        /// 	<c>true</c> if [is measure currency] [the specified cube name]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsMeasureCurrency(string connString, string cubeName, string measure)
        {
            // This is the same cache entry GetMeasures reads. On a miss GetMeasures loads it and
            // caches it if enabled.
            DataTable measures = (DataTable)HttpContext.Current.Cache[connString + cubeName + "Measures"];

            if (measures == null)
                measures = GetMeasures(connString, cubeName);

            DataRow[] rows = measures.Select("[MEASURE_UNIQUE_NAME]='" + EscapeFilterValue(measure.Trim()) + "'");

            if (rows.Length > 0)
                if (rows[0]["DEFAULT_FORMAT_STRING"].ToString() == "Currency")
                    return true;
                else
                    return false;
            else
                return false;
        }

        /// <summary>
        /// Gets the measure group name.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="measure">The measure.</param>
        /// <returns>Measure group name.</returns>
        public static string GetMeasureGroup(string connString, string cubeName, string measure)
        {
            DataTable measures = CubeCache.GetMeasures(connString, cubeName);

            foreach (DataRow r in measures.Rows)
            {
                // Matches either the unique name or the caption, case-sensitively, and the first
                // matching row wins. Column lookup by name falls back to case-insensitive
                // matching, so this casing still resolves. Returns an empty string when nothing
                // matches.
                if (r["Measure_Unique_name"].ToString() == measure)
                    return r["MeasureGroup_name"].ToString();
                else if (r["Measure_name"].ToString() == measure)
                    return r["MeasureGroup_name"].ToString();
            }

            return string.Empty;

        }

        /// <summary>
        /// Gets the group measures.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="measureGroup">The measure group.</param>
        /// <returns>Array of measures from given group.</returns>
        public static DataRow[] GetGroupMeasures(string connString, string cubeName, string measureGroup)
        {
            return CubeCache.GetMeasures(connString, cubeName).Select("[MEASUREGROUP_NAME]= '" + EscapeFilterValue(measureGroup) + "'");
        }

        /// <summary>
        /// Gets the dimensions.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>DataTable of cube dimensions.</returns>
        public static DataTable GetDimensions(string connString, string cubeName)
        {
            if (HttpContext.Current.Cache[connString + cubeName + "Dimensions"] != null)
                return (DataTable)HttpContext.Current.Cache[connString + cubeName + "Dimensions"];

            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(new AdomdRestriction("CUBE_NAME", cubeName));

            DataSet dataSet;
            using (AdomdConnection connection = getConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_DIMENSIONS", restricts);
                if (ConfigurationManager.AppSettings["Telvanor_OLAPCharts_EnableCache"] == "1")
                {
                    HttpContext.Current.Cache.Add(connString + cubeName + "Dimensions", dataSet.Tables[0], null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                }
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Gets the measure group dimensions.
        /// </summary>
        /// <param name="connString">The conn string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="measureGroup">The measure group.</param>
        /// <returns>DataTable of measure group dimensions.</returns>
        public static DataTable GetMeasureGroupDimensions(string connString, string cubeName, string measureGroup)
        {

            // Not cached, so every call opens a new connection.
            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(new AdomdRestriction("CUBE_NAME", cubeName));
            restricts.Add(new AdomdRestriction("MEASUREGROUP_NAME", measureGroup));

            DataSet dataSet;
            using (AdomdConnection connection = new AdomdConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_MEASUREGROUP_DIMENSIONS", restricts);
            }

            return dataSet.Tables[0];
        }

        /// <summary>
        /// Gets the hierarchies.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>DataTable of cube hierarchies.</returns>
        public static DataTable GetHierarchies(string connString, string cubeName)
        {
            if (HttpContext.Current.Cache[connString + cubeName + "Hierarchies"] != null)
                return (DataTable)HttpContext.Current.Cache[connString + cubeName + "Hierarchies"];


            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(new AdomdRestriction("CUBE_NAME", cubeName));

            DataSet dataSet;
            using (AdomdConnection connection = new AdomdConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_HIERARCHIES", restricts);

                // The sort applies only to DefaultView. Rows and a plain Select keep server order,
                // and the sort stays set on the shared cached table.
                dataSet.Tables[0].DefaultView.Sort = "HIERARCHY_DISPLAY_FOLDER ASC";


                if (ConfigurationManager.AppSettings["Telvanor_OLAPCharts_EnableCache"] == "1")
                {
                    HttpContext.Current.Cache.Add(connString + cubeName + "Hierarchies", dataSet.Tables[0], null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                }
            }

            return dataSet.Tables[0];

        }

        /// <summary>
        /// Gets the dimension hierarchies.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="dimension">The dimension.</param>
        /// <returns>Array of dimension hierarchies.</returns>
        public static DataRow[] GetDimensionHierarchies(string connString, string cubeName, string dimension)
        {
            // ToTable builds a copy from the sorted view, so the returned rows follow
            // HIERARCHY_DISPLAY_FOLDER order.
            return GetHierarchies(connString, cubeName).DefaultView.ToTable().Select("[DIMENSION_UNIQUE_NAME]= '" + EscapeFilterValue(dimension) + "'");
        }

        /// <summary>
        /// Gets cube levels.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>DataTable of levels.</returns>
        public static DataTable GetLevels(string connString, string cubeName)
        {

            object cubeLevels = HttpContext.Current.Cache[connString + cubeName + "Levels"];

            if (cubeLevels != null)
                return (DataTable)cubeLevels;

            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(new AdomdRestriction("CUBE_NAME", cubeName));

            DataSet dataSet;
            using (AdomdConnection connection = new AdomdConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_LEVELS", restricts);

                if (ConfigurationManager.AppSettings["Telvanor_OLAPCharts_EnableCache"] == "1")
                {
                    HttpContext.Current.Cache.Add(connString + cubeName + "Levels", dataSet.Tables[0], null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                }
            }
            return dataSet.Tables[0];

        }

        /// <summary>
        /// Gets all levels of the dimension
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="dimensionUnique">Dimension unique name.</param>
        /// <returns>Array of dimension levels.</returns>
        public static DataRow[] GetDimensionLevels(string connString, string cubeName, string dimensionUnique)
        {
            return CubeCache.GetLevels(connString, cubeName).Select("[DIMENSION_UNIQUE_NAME]= '" + EscapeFilterValue(dimensionUnique) + "'");
        }

        /// <summary>
        /// Gets hierarchy levels.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="hierarchy">HIERARCHY_UNIQUE_NAME.</param>
        /// <returns>Array of levels.</returns>
        public static DataRow[] GetHierarchyLevels(string connString, string cubeName, string hierarchy)
        {
            return GetLevels(connString, cubeName).Select("[HIERARCHY_UNIQUE_NAME]= '" + EscapeFilterValue(hierarchy) + "'");
        }

        /// <summary>
        /// Gets caption of hierarchy.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Cube name.</param>
        /// <param name="hierarchy">HIERARCHY_UNIQUE_NAME.</param>
        /// <returns>Hierarchy name.</returns>
        public static string GetHierarchyName(string connString, string cubeName, string hierarchy)
        {
            // Uses the unsorted table, and only the first match is read.
            DataRow[] rows = GetHierarchies(connString, cubeName).Select("[HIERARCHY_UNIQUE_NAME]= '" + EscapeFilterValue(hierarchy) + "'");

            if (rows.Length > 0)
                return rows[0]["HIERARCHY_NAME"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// Gets default level of the hierarchy.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Cube name.</param>
        /// <param name="hierarchy">HIERARCHY_UNIQUE_NAME.</param>
        /// <returns>Level of the HIERARCHY_UNIQUE_NAME with LEVEL_NUMBER = 1.</returns>
        public static string GetDefaultLevel(string connString, string cubeName, string hierarchy)
        {
            // The level numbered 1 is taken as the default level, not the first row listed for the
            // hierarchy.
            DataRow[] rows = GetLevels(connString, cubeName).Select("[HIERARCHY_UNIQUE_NAME]= '" + EscapeFilterValue(hierarchy) + "' AND [LEVEL_NUMBER]=1");

            if (rows.Length > 0)
                return rows[0]["LEVEL_UNIQUE_NAME"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// Gets the name of the level from cube.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="levelUnique">Level unique name.</param>
        /// <returns>Level name.</returns>
        public static string GetLevelName(string connString, string cubeName, string levelUnique)
        {
            DataRow[] rows = GetLevels(connString, cubeName).Select("[LEVEL_UNIQUE_NAME]= '" + EscapeFilterValue(levelUnique) + "'");

            if (rows.Length > 0)
                return rows[0]["LEVEL_NAME"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// Gets the drill up level for the given hierarchy/level pair.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="hierarchyUnique">Hierarchy unique.</param>
        /// <param name="levelUnique">Level unique.</param>
        /// <param name="levelName">Name of the level.</param>
        /// <returns>Unique name of the drill up level.</returns>
        public static string GetDrillUpLevel(string connString, string cubeName, string hierarchyUnique, string levelUnique,out string levelName)
        {
            // Relies on the rowset listing a hierarchy's levels from top to bottom, and treats the
            // row just before levelUnique as the drill-up target. An unknown levelUnique, or a
            // level numbered 1, returns empty with levelName empty, even when a row precedes it.
            DataRow[] levels = GetHierarchyLevels(connString, cubeName, hierarchyUnique);

            string previousLevelName = string.Empty;
            string previousLevelCaption = string.Empty;

            string result = string.Empty;
            
            levelName = string.Empty;
            

            foreach (DataRow row in levels)
            {
                if (row["LEVEL_UNIQUE_NAME"].ToString() == levelUnique)
                {
                    if (row["LEVEL_NUMBER"].ToString() != "1")
                    {
                        result = previousLevelName;
                        levelName = previousLevelCaption;
                    }
                    else
                        result = "";
                    
                    break;
                }
                else
                {
                    previousLevelName = row["LEVEL_UNIQUE_NAME"].ToString();
                    previousLevelCaption = row["LEVEL_NAME"].ToString();
                }

            }

            return result;

        }

        /// <summary>
        /// Gets the drill down level for the given hierarchy/level pair.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="hierarchyUnique">Hierarchy unique.</param>
        /// <param name="levelUnique">Level unique.</param>
        /// <param name="levelName">Name of the level.</param>
        /// <returns>Unique name of the drill down level.</returns>
        public static string GetDrillDownLevel(string connString, string cubeName, string hierarchyUnique, string levelUnique, out string levelName)
        {
            DataRow[] levels = GetHierarchyLevels(connString, cubeName, hierarchyUnique);

            string result = string.Empty;
            levelName = string.Empty;

            for (int i = 0; i < levels.Length; i++)
            {
                DataRow row = levels[i];

                if (row["LEVEL_UNIQUE_NAME"].ToString() == levelUnique)
                {
                    // The last level has no drill-down target, so result and levelName stay empty.
                    if (levels.Length > (i + 1))
                    {
                        result = levels[i + 1]["LEVEL_UNIQUE_NAME"].ToString();
                        levelName = levels[i + 1]["LEVEL_NAME"].ToString();
                    }
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified dimension is a TIME dimension.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="dimension">The dimension.</param>
        /// <returns>
        /// 	<c>true</c> if [is time dimension] [the specified connString]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsTimeDimension(string connString, string cubeName, string dimension)
        {
            // Only the first hierarchy row of the dimension, in display-folder order, decides the
            // result. No rows means false.
            DataRow[] rows = GetHierarchies(connString, cubeName).DefaultView.ToTable().Select("[DIMENSION_UNIQUE_NAME]= '" + EscapeFilterValue(dimension) + "'");

            if (rows.Length < 1)
            {
                return false;
            }

            if (rows[0]["Dimension_Type"].ToString() == "1")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Server and connection errors never propagate. Any exception is returned as its message
        /// text, including the one a null cubeName causes inside the try.
        /// </summary>
        public static string TestConnection(string connString, string cubeName)
        {
            string result = "Test failed.";

            AdomdConnection cnADOMD = null;

            try
            {
                // Open a connection

                cnADOMD = new AdomdConnection(connString);

                cnADOMD.Open();
                result = "OLAP database connection is succesfully open, but cube was not found.";
                foreach (CubeDef cube in cnADOMD.Cubes)
                {
                    // Cube names match case-insensitively, using the current culture's
                    // lowercasing.
                    if (cube.Name.ToLower() == cubeName.ToLower())
                    {
                        result = "Connection tested succesfully!";
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            finally
            {
                // Close the connection
                if (cnADOMD != null)
                {
                    // Closes only when the connection is open, so a failed Open leaves nothing to
                    // close.
                    if (cnADOMD.State == ConnectionState.Open)
                    {
                        cnADOMD.Close();
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Gets last update time of the cube.
        /// </summary>
        /// <param name="connString">Connection string.</param>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>Last schema update time, or null.</returns>
        public static DateTime? GetCubeLastUpdateTime(string connString, string cubeName)
        {
            // Not cached, so every call opens a connection. Returns null when the cube is not
            // found or LAST_SCHEMA_UPDATE is DBNull.
            DateTime? result = null;
            
            AdomdRestriction cubeRestric = new AdomdRestriction("CUBE_NAME", cubeName);
            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Add(cubeRestric);

            DataSet dataSet;
            using (AdomdConnection connection = getConnection(connString))
            {
                connection.Open();
                dataSet = connection.GetSchemaDataSet("MDSCHEMA_CUBES", restricts);

                
            }
            if(dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                if (dataSet.Tables[0].Rows[0]["LAST_SCHEMA_UPDATE"] != DBNull.Value)
                {
                    result = Convert.ToDateTime(dataSet.Tables[0].Rows[0]["LAST_SCHEMA_UPDATE"]);
                }

            return result;
        }
    }
}
