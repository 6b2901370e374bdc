/*
 * Builds the HTML for a checkbox filter tree of hierarchy members, read from an Analysis Services
 * cube through the MDSCHEMA_MEMBERS schema rowset. GetLevelMembersHTML asks GetLevelMembers for
 * one level's members, or for one member's children. It renders each member as a checkbox row
 * followed by a hidden, empty child row that page script fills when the plus image is clicked.
 * Encode escapes every member name and unique name before it goes into element text or a
 * single-quoted attribute.
 */
namespace Telvanor.SharePoint2010.OLAPCharts
{
    #region Using Statements

    using System;
    using System.Data;
    using System.Text;
    using Microsoft.AnalysisServices.AdomdClient;

    #endregion

    /// <summary>
    /// Holds retrieving of various OLAP schemas.
    /// </summary>
    public class Filtering
    {
        /// <summary>
        /// Shows more members in the level.
        /// </summary>
        /// <param name="connString">The connection's connection string.</param>
        /// <param name="cube">The connection's cube.</param>
        /// <param name="levelNumber">The level number to enter.</param>
        /// <returns>Levels' members in the level.</returns>
        public static string GetLevelMembersHTML(string connString, string cubeName, string dimension, string hierarchy,
            int levelNumber, string memberUnique, bool checkBoxes)
        {
            // nextLevel is the level rendered as branches: the requested level, or level 1 when
            // the root level 0 is asked for.
            int nextLevel = levelNumber;
            StringBuilder tableStructure = null;
            DataTable levelInfo = null;

            // Level 0 adds an outer table of root members, shown expanded with a minus image; each
            // root's child cell holds the ROOTFILTER placeholder that is replaced at the end.
            if (levelNumber == 0)
            {
                // Get higher level members as the root filter item
                levelInfo = GetLevelMembers(connString, cubeName, dimension, hierarchy, levelNumber, memberUnique);
                tableStructure = new StringBuilder();
                tableStructure.AppendLine("<table border='0' cellspacing='0' cellpadding='0' width='100%'>");
                foreach (DataRow row in levelInfo.Rows)
                {
                    tableStructure.AppendLine("<tr >");
                    tableStructure.AppendLine("<td class='FilterMemberText' colspan='2'>"
                        + "<img onmouseover='this.style.cursor=\"hand\"' onmouseout='this.style.cursor=\"default\"'"
                        + " src='/_layouts/DalteLor/Images/minus.gif' border='0' align='absmiddle' "
                        + "onclick='filterExpandCollapse(this);'>"
                        + "&nbsp;<input type='checkbox' id='f_" + Encode(row["MEMBER_UNIQUE_NAME"].ToString())
                        + "' name='FCB_" + Encode(hierarchy) + "' title='" + Encode(row["MEMBER_NAME"].ToString())
                        + "'>&nbsp;" + Encode(row["MEMBER_NAME"].ToString()) + "</td>");
                    tableStructure.AppendLine("</tr>");
                    tableStructure.AppendLine("<tr ><td style='width:15px' nowrap>&nbsp;</td><td id='ChildMembers_" + Encode(row["MEMBER_UNIQUE_NAME"].ToString()) + "'>ROOTFILTER</td></tr>");
                }

                tableStructure.AppendLine("</table>");
                nextLevel++;
            }

            // With memberUnique null this fetches the whole of nextLevel; when a member is given,
            // GetLevelMembers returns that member's children and the level number plays no part.
            levelInfo = GetLevelMembers(connString, cubeName, dimension, hierarchy, nextLevel, memberUnique);
            StringBuilder branches = new StringBuilder();
            branches.AppendLine("<table border='0' cellspacing='0' cellpadding='0' width='100%'>");
            foreach (DataRow row in levelInfo.Rows)
            {
                branches.AppendLine("<tr >");
                branches.AppendLine("<td colspan='2' class='FilterMemberText' nowrap>");
                // Only members that report children get a plus image, whose name carries the level
                // number, such as LevelNumber2; leaf members get spaces instead so their
                // checkboxes line up.
                if (Convert.ToInt32(row["CHILDREN_CARDINALITY"]) > 0)
                {
                    branches.AppendLine("<img onmouseover='this.style.cursor=\"hand\"' onmouseout='this.style.cursor=\"default\"'"
                            + " src='/_layouts/DalteLor/Images/plus.gif' border='0' align='absmiddle' "
                            + "onclick='filterExpandCollapse(this);' name='LevelNumber" + nextLevel.ToString() + "'>&nbsp;");
                }
                else
                {
                    branches.AppendLine("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                }
                branches.AppendLine("<input type='checkbox' id='f_" + Encode(row["MEMBER_UNIQUE_NAME"].ToString())
                            + "' name='FCB_" + Encode(hierarchy) + "' title='" + Encode(row["MEMBER_NAME"].ToString())
                            + "'>&nbsp;" + Encode(row["MEMBER_NAME"].ToString()) + "</td></tr>");

                // The child row starts hidden and empty; its id, ChildMembers_ plus the encoded
                // unique name, marks where the members below are inserted later.
                branches.AppendLine("<tr style='display:none'><td style='width:15px' nowrap>&nbsp;</td>"
                    + "<td id='ChildMembers_" + Encode(row["MEMBER_UNIQUE_NAME"].ToString()) + "' nowrap></td></tr>");
            }
            branches.AppendLine("</table>");
            if (levelNumber == 0)
            {
                string rootString = tableStructure.ToString();
                // Replace fills every ROOTFILTER placeholder, so when there are several root
                // members each one gets the same full level-1 table.
                return rootString.Replace("ROOTFILTER", branches.ToString());
            }
            else
                return branches.ToString();
        }

        /// <summary>
        /// Encodes a name for the member tree's HTML text and its quoted attributes.
        /// </summary>
        static string Encode(string value)
        {
            // Apostrophes are replaced after HtmlEncode because the markup quotes its attributes
            // with single quotes: O'Brien becomes O&#39;Brien.
            return System.Web.HttpUtility.HtmlEncode(value).Replace("'", "&#39;");
        }

        /// <summary>
        /// Gets an level's members.
        /// </summary>
        /// <param name="connString">The connection's connection string.</param>
        /// <param name="cube">The connection's cube.</param>
        /// <param name="dimension">The labeled dimension.</param>
        /// <param name="hierarchy">The labeled hierarchy.</param>
        /// <param name="levelNumber">The level number to show.</param>
        /// <returns>The selected level members.</returns>
        public static DataTable GetLevelMembers(string connString, string cubeName, string dimension, string hierarchy,
           int levelNumber, string memberUnique)
        {
            AdomdRestrictionCollection restricts = new AdomdRestrictionCollection();
            restricts.Clear();
            restricts.Add(new AdomdRestriction("CUBE_NAME", cubeName));
            restricts.Add(new AdomdRestriction("DIMENSION_UNIQUE_NAME", dimension));
            restricts.Add(new AdomdRestriction("HIERARCHY_UNIQUE_NAME", hierarchy));

            // TREE_OP 1 asks MDSCHEMA_MEMBERS for the children of the given member, so
            // LEVEL_NUMBER is used only when no member is named.
            if (memberUnique != null)
            {
                restricts.Add(new AdomdRestriction("TREE_OP", 1));
                restricts.Add(new AdomdRestriction("MEMBER_UNIQUE_NAME", memberUnique));
            }
            else
            {
                restricts.Add(new AdomdRestriction("LEVEL_NUMBER", levelNumber));
            }

            DataSet dSet = null;
            // A new connection is opened for each call and is closed by the using block once the
            // schema rowset has been read.
            using (AdomdConnection conn = new AdomdConnection(connString))
            {
                conn.Open();
                dSet = conn.GetSchemaDataSet("MDSCHEMA_MEMBERS", restricts);
            }
            // The rowset comes back as the DataSet's first table, which supplies the MEMBER_NAME,
            // MEMBER_UNIQUE_NAME and CHILDREN_CARDINALITY columns read above.
            return dSet.Tables[0];
        }

    }
}
