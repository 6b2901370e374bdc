/*
 * Shows, as a SharePoint layouts page, the fact rows behind a chart point, fetched with an MDX
 * DRILLTHROUGH statement. Page_Load reads query string values into the private fields, builds the
 * connection string, shows the applied filters and prepares the grid. The query itself runs in
 * PreRender, after any postback Sorting event has stored the new sort in ViewState. GoDrillthrough
 * then opens a connection, applies the filters as a session subcube and fills a DataTable. It
 * sorts the table's DefaultView and binds it to a grid whose columns are built from the result;
 * any failure replaces the page with an encoded error message.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AnalysisServices.AdomdClient;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Web.UI.HtmlControls;
using System.IO;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.DataVisualization.Charting;
using System.Data.SqlClient;
using System.Data.OleDb;


namespace Telvanor.SharePoint2010.OLAPCharts
{
    public class Drillthrough : LayoutsPageBase
    {
        protected HtmlForm form1;
        protected HtmlGenericControl LinkPanel;
        protected HtmlGenericControl Filters;
        protected SPGridView GridView1;
        protected HtmlGenericControl TotalPanel;

        /// <summary>
        /// Each of these is filled by ReadInputParameters from the query string and stays empty
        /// when its parameter is absent.
        /// </summary>
        string _connString = string.Empty;
        string _server = string.Empty;
        string _OLAPDatabase = string.Empty;
        string _cubeName = string.Empty;
        string _categoryLevelUnique = string.Empty;
        string _seriesLevelUnique = string.Empty;
        string _measureUnique = string.Empty;
        /// <summary>
        /// Both lists separate entries with '@' and fields with '!'. Filter entries carry a caption
        /// in field 1, member unique names in field 2 and member names in field 3. Return-member
        /// entries have exactly two fields, with the level unique name first.
        /// </summary>
        string _filters = string.Empty;
        string _returnMembers = string.Empty;
        



        protected void Page_Load(Object sender, EventArgs e)
        {
            ReadInputParameters();
            ShowFilters();

            GridView1.AllowSorting = true;
            GridView1.AutoGenerateColumns = false;
            // The grid is rebuilt on each request from the query result, so only the sort has to
            // survive a postback, and it does so in the page's ViewState.
            GridView1.EnableViewState = false;
            GridView1.Sorting += new GridViewSortEventHandler(GridView1_Sorting);
            // Running the query in PreRender rather than here lets a Sorting postback event,
            // raised after Load, update SortExpression first.
            this.PreRender += new EventHandler(Drillthrough_PreRender);
         }

        void Drillthrough_PreRender(object sender, EventArgs e)
        {
            try
            {
                GoDrillthrough();
            }
            catch (Exception ex)
            {
                // Writes only the HTML-encoded message and ends the response, so the partly built
                // page is not rendered.
                Response.Write("Error message: " + HttpUtility.HtmlEncode(ex.Message));
                Response.End();
            }
        }

        /// <summary>
        /// Sends the grid as a download: it renders the grid inside a new form into a string and
        /// writes it with a spreadsheet content type and an attachment file name.
        /// </summary>
        private void ExcelViewNotUsed()
        {
            Response.Clear();
            Response.AddHeader(
                 "Content-Type", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            Response.AddHeader("content-disposition",
             "attachment;filename=Drillthrough.xlsx");
            Response.Charset = "";

            // Create an HtmlTextWriter for the StringWriter
            System.IO.StringWriter sw = new System.IO.StringWriter();
            HtmlTextWriter htw = new HtmlTextWriter(sw);

            // Create a form to contain the grid
            HtmlForm frm = new HtmlForm();

            // add the form to the page's controls
            this.Controls.Add(frm);
            frm.Controls.Add(GridView1);

            // render the form's controls to an htmltextwriter
            frm.RenderControl(htw);

            // write the contents to the response
            Response.Write(sw.ToString());
            Response.End();
        }


        private void ShowFilters()
        {
            string memberNames = getHTMLFilterMembers();
            if (!string.IsNullOrEmpty(memberNames))
            {
                // Member text arrives already HTML-encoded from getHTMLFilterMembers, so only the
                // fixed markup here is raw.
                this.Filters.InnerHtml = "<br><img src='/_layouts/DalteLor/images/Filter.gif' border='0' align='absmiddle'/>&nbsp;Applied filters:<br>"+memberNames.Replace (",",",&nbsp;") + "<br>";
            }
            else
            {
                this.Filters.InnerHtml = "Applied filters:<br>None<br>";
            }
        }

        /// <summary>
        /// Holds the DataView sort string, such as [Col] or [Col] Desc, across postbacks; empty
        /// means unsorted.
        /// </summary>
        protected string SortExpression
        {
            get
            {
                if (this.ViewState["SortExpression"] == null)
                {
                    return string.Empty;
                }
                return this.ViewState["SortExpression"].ToString();
            }
            set
            {
                this.ViewState["SortExpression"] = value;
            }
        }

        void GridView1_Sorting(object sender, GridViewSortEventArgs e)
        {
            // Toggles per column: the first click on Col gives [Col], the second gives [Col] Desc,
            // and the third gives [Col] again because [Col] Desc no longer matches. A different
            // column always starts ascending.
            if (this.SortExpression == "[" + e.SortExpression + "]")
            {
                this.SortExpression = "[" + e.SortExpression + "] Desc";
            }
            else
            {
                this.SortExpression = "[" + e.SortExpression + "]";
            }
        }

        void ReadInputParameters()
        {
            if (Request.QueryString["Server"] != null)
            {
                _server = Request.QueryString["Server"];
            }
            if (Request.QueryString["OLAPDatabase"] != null)
            {
                _OLAPDatabase = Request.QueryString["OLAPDatabase"];
            }
            if (Request.QueryString["CubeName"] != null)
            {
                _cubeName = Request.QueryString["CubeName"];
            }
            if (Request.QueryString["CategoryLevelUnique"] != null)
            {
                _categoryLevelUnique = Request.QueryString["CategoryLevelUnique"];
            }
            if (Request.QueryString["SeriesLevelUnique"] != null)
            {
                _seriesLevelUnique = Request.QueryString["SeriesLevelUnique"];
            }
            if (Request.QueryString["MeasureUnique"] != null)
            {
                _measureUnique = Request.QueryString["MeasureUnique"];
            }
            if (Request.QueryString["Filters"] != null)
            {
                // Leading '@' separators are removed so the first split entry is not empty.
                _filters = Request.QueryString["Filters"].TrimStart('@');
            }
            if (Request.QueryString["DrillthroughMembers"] != null)
            {
                _returnMembers = Request.QueryString["DrillthroughMembers"].TrimStart('@');
            }
            // DbConnectionStringBuilder quotes values as needed, so a server or catalog value is
            // kept inside its own key.
            DbConnectionStringBuilder connBuilder = new DbConnectionStringBuilder();
            connBuilder["Data Source"] = _server;
            connBuilder["Catalog"] = _OLAPDatabase;
            _connString = connBuilder.ConnectionString;

            // DefineQuery always appends the measure, so a missing one is replaced with the value
            // GetDefaultMeasure returns for this cube before the query is built.
            if (string.IsNullOrEmpty(_measureUnique))
            {
               _measureUnique= CubeCache.GetDefaultMeasure(_connString, _cubeName);
            }
            // The presence of PrintView is enough, whatever its value.
            if (Request.QueryString["PrintView"] != null)
            {
                LinkPanel.Visible = false;
            }
        }



        private void GoDrillthrough()
        {
            string mdx = DefineQuery();
            using (AdomdConnection conn = new AdomdConnection(_connString))
            {
                conn.Open();
                // The subcube must exist on this connection before the drillthrough runs, so that
                // the returned rows respect the filters.
                if (!string.IsNullOrEmpty(_filters))
                {
                    SetSubcube(_filters, conn);
                }
                AdomdCommand adomdCommand = conn.CreateCommand();
                adomdCommand.CommandText = mdx;

                AdomdDataAdapter adapter = new AdomdDataAdapter();
                adapter.SelectCommand = adomdCommand;
                DataTable dt = new DataTable();
                adapter.Fill(dt);

                if (!string.IsNullOrEmpty(this.SortExpression))
                {
                    // The sort is applied to the DataView after filling, so it orders only the at
                    // most 1000 rows the statement returns.
                    dt.DefaultView.Sort = this.SortExpression;
                }
                FillGridView(dt.DefaultView);
            }
        }

        private void FillGridView(DataView resultsView)
        {
           GridView1.Columns.Clear();
           // Adds one BoundField per result column. The column name serves as header, data field
           // and sort key, and GridView1_Sorting wraps that key in brackets. HtmlEncode keeps cell
           // values as text.
           foreach (DataColumn column in resultsView.Table.Columns)
           {              
                 BoundField bf=new BoundField ();
                 bf.HeaderText=column.ColumnName;
                 bf.DataField=column.ColumnName;
                 bf.SortExpression=column.ColumnName;
                 bf.HtmlEncode=true;

                 GridView1.Columns.Add(bf);
           }
           GridView1.DataSource = resultsView;

           GridView1.DataBind();

           // Counts the rows in the view, which MAXROWS caps at 1000.
           TotalPanel.InnerText = "Total: " + resultsView.Count.ToString();
        }

        /// <summary>
        /// Doubles each ']', so a cube named A]B becomes [A]]B].
        /// </summary>
        string QuotedCubeName()
        {
            return "[" + this._cubeName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Same subcube construction as CubeAnalyzer.SetSubcube, with the cube name taken from the
        /// query string.
        /// </summary>
        internal void SetSubcube(string filters, AdomdConnection conn)
        {
            StringBuilder sb = new StringBuilder();

            string[] fils = filters.Split('@');
            sb.AppendLine("CREATE SUBCUBE " + QuotedCubeName() + " AS ( ");
            for (int i = 0; i < fils.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(" FROM ( ");
                }
                string[] arrFil = fils[i].Split('!');
                string memberUniqueName = arrFil[2];
                memberUniqueName = memberUniqueName.TrimEnd(',');
                memberUniqueName = memberUniqueName.Replace(",,", ",");
                sb.AppendLine("SELECT ( { " + Utils.CheckUniqueName(memberUniqueName, true) + " } ) ON COLUMNS");
            }
            sb.AppendLine("FROM " + QuotedCubeName());
            sb.Append(')', fils.Length);
            AdomdCommand cmd = conn.CreateCommand();
            cmd.CommandText = sb.ToString();
            cmd.ExecuteNonQuery();
            cmd.CommandText = "Refresh cube " + QuotedCubeName();
            cmd.ExecuteNonQuery();
        }

        private string DefineQuery()
        {
            StringBuilder mdx = new StringBuilder();
            // Example: category [Date].[Year].[Year], series [Product].[Cat].[Cat], measure
            // [Measures].[Sales] and return member [Product].[Name].[Name]!Name give DRILLTHROUGH
            // MAXROWS 1000 Select  ( [Date].[Year].[Year], [Product].[Cat].[Cat],
            // [Measures].[Sales] ) on 0 From [Cube] RETURN [$Product].[Name] AS
            // [Name],[$Measures].[Sales] AS [Sales].
            mdx.Append ("DRILLTHROUGH MAXROWS 1000 Select  ( ");
            if (!string.IsNullOrEmpty(_categoryLevelUnique))
            {
                mdx.Append(Utils.CheckUniqueName(_categoryLevelUnique) + ", ");
            }

            // A series equal to the measure is skipped so the measure is not listed twice.
            if (!string.IsNullOrEmpty(_seriesLevelUnique)
                && _seriesLevelUnique != _measureUnique)
            {
                mdx.Append(Utils.CheckUniqueName(_seriesLevelUnique) + ", ");
            }
            mdx.Append(Utils.CheckUniqueName(_measureUnique));
            mdx.Append(" ) on 0 From " + QuotedCubeName());


            mdx.Append(" RETURN ");
            string[] arrReturnMembers = _returnMembers.Split('@');
            foreach (string returnMember in arrReturnMembers)
            {
                if (returnMember != string.Empty)
                {
                    string[] arrMember = returnMember.Split('!');
                    // Entries without exactly two '!' fields are ignored. Each kept column is
                    // followed by a comma because the measure column always closes the list.
                    if (arrMember.Length == 2)
                    {
                        mdx.Append(getSpecificLevelSyntax(arrMember[0]) + ",");
                    }
                }
            }

            mdx.Append(getSpecificLevelSyntax(_measureUnique));

            return mdx.ToString();
        }

        /// <summary>
        /// Turns a unique name into a RETURN column by putting '$' after the first part's opening
        /// bracket. Three parts keep the dimension and level, so [Product].[Cat].[Name] gives
        /// [$Product].[Name] AS [Name]. Any other count uses the second part, so [Measures].[Sales]
        /// gives [$Measures].[Sales] AS [Sales]. Splitting happens on every '.'.
        /// </summary>
        string getSpecificLevelSyntax(string levelUnique)
        {
            string[] arrLevelSections = Utils.CheckUniqueName(levelUnique).Split('.');
            string syntax = null;
            if (arrLevelSections.Length == 3)
            {
                syntax = arrLevelSections[0].Insert(1,"$")+ "."+arrLevelSections[2] + " AS "+ arrLevelSections[2];
            }
            else
            {
                syntax = arrLevelSections[0].Insert(1, "$")+ "."+arrLevelSections[1] + " AS " + arrLevelSections[1];
            }
            return syntax;
        }

        string getHTMLFilterMembers()
        {
            string[] fils = _filters.Split('@');

            string memberNames=string.Empty;
            int numFilters=0;
            foreach (string fil in fils)
            {
                if (fil != string.Empty)
                {
                    ++numFilters;
                    string[] arrFil = fil.Split('!');
                    // Shows the caption and member names, e.g. Product: Bikes,Helmets, both
                    // HTML-encoded and with trailing commas trimmed. Empty entries are skipped,
                    // and each kept entry needs at least four '!' fields.
                    memberNames = memberNames + HttpUtility.HtmlEncode(arrFil[1]) + ": " + HttpUtility.HtmlEncode(arrFil[3].TrimEnd(',')) + "<br>";
                }
            }
            return memberNames;
        }
    }    
}
