/*
 * Script-callable web service whose two methods return plain strings for the filter UI. Each
 * method reports a failure by returning "Exception:" plus the message and logging the exception,
 * so callers must check for that prefix instead of expecting a fault.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;
using System.Web.Script.Serialization;


namespace Telvanor.SharePoint2010.OLAPCharts
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class FilterService : System.Web.Services.WebService
    {

        [WebMethod]
        public string GetHierarchyLevelMembers(string connString, string cubeName, string filterUnique, int levelNumber, string memberUnique)
        {
            string dimensionUnique="";
            string hierarchyUnique="";
            string htmlMembers = string.Empty;
            try
            {
                // Splits the filter's unique name into dimension and hierarchy parts, which
                // Filtering uses with the level number and the member to build HTML.
                Utils.Separate(filterUnique, out dimensionUnique, out hierarchyUnique);
                htmlMembers = Filtering.GetLevelMembersHTML(connString, cubeName, dimensionUnique, hierarchyUnique, levelNumber, memberUnique,true);
            }
            catch (Exception ex)
            {
                htmlMembers = "Exception:" + ex.Message;
                ErrorLog.Log(ex);
            }
            return htmlMembers;
        }


        [WebMethod]
        public string findGrandFather(string connString, string cubeName, string grandChild)
        {
            string jsonResult = string.Empty;
            try
            {
                CellSet csInfo = null;
                using (AdomdConnection connection = new AdomdConnection(connString))
                {
                    // The member name is sent as a parameter and resolved with StrToMember
                    // CONSTRAINED, so it must be a plain member name, not an expression. The cube
                    // name is bracketed with any ']' doubled, so it cannot close the identifier
                    // early.
                    string query = "select ancestors(StrToMember(@GrandChild, CONSTRAINED),2) on 0 from [" + (cubeName ?? string.Empty).Replace("]", "]]") + "]";
                    connection.Open();
                    AdomdCommand cmd = connection.CreateCommand();
                    cmd.CommandText = query;
                    cmd.Parameters.Add(new AdomdParameter("GrandChild", grandChild));

                    csInfo = cmd.ExecuteCellSet();
                }

                if (csInfo != null && csInfo.Axes[0].Set.Tuples.Count > 0)
                {
                    jsonResult = csInfo.Axes[0].Set.Tuples[0].Members[0].UniqueName + ";" + csInfo.Axes[0].Set.Tuples[0].Members[0].Caption;
                }
            }
            catch (Exception ex)
            {
                jsonResult = "Exception:" + ex.Message;
                ErrorLog.Log(ex);
            }
            return jsonResult;
        }

    }

}
