/*
 * Collects static helpers: truncating labels, taking apart dot-separated MDX unique names and
 * checking request values against a unique-name pattern before they go into MDX. It also looks up
 * a DataTable row and reads identifiers of the assembly, the machine and the current SharePoint
 * site and web. CubeAnalyzer and Drillthrough run the unique-name check on level, measure and
 * filter values before splicing them into statements.
 */
using System;
using Microsoft.SharePoint;

using System.Reflection;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;


namespace Telvanor.SharePoint2010.OLAPCharts
{
    public class Utils
    {
        internal static string CutString(string original, int length)
        {
            // Example: a 26-letter string cut at 19 keeps 19 letters plus "...", 22 characters in
            // all; strings no longer than the limit are returned as they are.
            if (original.Length > length)
            {
                return original.Substring(0, length) + "...";
            }
            return original;
        }

        internal static string CutString(string original)
        {
            return CutString(original, 19);
        }

        static internal bool IsSameHierarchy(string first, string second)
        {
            // Two names share a hierarchy when their first two parts are equal, compared
            // case-sensitively: [Date].[Cal].[Year] and [Date].[Cal].[Month] match. A name with no
            // '.' never matches.
            string[] firstArray = first.Split('.');
            string[] secondArray = second.Split('.');
            if (firstArray.Length >1 
                && secondArray.Length>1
                && firstArray[0] == secondArray[0]
                && firstArray[1] == secondArray[1]
                )
            {
                return true;
            }
            return false;
        }

        

        //Gets the outer most hierarchy
        public static void Separate(string levelUnique, out string dimension, out string hierarchy)
        {
            // Needs at least one '.' or indexing throws: [Date].[Cal].[Year] gives dimension
            // [Date] and hierarchy [Date].[Cal].
            string[] arrLevelUnique = levelUnique.Split('.');
            dimension = arrLevelUnique[0];
            hierarchy = arrLevelUnique[0] + "." + arrLevelUnique[1];
        }

        public static string extractHierarchy(string element)
        {
            string[] arrayElement = element.Split('.');
            return arrayElement[0] + "." + arrayElement[1];
        }

        internal static string secondElement(string fullElement)
        {
            if (fullElement == string.Empty)
            {
                return string.Empty;
            }
            string[] elementArray = fullElement.Split('.');
            // Removes every bracket, so [Date].[Cal].[Year] yields Cal here and Year from
            // thirdElement.
            return elementArray[1].Replace("[", "").Replace("]", ""); // [dimension]. [hierarchy]. [member]
        }

        internal static string thirdElement(string fullElement)
        {
            if (fullElement == string.Empty)
            {
                return string.Empty;
            }
            string[] elementArray = fullElement.Split('.');
            return elementArray[2].Replace("[", "").Replace("]", ""); // [dimension]. [hierarchy]. [member. property]
        }

        internal static string extractMemberName(string fullElement)
        {
            if (fullElement == string.Empty)
            {
                return string.Empty;
            }
            // Takes the text after the first '&' with brackets removed, so [Date].[Year].&[42]
            // yields 42; any further '&' parts are dropped.
            string[] elementArray = fullElement.Split('&');
            return elementArray[1].Replace("[", "").Replace("]", "");
        }

        // Bracketed parts only, "]]" standing for a bracket inside a part: "[Date].[Calendar].[Year].&[2025]".
        const string uniqueName = @"\[([^\]]|\]\])*\]((\.&?|&)\[([^\]]|\]\])*\])*";
        /// <summary>
        /// The pattern is anchored at both ends and allows surrounding whitespace. Text outside
        /// brackets fails, so [Date].[Year].Members is refused. The list form accepts
        /// comma-separated names such as [A].[B], [A].[C].
        /// </summary>
        static readonly Regex oneUniqueName = new Regex(@"^\s*" + uniqueName + @"\s*$");
        static readonly Regex uniqueNameList = new Regex(@"^\s*" + uniqueName + @"(\s*,\s*" + uniqueName + @")*\s*$");

        /// <summary>
        /// Returns the given unique name (or, with list, comma list of unique names) for an MDX
        /// statement; any other text is refused, so that a request value cannot add MDX of its own.
        /// </summary>
        internal static string CheckUniqueName(string name, bool list = false)
        {
            // On success the input is returned unchanged, so callers splice exactly what was
            // checked; null or a mismatch throws ArgumentException.
            if (name == null || !(list ? uniqueNameList : oneUniqueName).IsMatch(name))
            {
                throw new ArgumentException("Not a unique name: " + name);
            }
            return name;
        }

        internal static string getTableValue(System.Data.DataTable table, string firstColumnValue, string column)
        {

            // firstColumnValue goes into the filter as written, so string values must carry their
            // own quotes. The named column of the first matching row is returned as text, or null
            // when nothing matches or the value is DBNull.
            System.Data.DataRow[] arrRow = table.Select("[" + table.Columns[0].ColumnName + "] = " + firstColumnValue);
            if (arrRow.Length>0 && arrRow[0][column] != DBNull.Value)
            {
                return arrRow[0][column].ToString();
            }

            return null;
        }

        // Assembly version
        public static string GetAssemblyVersion()
        {
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            return version.Major.ToString() + "." + version.Minor.ToString();
        }


        public static string GetDomainServerName()
        {

            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName.ToLower() + "\\" + System.Environment.MachineName.ToLower();
        }

        public static string GetWebName()
        {
            // Needs a SharePoint request context. A Site license must match this web GUID string,
            // and a SiteCollection license must match the site ID from GetPortalName.
            return SPContext.Current.Web.ID.ToString();
        }

        public static string GetPortalName()
        {
            return SPContext.Current.Site.ID.ToString();
        }

    }
}
