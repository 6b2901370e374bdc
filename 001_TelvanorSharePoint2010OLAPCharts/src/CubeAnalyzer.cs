/*
 * Builds one MDX SELECT from the public settings, runs it against an Analysis Services cube
 * through ADOMD.NET and returns the CellSet. A caller fills the properties and then calls
 * ExecuteCellSet. That method opens a connection and, when Filters is set, first narrows the
 * session with a subcube. It then builds the row set from the category level, optionally wrapped
 * in ORDER and then TOPCOUNT. A series level, when given, goes on columns and the measure moves to
 * the WHERE slicer; otherwise the measure itself is on columns. TestConnection is a separate
 * static check that reports on a connection string and cube name.
 */
using System;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;

namespace Telvanor.SharePoint2010.OLAPCharts
{
    public class CubeAnalyzer 
    {

        #region Public members

        public string ConnString { get; set; }
        public string CubeName { get; set; }
        public string CategoryLevelUnique { get; set; }
        public string SeriesLevelUnique { get; set; }
        public string MeasureUnique { get; set; }
        /// <summary>
        /// Filter list in which entries are separated by '@' and fields by '!'; the third field
        /// holds a comma list of member unique names, as SetSubcube reads it.
        /// </summary>
        public string Filters { get; set; }

        public bool EnableSorting { get; set; }
        public bool AscSorting { get; set; }
        /// <summary>
        /// Series member paired with the measure in the ORDER tuple; empty, or equal to
        /// MeasureUnique, sorts by the measure alone.
        /// </summary>
        public string SortSeriesLevelUnique { get; set; }

        /// <summary>
        /// Kept as text: empty or "0" means no limit, and any other value must parse as an Int32 or
        /// ShowTopCategories throws.
        /// </summary>
        public string ShowTop { get; set; }
        public bool HideEmpty { get; set; }

        #endregion

        #region Public methods
        
