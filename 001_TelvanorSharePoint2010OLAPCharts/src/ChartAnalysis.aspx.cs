/*
 * Builds an OLAP chart page from query-string settings. Page_Load runs four steps in a fixed
 * order: ReadInputParameters fills the private fields, ResolveOLAPElements looks up the titles and
 * drill levels, RunAnalysis loads a cell set from the ASP.NET cache or queries the cube, and
 * LoadControls builds the filter row, the chart cell and the trial notice inside form1. Each step
 * reads fields set by the earlier ones. Cell sets are cached under a key built from the query
 * settings. Any exception in any step replaces the output with a single error table.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AnalysisServices.AdomdClient;
using System.Web.UI.DataVisualization;
using System.Web.UI.DataVisualization.Charting;
using System.Drawing;

namespace Telvanor.SharePoint2010.OLAPCharts
{



    public class ChartAnalysis : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Built at the end of ReadInputParameters from _server and _OLAPDatabase, then passed to
        /// CubeCache, CubeAnalyzer and TestConnection.
        /// </summary>
        string _connString = string.Empty;
        string _server = string.Empty;
        string _OLAPDatabase = string.Empty;
        string _cubeName = string.Empty;
        string _categoryLevelUnique = string.Empty;
        string _seriesLevelUnique = string.Empty;
        string _measureUnique = string.Empty;
        string _categoryLevelTitle = string.Empty;
        string _seriesLevelTitle = string.Empty;
        string _measure = string.Empty;
        
        //*****************************************************
        //Design-Time Properties
        int _clientHeight = 150;
        int _clientWidth = 300;
        /// <summary>
        /// Kept as an int because it comes from the query string. LoadControls casts it to
        /// SeriesChartType.
        /// </summary>
        int _chartType = (int)SeriesChartType.Column;
        int _chartTheme = (int)OLAPCharts.Theme.WhiteGradient;
        int _chartColorPallete = (int)ChartColorPalette.BrightPastel;


        //Runtime Properties
        string _frameControlID = string.Empty;
        /// <summary>
        /// Holds filter criteria separated by '@'. Each criterion has fields separated by '!', and
        /// getHTMLFilterMembers reads fields 0, 1 and 3.
        /// </summary>
        string _filters = string.Empty;
        public string _sortSeriesLevelUnique = string.Empty;
        public string _drillUpLevel = string.Empty;
        public string _drillDownLevel = string.Empty;
        public string _drillUpLevelName = string.Empty;
        public string _drillDownLevelName = string.Empty;
        public string _showTop = string.Empty;

        public string _fontName = "Verdana";
        public string _fontSize = "9";
        public string _fontColor = "Gray";

        public string _pieDetails = "ValuesPercentage";
        public string _legendOptions = "Top";
        //****************************************************
        CellSet OLAPCellSet = null;

        
        /// <summary>
        /// True only when the query string has RunAnalysis=1 and a category level is given.
        /// ResolveOLAPElements and the cube query depend on it.
        /// </summary>
        bool _runAnalysis = false;
        AnalysisChart _analysisChart = null;
        bool _chartCacheStreamExists = false;
        /// <summary>
        /// Stays 0 unless getHTMLFilterMembers runs. That happens only when the filter row is shown
        /// and filters exist. LoadControls uses it to shrink the chart height.
        /// </summary>
        int _filtersCount = 0;
        public bool _enableSorting = false;
        public bool _ascSorting = false;
        public bool _masterChart = false;
        public bool _enable3D = false;
        public bool _showValues = false;
        public bool _hideFilters = false;
        public bool _hideCategoryTitle = false;
        public bool _hideMeasureTitle = false;
        bool _printView = false;
        bool _hideEmpty = false;
       

        bool _saving = false;
        /// <summary>
        /// Cache lifetime in minutes, used as a sliding expiration. A value of 0 or less turns off
        /// storing in RunAnalysis.
        /// </summary>
        int _caching = 0;
        /// <summary>
        /// When set, forces a fresh query and lets master-chart and preview results replace the
        /// cached cell set.
        /// </summary>
        bool _changeCaching = false;
        bool _previewOnPage = false;
        bool _isLicensed = false;
        
       

        /// <summary>
        /// Any exception from any of the four steps, including a malformed number in the query
        /// string, is caught here and shown as a message instead of the chart.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                ReadInputParameters();
                ResolveOLAPElements();

                RunAnalysis();

               LoadControls();
            }
            catch (Exception ex)
            {
                LoadErrorHandling(ex);
            }
        }

        /// <summary>
        /// Missing keys keep the field defaults. Convert.ToInt32 and Convert.ToBoolean throw on
        /// malformed values such as ChartHeight=abc, and Page_Load turns that into the error
        /// display.
        /// </summary>
        void ReadInputParameters()
        {
            

            // Only the presence of the key matters; any value, even "false", marks a master chart.
            if (Request.QueryString["MasterChart"] != null)
            {
                _masterChart = true;
            }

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

            if (Request.QueryString["MeasureTitle"] != null)
            {
                _measure = Request.QueryString["MeasureTitle"];
            }

            if (Request.QueryString["MeasureUnique"] != null)
            {
                _measureUnique = Request.QueryString["MeasureUnique"];
            }
           
            // Must be exactly "1"; any other value leaves the analysis off.
            if (Request.QueryString["RunAnalysis"] == "1")
            {
                _runAnalysis = true;
            }

            if (Request.QueryString["ChartHeight"] != null)
            {
                _clientHeight = Convert.ToInt32(Request.QueryString["ChartHeight"]);
            }

            if (Request.QueryString["ChartWidth"] != null)
            {
                _clientWidth = Convert.ToInt32(Request.QueryString["ChartWidth"]);
            }

            if (Request.QueryString["ChartType"] != null)
            {
                _chartType = Convert.ToInt32(Request.QueryString["ChartType"]);
            }

            if (Request.QueryString["ChartColorPallete"] != null)
            {
                _chartColorPallete = Convert.ToInt32(Request.QueryString["ChartColorPallete"]);
            }

            if (Request.QueryString["ChartTheme"] != null)
            {
                _chartTheme = Convert.ToInt32(Request.QueryString["ChartTheme"]);
            }

            if (Request.QueryString["PieDetails"] != null)
            {
                _pieDetails = Request.QueryString["PieDetails"];
            }

            if (Request.QueryString["ClientControlID"] != null)
            {
                _frameControlID = Request.QueryString["ClientControlID"];
            }

            if (Request.QueryString["Filters"] != null)
            {
                // Only leading '@' characters are removed, so the first criterion after Split('@')
                // in getHTMLFilterMembers is not empty.
                _filters = Request.QueryString["Filters"].TrimStart('@');
            }

            if (Request.QueryString["EnableSorting"] != null)
            {
                _enableSorting = Convert.ToBoolean(Request.QueryString["EnableSorting"]);
            }

            if (Request.QueryString["AscSorting"] != null)
            {
                _ascSorting = Convert.ToBoolean(Request.QueryString["AscSorting"]);
            }

            if (Request.QueryString["SortSeriesLevelUnique"] != null)
            {
                _sortSeriesLevelUnique = Request.QueryString["SortSeriesLevelUnique"];
            }

            if (Request.QueryString["ShowTop"] != null)
            {
                _showTop = Request.QueryString["ShowTop"];
            }

            if (Request.QueryString["FontName"] != null)
            {
                _fontName = Request.QueryString["FontName"];
            }

            // A master chart ignores FontSize and FontColor and keeps the defaults of 9 and Gray.
            if (Request.QueryString["FontSize"] != null && _masterChart==false)
            {
                _fontSize = Request.QueryString["FontSize"];
            }

            if (Request.QueryString["FontColor"] != null && _masterChart == false)
            {
                _fontColor = Request.QueryString["FontColor"];
            }

            if (Request.QueryString["LegendOptions"] != null)
            {
                _legendOptions = Request.QueryString["LegendOptions"];
            }

            if (Request.QueryString["Enable3D"] != null)
            {
                _enable3D = Convert.ToBoolean(Request.QueryString["Enable3D"]);
            }

            if (Request.QueryString["ShowValues"] != null)
            {
                _showValues = Convert.ToBoolean(Request.QueryString["ShowValues"]);
            }

            if (Request.QueryString["HideFilters"] != null)
            {
                _hideFilters = Convert.ToBoolean(Request.QueryString["HideFilters"]);
            }

            if (Request.QueryString["HideCategoryTitle"] != null)
            {
                _hideCategoryTitle = Convert.ToBoolean(Request.QueryString["HideCategoryTitle"]);
            }
            
            if (Request.QueryString["HideMeasureTitle"] != null)
            {
                _hideMeasureTitle = Convert.ToBoolean(Request.QueryString["HideMeasureTitle"]);
            }

            // Like MasterChart, print view is turned on by the key's presence alone.
            if (Request.QueryString["PrintView"] != null)
            {
                _printView = true;
            }

            if (Request.QueryString["HideEmpty"] != null)
            {
                _hideEmpty = Convert.ToBoolean(Request.QueryString["HideEmpty"]);
            }   
            

            // Without a category level there is nothing to chart, so the analysis is switched off
            // even when RunAnalysis=1.
            if (string.IsNullOrEmpty(_categoryLevelUnique))
            {
                _runAnalysis = false;
            }

            if (Request.QueryString["SaveOLAPData"] != null)
            {
                _saving = Convert.ToBoolean(Request.QueryString["SaveOLAPData"]);
            }

            if (Request.QueryString["Caching"] != null)
            {
                int cach = 0;
                // A non-numeric value leaves _caching at 0, which means nothing is stored in the
                // cache.
                if (int.TryParse(Request.QueryString["Caching"], out cach))
                {
                    _caching = cach;
                }
            }

            if (Request.QueryString["ChangeCaching"] != null)
            {
                _changeCaching = Convert.ToBoolean(Request.QueryString["ChangeCaching"]);
            }

            if (Request.QueryString["PreviewOnPage"] != null)
            {
                _previewOnPage = Convert.ToBoolean(Request.QueryString["PreviewOnPage"]);
            }

            // Any non-empty value other than "0" counts as licensed.
            if (Request.QueryString["License"] != null && Request.QueryString["License"] != "0" && string.IsNullOrEmpty(Request.QueryString["License"]) == false)
            {
                _isLicensed = true;
            }


            // The builder quotes values as needed, so a semicolon inside Server or OLAPDatabase
            // stays part of that value instead of starting a new key.
            DbConnectionStringBuilder connBuilder = new DbConnectionStringBuilder();
            connBuilder["Data Source"] = _server;
            connBuilder["Catalog"] = _OLAPDatabase;
            _connString = connBuilder.ConnectionString;

           
        }

        /// <summary>
        /// Does nothing unless the analysis is on. Otherwise it makes one CubeCache call for each
        /// title and drill level, so it must run after ReadInputParameters and before LoadControls.
        /// </summary>
        void ResolveOLAPElements()
        {
            if (_runAnalysis)
            {

                // An empty measure, or the literal text "undefined" in any case, falls back to the
                // cube's default measure and its title.
                if (string.IsNullOrEmpty(_measureUnique) || _measureUnique.ToLower()=="undefined")
                {
                    _measureUnique = CubeCache.GetDefaultMeasure(_connString, _cubeName);
                    _measure = CubeCache.GetMeasureTitle(_connString, _cubeName, _measureUnique);
                   
                }
                _categoryLevelTitle = CubeCache.GetLevelName(_connString, _cubeName, _categoryLevelUnique);
                _seriesLevelTitle = CubeCache.GetLevelName(_connString, _cubeName, _seriesLevelUnique);
                // The hierarchy is taken from the category level's unique name. The out parameters
                // fill the matching level-name fields used for drill links.
                _drillUpLevel = CubeCache.GetDrillUpLevel(_connString, _cubeName, Utils.extractHierarchy(_categoryLevelUnique), _categoryLevelUnique,out _drillUpLevelName);
                _drillDownLevel = CubeCache.GetDrillDownLevel(_connString, _cubeName, Utils.extractHierarchy(_categoryLevelUnique), _categoryLevelUnique, out _drillDownLevelName);
            }
        }
        

        void RunAnalysis()
        {
            // A cached cell set answers only the same query of the same chart.
            string cacheKey = string.Join("|", _frameControlID, _connString, _cubeName, _categoryLevelUnique, _seriesLevelUnique, _measureUnique,
                _filters, _enableSorting, _ascSorting, _sortSeriesLevelUnique, _showTop, _hideEmpty);
            // On a hit this call also stores the cached cell set in OLAPCellSet. So the chart can
            // render from cache even when _runAnalysis is false, for example when RunAnalysis is
            // missing but the same key was cached earlier.
            bool cacheExists = foundFromCache(cacheKey);
          
            if (_runAnalysis)
            {
                // With a cached entry, the cube is queried again only when caching is being
                // changed or the page is a preview. The fresh result then replaces the cached
                // OLAPCellSet.
                if (!cacheExists || _changeCaching || _previewOnPage)
                {

                    CubeAnalyzer cubeAnalyzer = new CubeAnalyzer();

                    cubeAnalyzer.ConnString = _connString;
                    cubeAnalyzer.CubeName = _cubeName;
                    cubeAnalyzer.CategoryLevelUnique = _categoryLevelUnique;
                    cubeAnalyzer.SeriesLevelUnique = _seriesLevelUnique;
                    cubeAnalyzer.MeasureUnique = _measureUnique;
                    cubeAnalyzer.Filters = _filters;
                    cubeAnalyzer.EnableSorting = _enableSorting;
                    cubeAnalyzer.AscSorting = _ascSorting;
                    cubeAnalyzer.SortSeriesLevelUnique = _sortSeriesLevelUnique;
                    cubeAnalyzer.ShowTop = _showTop;
                    cubeAnalyzer.HideEmpty = _hideEmpty;

                    OLAPCellSet = cubeAnalyzer.ExecuteCellSet();
                }
            }

            // Stores a result only for non-master, non-preview charts, unless _changeCaching
            // overrides both conditions.
            if (OLAPCellSet != null && _caching>0)
            {
                if (!_masterChart || _changeCaching)
                {
                    if (!_previewOnPage || _changeCaching)
                    {
                        // Cache.Add does not overwrite an existing entry, so the old one is
                        // removed first to let the new cell set take its place.
                        HttpContext.Current.Cache.Remove(cacheKey);

                        if (_caching > 0)
                        {
                            // With _caching = 5, the entry lives while it is read at least once
                            // every 5 minutes and has no fixed end time.
                            HttpContext.Current.Cache.Add(cacheKey, OLAPCellSet,
                            null,
                            System.Web.Caching.Cache.NoAbsoluteExpiration,
                            new TimeSpan(0, _caching, 0),
                            System.Web.Caching.CacheItemPriority.Normal, null);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// A master chart always skips the cache and returns false, so it is always built from a
        /// live query when the analysis is on.
        /// </summary>
        bool foundFromCache(string cacheKey)
        {
            if (_masterChart == true)
            {
                return false;
            }

            object cached = System.Web.HttpContext.Current.Cache[cacheKey];
            if (cached != null)
            {
                OLAPCellSet = (CellSet)cached;
                return true;
            }
            else
            {
                return false;
            }

           
        }

        /// <summary>
        /// Builds the output in this order: trial notice, then a table with an optional filter row
        /// and a chart row. The filter row must be built before the chart because its count feeds
        /// the chart height.
        /// </summary>
        void LoadControls()
        {
            // The trial notice is HTML from Licensing. Only the font values are encoded, because
            // they go into a single-quoted style attribute.
            if (_isLicensed == false)
            {
                Literal ltrlTrial = new Literal();
                ltrlTrial.Text = "<span style='padding-left:2px;font-family:" + encodeAttribute(_fontName) + ";color:" + encodeAttribute(_fontColor) + ";font-size:" + encodeAttribute(_fontSize) + "pt'>" + Licensing.GetTrialHTML() + "</span>";

                form1.Controls.Add(ltrlTrial);
            }
        

            Table tblMain = new Table();
            tblMain.CellPadding = 0;
            tblMain.CellSpacing = 0;
            
            tblMain.Width = new Unit(_clientWidth.ToString() + "px");

            //Display Filters
                if (OLAPCellSet != null)
                {
                    // The filter row appears only when there is a cell set. A master chart shows
                    // it even when HideFilters is set.
                    if (!_hideFilters || _masterChart)
                    {
                        TableRow rowFilters = new TableRow();
                        TableCell cellFilters = new TableCell();
                        cellFilters.Width = new Unit("100%");
                        if (_isLicensed)
                        {
                            cellFilters.Style["padding-top"] = "10px";
                        }
                        cellFilters.Style["padding-right"] = "0px";
                        cellFilters.Style["font-family"] = _fontName;
                        cellFilters.Style["color"] = _fontColor;
                        cellFilters.Style["font-size"] = _fontSize + "pt";

                        cellFilters.HorizontalAlign = HorizontalAlign.Center;

                        // Building the filter text also sets _filtersCount. With no filters the
                        // cell holds a non-breaking space, and the count stays 0.
                        if (string.IsNullOrEmpty(_filters) == false)
                        {
                            cellFilters.Text = "<img src='/_layouts/DalteLor/Images/Filter.gif' border='0' align='absmiddle' style='margin-bottom:2px' />Applied filters:<br>" + getHTMLFilterMembers();
                        }
                        else
                        {
                            cellFilters.Text = "&nbsp;";
                        }

                        rowFilters.Cells.Add(cellFilters);
                        tblMain.Rows.Add(rowFilters);
                    }
                }


            TableRow rowChart = new TableRow();
            TableCell cellChart = new TableCell();
            cellChart.Width = new Unit("100%");
            cellChart.HorizontalAlign = HorizontalAlign.Left;
            rowChart.Cells.Add(cellChart);
            tblMain.Rows.Add(rowChart);




            // Without a cell set, a message or link is shown instead of the chart.
            if (OLAPCellSet != null)
            {     
                //Display Chart
                _analysisChart = new AnalysisChart();

                _analysisChart.OLAPCellSet = OLAPCellSet;

                // Reserves one text line per filter plus the "Applied filters" line. With a height
                // of 150, font size 9 and 2 filters: 150 - 3 × (9 + 6) - 10 = 95. With no filters:
                // 150 - 15 - 10 = 125.
                _analysisChart.ClientHeight = _clientHeight - (_filtersCount + 1) * (Convert.ToInt32(_fontSize) + 6) - 10;
                _analysisChart.ClientWidth = _clientWidth;
                _analysisChart.ChartType = (SeriesChartType)_chartType;
                _analysisChart.ChartTheme = (Theme)_chartTheme;
                _analysisChart.Measure = _measure;
                _analysisChart.MeasureUnique = _measureUnique;
                _analysisChart.FrameControlID = _frameControlID;

                _analysisChart.CategoryLevelTitle = _categoryLevelTitle;
                _analysisChart.CategoryLevelUnique = _categoryLevelUnique;
                _analysisChart.SeriesLevelTitle = _seriesLevelTitle;
                _analysisChart.SeriesLevelUnique = _seriesLevelUnique;
                _analysisChart.DrillDownLevel = _drillDownLevel;
                _analysisChart.DrillDownLevelName = _drillDownLevelName;
                _analysisChart.DrillUpLevel = _drillUpLevel;
                _analysisChart.DrillUpLevelName = _drillUpLevelName;
                _analysisChart.FontColor = _fontColor;
                _analysisChart.TitleFontColor = _fontColor;
                _analysisChart.ValuesFontColor = _fontColor;
                // _fontSize must be an integer string; "9.5" throws here and the page shows the
                // error instead.
                _analysisChart.FontSize = Convert.ToInt32(_fontSize);
                _analysisChart.TitleFontSize = Convert.ToInt32(_fontSize);
                _analysisChart.ValuesFontSize = Convert.ToInt32(_fontSize);
                _analysisChart.Font.Name = _fontName;
                _analysisChart.Pallete = (ChartColorPalette)_chartColorPallete;
                _analysisChart.PieDetails = _pieDetails;
                _analysisChart.LegendOptions = _legendOptions;
                _analysisChart.Enable3D = _enable3D;
                _analysisChart.ShowValues = _showValues;
                _analysisChart.PrintView = _printView;
                // A master chart keeps both titles visible whatever HideCategoryTitle and
                // HideMeasureTitle say.
                if (!_masterChart)
                {
                    _analysisChart.HideCategoryTitle = _hideCategoryTitle;
                    _analysisChart.HideMeasure = _hideMeasureTitle;
                }
                //Draw
                cellChart.Controls.Add(_analysisChart);

                
            }
            else
            {

                Literal ltrlAnalysisDef = new Literal();
            
                // For a master chart, the message checks the connection data first, then asks for
                // an initial category once the connection works.
                if (_masterChart)
                {
                    if (string.IsNullOrEmpty(_cubeName) || string.IsNullOrEmpty(_server) || string.IsNullOrEmpty(_OLAPDatabase))
                    {
                        ltrlAnalysisDef.Text = "Please, provide OLAP connection data.";
                    }
                    else
                    {
                        // Any result other than the exact text "OK" is treated as an error message
                        // and HTML-encoded before display.
                        string msg = CubeAnalyzer.TestConnection(_connString, _cubeName);
                        if (msg == "OK")
                        {
                            ltrlAnalysisDef.Text = getSPLink("javascript:", "javascript:addInitialCategory(\"" + encodeJsString(Request.QueryString["ClientControlID"]) + "\");", "Add initial dimension to categories to see the chart");
                        }
                        else
                        {
                           ltrlAnalysisDef.Text = "Please, provide valid OLAP connection data.<br>" + HttpUtility.HtmlEncode(msg);

                        }
                    }
                }
                else
                {
                   // The control id is escaped with encodeJsString because it is placed inside a
                   // double-quoted JavaScript string in the href.
                   ltrlAnalysisDef.Text = "<img src='/_layouts/DalteLor/images/analysisDef.gif' border='0' align='absmiddle'/>&nbsp;" + getSPLink("javascript:setOLAPChart(\"" + encodeJsString(Request.QueryString["ClientControlID"]) + "\");", null, "Start Analysis...");
                
                }

                cellChart.Style["font-family"] = _fontName;
                cellChart.Style["color"] = _fontColor;
                cellChart.Style["font-size"] = _fontSize + "pt";

                cellChart.VerticalAlign = VerticalAlign.Middle;
                cellChart.HorizontalAlign = HorizontalAlign.Center;

                cellChart.Controls.Add(ltrlAnalysisDef);

                // The message view keeps the full requested height, since no chart sizes the
                // table.
                tblMain.Height = new Unit(_clientHeight.ToString() + "px");
            }

            // Adds the notice only if the form's last control is not already a Literal, so the
            // notice added at the top is not repeated.
            if (_isLicensed == false && !(form1.Controls[form1.Controls.Count - 1] is Literal))
            {
                Literal ltrlTrial = new Literal();
                ltrlTrial.Text = "<span style='padding-left:2px;font-family:" + encodeAttribute(_fontName) + ";color:" + encodeAttribute(_fontColor) + ";font-size:" + encodeAttribute(_fontSize) + "pt'>" + Licensing.GetTrialHTML() + "</span>";

                form1.Controls.Add(ltrlTrial);
            }

            // The table goes in last, after any trial notice.
            form1.Controls.Add(tblMain);

        }

        /// <summary>
        /// Turns each criterion into one line of HTML: "name: members". Element 1 is the name and
        /// element 3 is the member list with trailing commas removed. A criterion with fewer than
        /// four '!'-separated fields throws IndexOutOfRangeException, which ends in the error
        /// display.
        /// </summary>
        string getHTMLFilterMembers()
        {
            string[] filterCriterias = _filters.Split('@');
            string htmlFilterCriterias = string.Empty;
            int cnt = 0;
            foreach (string filterCriteria in filterCriterias)
            {
                cnt++;
                string[] filterCriteriaEls = filterCriteria.Split('!');
                // In an interactive master chart, each name becomes a link. The link passes the
                // frame id, the 1-based criterion number and element 0 to ShowFilterDialog.
                if (_masterChart && _printView == false)
                {
                    htmlFilterCriterias += "<a href=\"javascript:\" onmouseup=\"javascript:ShowFilterDialog('" + encodeJsString(_frameControlID) + "'," + cnt + ",'" + encodeJsString(filterCriteriaEls[0]) + "')\">" + HttpUtility.HtmlEncode(filterCriteriaEls[1]) + "</a>: " + HttpUtility.HtmlEncode(filterCriteriaEls[3].TrimEnd(',')) + "<br>";
                }
                else
                {
                    htmlFilterCriterias += HttpUtility.HtmlEncode(filterCriteriaEls[1]) + ": " + HttpUtility.HtmlEncode(filterCriteriaEls[3].TrimEnd(',')) + "<br>";
                }

            }
            // Counts criteria, including empty ones produced by consecutive '@'.
            _filtersCount = cnt;
            return htmlFilterCriterias;

        }

        /// <summary>
        /// Replaces the normal output with a single table that shows only the HTML-encoded
        /// exception message, at the requested width.
        /// </summary>
        void LoadErrorHandling(Exception ex)
        {
            Table tblMain = new Table();
            tblMain.CellPadding = 0;
            tblMain.CellSpacing = 0;
            tblMain.Style["padding"] = "10px";

            tblMain.Width = new Unit(_clientWidth.ToString() + "px");

            TableRow row = new TableRow();

            TableCell cell = new TableCell();
            cell.Width = new Unit("100%");
            cell.HorizontalAlign = HorizontalAlign.Left;
            cell.ID = "TelvanorErrorMessage";
            cell.Style["color"] = "Gray";
            cell.Style["padding"] = "10px";
            cell.Text = "Error Message: " + HttpUtility.HtmlEncode(ex.Message);

            row.Cells.Add(cell);
            tblMain.Rows.Add(row);

            form1.Controls.Add(tblMain);

        }

        
        /// <summary>
        /// href and onmouseup are written without encoding into single-quoted attributes, so
        /// callers must pass text with no single quotes. linkContent is written as raw HTML.
        /// </summary>
        string getSPLink(string href, string onmouseup, string linkContent)
        {
            System.Text.StringBuilder html = new System.Text.StringBuilder();

            html.Append("<a style='font-size:" + encodeAttribute(_fontSize) + "pt' ");
            
            if (string.IsNullOrEmpty(onmouseup) == false)
            {
                html.Append(" onmouseup='" + onmouseup + "' ");
            }
            
            html.Append(" href='");
            html.Append(href);
            html.Append("'>");
            html.Append(linkContent);
            html.Append("</a>");

            return html.ToString();
        }

        /// <summary>
        /// Null becomes empty. Apostrophes are also turned into &amp;#39; so the value cannot close
        /// a single-quoted attribute.
        /// </summary>
        string encodeAttribute(string value)
        {
            return HttpUtility.HtmlEncode(value ?? string.Empty).Replace("'", "&#39;");
        }

        string encodeJsString(string value)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == ' ')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            return sb.ToString();
        }
        

        



    }

}