        /// <summary>
        /// Execute the query and gets the CellSet with multidimensional
        /// results.
        /// </summary>
        public CellSet ExecuteCellSet()
        {
            string mdx = string.Empty; 
            CellSet cellSet = null;

            using (AdomdConnection conn = new AdomdConnection(ConnString))
            {
                conn.Open();

                // The subcube is created on this same connection before the query, so the SELECT
                // below sees only the filtered space.
                if (!string.IsNullOrEmpty(this.Filters))
                {
                    SetSubcube(Filters, conn);
                }
                string categoryAxisMDX = Utils.CheckUniqueName(CategoryLevelUnique);

                // Sorting replaces the checked category with an ORDER expression, and TOPCOUNT
                // wraps whatever results. With both set, the first N come from the sorted set;
                // without sorting they come in the set's own order.
                if (this.EnableSorting)
                {
                    categoryAxisMDX = ApplyValueSorting(this.CategoryLevelUnique, SortSeriesLevelUnique,
                        AscSorting);
                }

                if (!string.IsNullOrEmpty(this.ShowTop)
                    && this.ShowTop != "0")
                {
                    categoryAxisMDX = ShowTopCategories(categoryAxisMDX);
                }
                string nonEmpty = string.Empty;

                if (this.HideEmpty)
                {
                    // Used on both axes, so empty columns and empty rows are both dropped.
                    nonEmpty = "NON EMPTY";
                }

                AdomdCommand cmd;
                // Without a series the query reads Select {[Measures].[Amount]} on columns,
                // {category} ON ROWS FROM [Cube]. With a series, the series takes the columns and
                // the measure becomes the Where slicer. Each ']' in the cube name is doubled, so a
                // cube named A]B appears as [A]]B].
                if (string.IsNullOrEmpty(SeriesLevelUnique))
                {
                    mdx = @"Select " + nonEmpty + @" {" + Utils.CheckUniqueName(MeasureUnique) + @"} on columns
                                , " + nonEmpty + @" {" + categoryAxisMDX + @"}
                                ON ROWS  FROM [" + CubeName.Replace("]", "]]") + @"]";
                }
                else
                {
                    mdx = @"Select " + nonEmpty + @" {" + Utils.CheckUniqueName(SeriesLevelUnique) + @"} on columns
                            , " + nonEmpty + @" {" + categoryAxisMDX + @"}
                                ON ROWS  FROM [" + CubeName.Replace("]", "]]") + @"] Where " + Utils.CheckUniqueName(MeasureUnique);
                }
                cmd = conn.CreateCommand();
                cmd.CommandText = mdx;

                cellSet = cmd.ExecuteCellSet();
            }
            return cellSet;
        }

        internal void SetSubcube(string filters, AdomdConnection conn)
        {
            StringBuilder sb = new StringBuilder();

            // Each '@' entry must split into at least three '!' fields or indexing fails. For
            // entries m1 and m2 the text is CREATE SUBCUBE [C] AS ( SELECT ({m1}) ON COLUMNS FROM
            // ( SELECT ({m2}) ON COLUMNS FROM [C] )). Every entry after the first opens one more
            // FROM (, which is why fils.Length closing parentheses are appended.
            string[] fils = filters.Split('@');
            sb.AppendLine("CREATE SUBCUBE [" + this.CubeName.Replace("]", "]]") + "] AS ( ");
            for (int i = 0; i < fils.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(" FROM ( ");
                }
                string[] arrFil = fils[i].Split('!');
                string memberUniqueName = arrFil[2];
                // Drops trailing commas and collapses doubled ones so the list can pass the
                // comma-list check.
                memberUniqueName = memberUniqueName.TrimEnd(',');
                memberUniqueName = memberUniqueName.Replace(",,", ",");
                sb.AppendLine("SELECT ( { " + Utils.CheckUniqueName(memberUniqueName, true) + " } ) ON COLUMNS");
            }
            sb.AppendLine("FROM [" + this.CubeName.Replace("]", "]]") + "]");
            sb.Append(')', fils.Length);
            AdomdCommand cmd = conn.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.ExecuteNonQuery();
            // Second statement on the same command, run only after the subcube exists.
            cmd.CommandText = "Refresh cube [" + this.CubeName.Replace("]", "]]") + "]";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Wraps the category set, passed in as the category level text, in ORDER by the measure
        /// value, optionally at a series member. Example: ascending, series [Product].[Bikes] and
        /// measure [Measures].[Sales] give ORDER({ cat},([Measures].[Sales],
        /// [Product].[Bikes]),Basc ). BASC and BDESC sort across the whole set, ignoring hierarchy.
        /// </summary>
        string ApplyValueSorting(string mdx, string seriesLevelUnique,
            bool ascSort)
        {
            string orderFlag;
            if (ascSort)
            {
                orderFlag = "Basc";
            }
            else
            {
                orderFlag = "Bdesc";
            }
            if (!string.IsNullOrEmpty(seriesLevelUnique)
                    && this.MeasureUnique != seriesLevelUnique)
            {
                mdx = "ORDER({ " + mdx + "},(" + Utils.CheckUniqueName(this.MeasureUnique) + ", "+
                    Utils.CheckUniqueName(seriesLevelUnique) + ")," + orderFlag + " )";
            }
            else
            {
                mdx = "ORDER({ " + mdx + "},(" + Utils.CheckUniqueName(this.MeasureUnique) + "),"
                    + orderFlag + " )";
            }

            return mdx;
        }

        string ShowTopCategories(string categoryAxisMDX)
        {
            // ShowTop "5" yields TOPCOUNT(<axis>, 5); non-numeric text throws FormatException.
            return " TOPCOUNT(" + categoryAxisMDX + ", " + Convert.ToInt32(this.ShowTop) + ")";
        }


        /// <summary>
        /// Test the connection to the cube
        /// </summary>
        /// <param name="connString">Connection string</param>
        /// <param name="cubeName">Name of the cube</param>
        static internal string TestConnection(string connString, string cubeName)
        {
            string result = "Connection failed.";
            AdomdConnection conn=null;
            try
            {
                conn = new AdomdConnection(connString);
                conn.Open();
                result = "OLAP database connection is succesfully open, but the cube was not found.";
                // Cube names are compared case-insensitively; any exception, including one from a
                // null cubeName, returns its message instead of a status.
                foreach (CubeDef cube in conn.Cubes)
                {
                    if (cube.Name.ToLower () == cubeName.ToLower())
                    {
                        result = "OK";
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
                // Closes only a connection that actually opened; a failed Open leaves nothing to
                // close.
                if (conn !=null && conn.State==System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return result;
        }

        #endregion   

    }
}
