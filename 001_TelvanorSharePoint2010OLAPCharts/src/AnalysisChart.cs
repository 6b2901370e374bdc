/*
 * Draws an Analysis Services cell set as an ASP.NET chart inside a SharePoint web control, and
 * attaches client script calls for menus and drill actions. When the control builds its children,
 * renderChart sets up one chart area named after the measure. It then creates one series per
 * distinct axis-0 member caption and fills in points from the cells, using axis-1 members as
 * categories. Pie and doughnut charts instead put everything into the first series, with one slice
 * per axis-1 member. All public properties, OLAPCellSet above all, must be set before
 * CreateChildControls runs, because every step reads them directly. Chart events later adjust
 * Y-axis label formats and, on the first PrePaint, series colors and transparency.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.DataVisualization.Charting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.AnalysisServices.AdomdClient;

namespace Telvanor.SharePoint2010.OLAPCharts
{
    /// <summary>
    /// Server control that wraps one Chart; the host page passes in the cell set, sizes, fonts and
    /// option strings through plain properties.
    /// </summary>
    [DefaultProperty("Text"),
    ToolboxData("<{0}:AnalysisChart runat=server></{0}:AnalysisChart>")]
    public class AnalysisChart : WebControl
    {
        /// <summary>
        /// Created anew in CreateChildControls and also exposed through the Chart property, which
        /// setValues uses to read the first series name.
        /// </summary>
        public System.Web.UI.DataVisualization.Charting.Chart _analysisChart;
        Theme _theme;
        SeriesChartType _chartType;
        bool _enable3D;
        bool _showValues;
        bool _semiTransparent;
        ChartColorPalette _pallete;
        /// <summary>
        /// Keeps the PrePaint work to the first PrePaint this instance raises, so palette colors
        /// and transparency are applied once.
        /// </summary>
        bool _prePaintEventWorksDone = false;
        /// <summary>
        /// Caption of the measure; it is also the chart area name, the target the title docks to,
        /// and the ChartArea of every series, so all of these depend on it.
        /// </summary>
        string _measure;
        /// <summary>
        /// Compared with member unique names to mark the measure series, and used as the key stem
        /// when looking up currency symbols.
        /// </summary>
        string _measureUnique;
        string _htmlFilterMembers;
        int _filtersCount;
        Font gFont;
        Color gColor;

        /// <summary>
        /// Pixel sizes; setChartAreas turns them into px Units, and setAxis works out the label
        /// interval from the width.
        /// </summary>
        public int ClientHeight { get; set; }
        public int ClientWidth { get; set; }
        public float FontSize { get; set; }
        public float TitleFontSize { get; set; }
        public float ValuesFontSize { get; set; }
        /// <summary>
        /// HTML color strings read with ColorTranslator.FromHtml, e.g. "#404040" or a named color.
        /// </summary>
        public string FontColor { get; set; }
        public string TitleFontColor { get; set; }
        public string ValuesFontColor { get; set; }
        /// <summary>
        /// The code checks for "None", "Right", "Bottom" and "Left"; any other non-empty text docks
        /// the legend at the top, while null or empty hides it.
        /// </summary>
        public string LegendOptions { get; set; }
        public bool HideCategoryTitle { get; set; }
        public bool HideMeasure { get; set; }
        public bool HideLegend { get; set; }
        /// <summary>
        /// When true, no client script attributes are added to the chart area, legend entries or
        /// pie slices.
        /// </summary>
        public bool PrintView { get; set; }
        /// <summary>
        /// Picks the pie and doughnut slice label: "None", "Categories", "Percentage",
        /// "CategoriesValues", "CategoriesPercentage" or "ValuesPercentage".
        /// </summary>
        public string PieDetails { get; set; }
        /// <summary>
        /// Query result to plot; axis 0 tuples become series and axis 1 tuples categories, and
        /// Cells is indexed with the axis-0 position first.
        /// </summary>
        public CellSet OLAPCellSet { get; set; }
        /// <summary>
        /// Passed as the first argument of every client menu call built in this class.
        /// </summary>
        public string FrameControlID { get; set; }
        public string CategoryLevelTitle { get; set; }
        public string SeriesLevelTitle { get; set; }
        public string CategoryLevelUnique { get; set; }
        public string SeriesLevelUnique { get; set; }        
        public Theme ChartTheme
        {
            get { return _theme; }
            set { _theme = value; }
        }
        public SeriesChartType ChartType
        {
            get { return _chartType; }
            set { _chartType = value; }
        }
        public ChartColorPalette Pallete
        {
            get { return _pallete; }
            set { _pallete = value; }
        }
        public bool Enable3D
        {
            get { return _enable3D; }
            set { _enable3D = value; }
        }
        public bool ShowValues
        {
            get { return _showValues; }
            set { _showValues = value; }
        }
        public bool SemiTransparent
        {
            get { return _semiTransparent; }
            set { _semiTransparent = value; }
        }
        public string Measure
        {
            get { return _measure; }
            set { _measure = value; }
        }
        public string MeasureUnique
        {
            get { return _measureUnique; }
            set { _measureUnique = value; }
        }
        public string HTMLFilterMembers
        {
            get { return _htmlFilterMembers; }
            set { _htmlFilterMembers = value; }
        }        
        public int FiltersCount
        {
            get { return _filtersCount; }
            set { _filtersCount = value; }
        }
        public System.Web.UI.DataVisualization.Charting.Chart Chart
        {
            get { return _analysisChart; }
            set { _analysisChart = value; }
        }
        /// <summary>
        /// DrillUpLevel, DrillUpLevelName, DrillDownLevel and DrillDownLevelName are sent as the
        /// trailing raiseMenu arguments on data points.
        /// </summary>
        public string DrillUpLevel
        {
            get { return _drillUpLevel; }
            set { _drillUpLevel = value; }
        }
        public string DrillUpLevelName
        {
            get { return _drillUpLevelName; }
            set { _drillUpLevelName = value; }
        }
        public string DrillDownLevel
        {
            get { return _drillDownLevel; }
            set { _drillDownLevel = value; }
        }
        public string DrillDownLevelName
        {
            get { return _drillDownLevelName; }
            set { _drillDownLevelName = value; }
        }
        public string DrillUpSeriesLevel
        {
            get { return _drillUpSeriesLevel; }
            set { _drillUpSeriesLevel = value; }
        }
        public string DrillUpSeriesLevelName
        {
            get { return _drillUpSeriesLevelName; }
            set { _drillUpSeriesLevelName = value; }
        }
        public string DrillDownSeriesLevel
        {
            get { return _drillDownSeriesLevel; }
            set { _drillDownSeriesLevel = value; }
        }
        public string DrillDownSeriesLevelName
        {
            get { return _drillDownSeriesLevelName; }
            set { _drillDownSeriesLevelName = value; }
        }
        /// <summary>
        /// Keys are a measure unique name followed by "prefix" or "postfix"; values are the text
        /// placed before or after formatted numbers.
        /// </summary>
        public Dictionary<string, string> MeasureCurrencySymbols
        {
            get { return _measureCurrencySymbols; }
            set { _measureCurrencySymbols = value; }
        }

        /// <summary>
        /// These start empty, so an unset drill level reaches the client as an empty argument.
        /// </summary>
        private string _drillUpLevel = string.Empty;
        private string _drillUpLevelName = string.Empty;
        private string _drillDownLevel = string.Empty;
        private string _drillDownLevelName = string.Empty;

        private string _drillUpSeriesLevel = string.Empty;
        private string _drillUpSeriesLevelName = string.Empty;
        private string _drillDownSeriesLevel = string.Empty;
        private string _drillDownSeriesLevelName = string.Empty;

        private Dictionary<string, string> _measureCurrencySymbols = new Dictionary<string, string>();

        /// <summary>
        /// Builds the chart, wires its events and fills it before adding it to the control tree;
        /// the palette is set here and again by setPallete during renderChart.
        /// </summary>
        protected override void CreateChildControls()
        {
            _analysisChart = new System.Web.UI.DataVisualization.Charting.Chart();
            _analysisChart.Palette = _pallete;
            // These handlers run later, while the chart renders, not during renderChart below.
            _analysisChart.Customize += new EventHandler(_analysisChart_Customize);
            _analysisChart.PrePaint += new EventHandler<ChartPaintEventArgs>(_analysisChart_PrePaint);
            
            // Needs OLAPCellSet and the other properties already set; every step of renderChart
            // reads them.
            renderChart();

            Controls.Add(_analysisChart);
            base.CreateChildControls();
        }

        private void _analysisChart_CustomizeLegend(object sender, CustomizeLegendEventArgs e)
        {
        }
        private void _analysisChart_Customize(object sender, EventArgs e)
        {         
            setAxisYFormats();
        }
        /// <summary>
        /// PrePaint is raised for each chart element during a paint, so the flag stops the color
        /// work from repeating.
        /// </summary>
        private void _analysisChart_PrePaint(object sender, ChartPaintEventArgs e)
        {
            if (!_prePaintEventWorksDone)
            {
                // Palette colors are copied onto the series first; before that a series Color is
                // empty, and setTransparency would have no RGB values to keep.
                setSeriesColors();
                setTransparency();

                _prePaintEventWorksDone = true;
            }
        }

        /// <summary>
        /// Picks a scaled label format per area from its Y maximum, then recomputes that area's
        /// axis scale.
        /// </summary>
        private void setAxisYFormats()
        {
            for (int countArea = 0; countArea < _analysisChart.ChartAreas.Count; countArea++)
            {
                ChartArea ca = _analysisChart.ChartAreas[countArea];
                // Above 2,000,000, two group commas divide by a million, so 5,000,000 shows as
                // "5M"; above 2,000, one comma divides by a thousand, so 40,000 shows as "40k";
                // smaller maxima keep the default format.
                if (ca.AxisY.Maximum > 2000000)
                {
                    ca.AxisY.LabelStyle.Format = "{0:#,,M}";
                }
                else if (ca.AxisY.Maximum > 2000)
                {
                    ca.AxisY.LabelStyle.Format = "{0:#,k}";
                }
                
                ca.RecalculateAxesScale();
            }
        }
        private void setSeriesColors()
        {
            _analysisChart.ApplyPaletteColors();
        }
        /// <summary>
        /// Runs after setSeriesColors so each series already has a real color.
        /// </summary>
        private void setTransparency()
        {
            if (SemiTransparent)
            {
                foreach (Series item in _analysisChart.Series)
                {
                    // Keeps each series hue but sets alpha to 200 of 255, about 78% opaque.
                    item.Color = Color.FromArgb(200, item.Color.R, item.Color.G, item.Color.B);
                }
            }
        }

        /// <summary>
        /// Order matters: the area must exist before fonts, axes and series are set on it; series
        /// must exist before setValues adds points to them by name; and setValues' count feeds
        /// setInterval.
        /// </summary>
        private void renderChart()
        {
            setChartAreas();
            setFonts();
            setAxis();
            setSeries();
            // setValues returns the largest number of points in any series.
            int maxPoints = setValues();
            setInterval(maxPoints);
            setPallete();
            setTheme();
            set3D();
            setLegend();                        

            _analysisChart.BackColor = this.BackColor;

            _analysisChart.AntiAliasing = AntiAliasingStyles.All;

            if (!PrintView)
            {
                // The area menu call uses the level name of the first axis-1 member, so the cell
                // set needs at least one axis-1 tuple; arguments pass through scriptArg because
                // they sit in single-quoted script strings inside an HTML attribute.
                _analysisChart.Attributes.Add("onmouseup", "raiseAreaMenu('" + scriptArg(FrameControlID) + "','"                                          
                                                  + scriptArg(OLAPCellSet.Axes[1].Set.Tuples[0].Members[0].LevelName) + "','"
                                                  + scriptArg(Measure) + "','"
                                                  + scriptArg(MeasureUnique) + "')");
            }
        }
        /// <summary>
        /// Sizes the chart, creates its one area and optionally a measure title docked to that
        /// area.
        /// </summary>
        private void setChartAreas()
        {
            _analysisChart.Height = new Unit(ClientHeight.ToString() + "px");
            _analysisChart.Width = new Unit(ClientWidth.ToString() + "px");            
            
            // Only one area is created here, named after the measure; series later bind to it by
            // that name.
            _analysisChart.ChartAreas.Add(Measure);            

            if (!HideMeasure)
            {
                System.Web.UI.DataVisualization.Charting.Title title =
                new System.Web.UI.DataVisualization.Charting.Title();
                title.Text = Measure;
                // Pie and doughnut titles go to the top left; other chart types keep the default
                // alignment.
                if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
                {
                    title.Alignment = ContentAlignment.TopLeft;
                }
                title.Font = new Font(Font.Name, TitleFontSize);
                title.ForeColor = ColorTranslator.FromHtml(TitleFontColor);                
                title.DockedToChartArea = Measure;
                _analysisChart.Titles.Add(title);
            }

            string firstName = string.Empty;
            // Aligns every area after the first with the first one; with only the area added
            // above, the loop just records its name.
            for (int countArea = 0; countArea < _analysisChart.ChartAreas.Count; countArea++)
            {
                ChartArea ca = _analysisChart.ChartAreas[countArea];
                if (countArea == 0)
                {
                    firstName = ca.Name;
                }
                else
                {
                    ca.AlignWithChartArea = firstName;
                }
            }
        }        
        /// <summary>
        /// Builds at most one legend, docked by LegendOptions, with a border and transparent
        /// background.
        /// </summary>
        private void setLegend()
        {
            // Hidden when HideLegend is set or LegendOptions is "None", null or empty; no Legend
            // object is added then.
            if (HideLegend || LegendOptions == "None" || string.IsNullOrEmpty(LegendOptions))
            {
                return;
            }         

            Legend legend = new Legend("Legend");
            // Pie slices are categories, so the legend takes the category level title; other
            // charts list series and take the series level title.
            if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
            {
                legend.Title = CategoryLevelTitle;
            }
            else
            {
                legend.Title = SeriesLevelTitle;
            }
            
            legend.BackColor = Color.Transparent;
            legend.Docking = Docking.Bottom;
            legend.Alignment = StringAlignment.Center;
            legend.BorderColor = Color.LightGray;
            legend.BorderWidth = 1;
            legend.BorderDashStyle = ChartDashStyle.Solid;
            
            // Overrides the bottom docking set above; any value other than the three named sides
            // lands on top, centered.
            if (LegendOptions == "Right")
            {
                legend.Docking = Docking.Right;
            }
            else if (LegendOptions == "Bottom")
            {
                legend.Docking = Docking.Bottom;
                legend.Alignment = StringAlignment.Center;
            }
            else if (LegendOptions == "Left")
            {
                legend.Docking = Docking.Left;
            }
            else
            {
                legend.Docking = Docking.Top;
                legend.Alignment = StringAlignment.Center;
            }
            _analysisChart.Legends.Add(legend);
            // Font and colors are applied after the legend joins the collection; the size matches
            // axis labels via FontSize.
            legend.Font = new Font(Font.Name, FontSize);
            legend.TitleFont = new Font(Font.Name, FontSize);
            legend.ForeColor = ColorTranslator.FromHtml(FontColor);
            legend.TitleForeColor = ColorTranslator.FromHtml(FontColor);
        }
        private void setPallete()
        {
            _analysisChart.Palette = this.Pallete;
        }
        /// <summary>
        /// Runs while the one chart area exists but before any series; X-axis titles use
        /// TitleFontColor, while the Y-axis title is fixed gray.
        /// </summary>
        private void setFonts()
        {
            _analysisChart.TextAntiAliasingQuality = TextAntiAliasingQuality.High;

            gColor = Color.Gray;
            gFont = new Font(this.Font.Name, this.FontSize);

            foreach (System.Web.UI.DataVisualization.Charting.ChartArea ca in _analysisChart.ChartAreas)
            {
                ca.AxisX.LabelStyle.Font = new Font(this.Font.Name, this.FontSize);
                ca.AxisX.LabelStyle.ForeColor = ColorTranslator.FromHtml(FontColor);

                ca.AxisX.TitleForeColor = ColorTranslator.FromHtml(TitleFontColor);
                ca.AxisX.TitleFont = new Font(this.Font.Name, this.FontSize);

                ca.AxisY.LabelStyle.Font = new Font(this.Font.Name, this.FontSize);
                ca.AxisY.LabelStyle.ForeColor = ColorTranslator.FromHtml(FontColor);

                ca.AxisY.TitleForeColor = gColor;
                ca.AxisY.TitleFont = new Font(this.Font.Name, this.FontSize);
            }
            for (int i = 0; i < _analysisChart.Legends.Count; i++)
            {
                _analysisChart.Legends[i].ForeColor = gColor;
                _analysisChart.Legends[i].TitleForeColor = gColor;
            }  
        }
        /// <summary>
        /// Sets the category label interval from the chart width and the number of axis-1 tuples,
        /// plus label auto-fit and the X title.
        /// </summary>
        private void setAxis()
        {
            for (int countArea = 0; countArea < _analysisChart.ChartAreas.Count; countArea++)
            {
                ChartArea ca = _analysisChart.ChartAreas[countArea];

                double width = _analysisChart.Width.Value / 16;
                // Allows about one label per 16 pixels: at 800 px that is 50 labels, so 120
                // categories give an interval of round(2.4) = 2, showing every second label.
                if (OLAPCellSet.Axes[1].Set.Tuples.Count > width)
                {
                    ca.AxisX.Interval = Math.Round(OLAPCellSet.Axes[1].Set.Tuples.Count / width, 0);
                }
                else
                {
                    ca.AxisX.Interval = 1;
                }
                
                ca.AxisX.IsLabelAutoFit = true;
                // When labels still collide, auto-fit may stagger them or rotate them in 90-degree
                // steps.
                ca.AxisX.LabelAutoFitStyle = LabelAutoFitStyles.StaggeredLabels | LabelAutoFitStyles.LabelsAngleStep90;

                // The tooltip always carries the category title, even when HideCategoryTitle hides
                // the axis title.
                ca.AxisX.ToolTip = CategoryLevelTitle;
                if (!HideCategoryTitle)
                {
                    ca.AxisX.Title = CategoryLevelTitle;
                }
            }                      
        }        
        /// <summary>
        /// Fixed 3D view for every area: 40 degrees rotation, 30 inclination, perspective 10,
        /// realistic lighting.
        /// </summary>
        private void set3D()
        {
            if (Enable3D)
            {
                foreach (System.Web.UI.DataVisualization.Charting.ChartArea ca in _analysisChart.ChartAreas)
                {
                    ca.Area3DStyle.Enable3D = true;
                    ca.Area3DStyle.LightStyle = LightStyle.Realistic;
                    ca.Area3DStyle.Rotation = 40;
                    ca.Area3DStyle.Inclination = 30;
                    ca.Area3DStyle.Perspective = 10;
                    ca.AxisY.IsMarginVisible = true;                    
                }
            }
        }
        /// <summary>
        /// Gradient and flat variants share one area style here; series gradient drawing is decided
        /// in setSingleSeries. Any other theme leaves the chart defaults.
        /// </summary>
        private void setTheme()
        {
            if (ChartTheme == Theme.BlueGradient || ChartTheme == Theme.Blue)
            {                
                foreach (System.Web.UI.DataVisualization.Charting.ChartArea ca in _analysisChart.ChartAreas)
                {
                    ca.BackColor = Color.FromArgb(217, 228, 243);
                    ca.BackSecondaryColor = Color.FromArgb(247, 249, 252);
                    ca.BackGradientStyle = System.Web.UI.DataVisualization.Charting.GradientStyle.TopBottom;

                    ca.AxisX.MajorGrid.LineColor = Color.LightGray;
                    ca.AxisX.LineColor = Color.LightGray;

                    ca.AxisY.MajorGrid.LineColor = Color.LightGray;
                    ca.AxisY.LineColor = Color.LightGray;
                }
            }
            else if (ChartTheme == Theme.WhiteGradient || ChartTheme == Theme.White)
            {                
                foreach (System.Web.UI.DataVisualization.Charting.ChartArea ca in _analysisChart.ChartAreas)
                {
                    ca.BackColor = Color.White;

                    ca.AxisX.MajorGrid.LineColor = Color.LightGray;
                    ca.AxisX.LineColor = Color.LightGray;

                    ca.AxisY.MajorGrid.LineColor = Color.LightGray;
                    ca.AxisY.LineColor = Color.LightGray;
                }
            }
            else if (ChartTheme == Theme.WarmGradient || ChartTheme == Theme.Warm)
            {
                foreach (System.Web.UI.DataVisualization.Charting.ChartArea ca in _analysisChart.ChartAreas)
                {
                    ca.BackColor = Color.FromArgb(244, 225, 197);
                    ca.BackSecondaryColor = Color.White;
                    ca.BackGradientStyle = System.Web.UI.DataVisualization.Charting.GradientStyle.TopBottom;

                    ca.AxisX.MajorGrid.LineColor = Color.White;
                    ca.AxisX.LineColor = Color.White;

                    ca.AxisY.MajorGrid.LineColor = Color.White;
                    ca.AxisY.LineColor = Color.White;
                }
            }
        }
        /// <summary>
        /// Fills the series with points and returns a point count; pie and doughnut take a separate
        /// path that returns early.
        /// </summary>
        private int setValues()
        {
            int pointCount = 0;
            double realTotal = 0;
            // Captions already filled; an axis-0 tuple whose caption repeats an earlier one is
            // skipped, matching setSeries, which made one series per caption.
            Collection<string> seriaUniqueAdded = new Collection<string>();

            if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
            {                
                Microsoft.AnalysisServices.AdomdClient.Tuple tuple;
                tuple = OLAPCellSet.Axes[1].Set.Tuples[0];
                string realSeria = tuple.Members[0].Caption;

                // First pass adds every non-null cell into realTotal, the grand total AddPoint
                // uses for the under-1% label rule.
                for (int countColumns = 0; countColumns < OLAPCellSet.Axes[1].Set.Tuples.Count; countColumns++)
                {
                    for (int countRows = 0; countRows < OLAPCellSet.Axes[0].Set.Tuples.Count; countRows++)
                    {
                        if (OLAPCellSet.Cells[countRows, countColumns].Value != DBNull.Value)
                        {
                            realTotal += Convert.ToDouble(OLAPCellSet.Cells[countRows, countColumns].Value);
                        }
                    }
                }
                
                // Second pass makes one slice per axis-1 member by summing its column over all
                // axis-0 tuples; for cells 10, 20 and null the slice value is 30.
                for (int countColumns = 0; countColumns < OLAPCellSet.Axes[1].Set.Tuples.Count; countColumns++)
                {
                    double total = 0;
                    for (int countRows = 0; countRows < OLAPCellSet.Axes[0].Set.Tuples.Count; countRows++)
                    {
                        if (OLAPCellSet.Cells[countRows, countColumns].Value != DBNull.Value)
                        {
                            total += Convert.ToDouble(OLAPCellSet.Cells[countRows, countColumns].Value);
                        }
                    }

                    string title = OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].Caption;
                    string titleUnique = OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].UniqueName;
                    
                    // All slices go into the first series, whose name is also passed as realSeria.
                    DataPoint point = AddPoint(total,
                        realTotal,
                        title,
                        Chart.Series[0].Name,
                        Chart.Series[0].Name,
                        MeasureUnique);
                    pointCount++;

                    if (!PrintView)
                    {
                        // The value text has its separators swapped: 1234.5 becomes "1234_5", or
                        // "1234@5" where the culture writes a comma.
                        point.MapAreaAttributes = "onmouseup=\"raiseMenu('" + scriptArg(FrameControlID) + "','"
                                      + scriptArg(OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].LevelName) + "','"
                                      + scriptArg(OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].LevelName) + "','"
                                      + scriptArg(title.Replace("'", ""))  + "','"
                                      + scriptArg(titleUnique) + "','"
                                      + scriptArg(realSeria.Replace("'", ""))  + "','" 
                                      + scriptArg(realSeria) + "','" 
                                      + scriptArg(total.ToString().Replace(",", "@").Replace(".", "_"))  + "','" 
                                      + scriptArg(Measure) + "','" 
                                      + scriptArg(DrillUpLevel) + "','" 
                                      + scriptArg(DrillUpLevelName) + "','" 
                                      + scriptArg(DrillDownLevel) + "','" 
                                      + scriptArg(DrillDownLevelName) + "','" 
                                      + "')\"";
                    }
                }

                return pointCount;
            }
            
            
            // Non-pie path: one series per distinct axis-0 caption, one point per axis-1 tuple.
            for (int countRows = 0; countRows < OLAPCellSet.Axes[0].Set.Tuples.Count; countRows++)
            {
                int seriaPointCount = 0;
                string seria = "Measure";
                string seriaMembersUniqueName = string.Empty;
                string seriaReal = string.Empty;
                                
                Microsoft.AnalysisServices.AdomdClient.Tuple tuple;
                tuple = OLAPCellSet.Axes[0].Set.Tuples[countRows];
                seria = tuple.Members[0].Caption;

                bool added = false;
                foreach (string item in seriaUniqueAdded)
                {
                    if (item == seria)
                    {
                        added = true;
                    }
                }

                if (!added)
                {

                    seriaUniqueAdded.Add(seria);            
                    // Dash prefix makes the tooltip read as category-series, e.g. "Jan-Sales :
                    // 1,234.50".
                    seriaReal = "-" + seria;
                    seriaMembersUniqueName = tuple.Members[0].UniqueName;

                    for (int countColumns = 0; countColumns < OLAPCellSet.Axes[1].Set.Tuples.Count; countColumns++)
                    {
                        // Null cells plot as 0 instead of being left out, so every series has one
                        // point per category.
                        double val = 0;
                        if (OLAPCellSet.Cells[countRows, countColumns].Value != DBNull.Value)
                        {
                            val = Convert.ToDouble(OLAPCellSet.Cells[countRows, countColumns].Value);
                        }

                        string title = OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].Caption;                    
                        string titleUnique = OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].UniqueName;
                        // realTotal stays 0 on this path; AddPoint only uses the total for pie and
                        // doughnut charts.
                        DataPoint point = AddPoint(val,
                            realTotal,
                            title,
                            seria,
                            seriaReal,
                            MeasureUnique);

                        string tooltipSeria = seria;
                        // The series whose member is the measure itself is reported to the client
                        // as "Measure".
                        if (seriaMembersUniqueName == MeasureUnique)
                        {
                            tooltipSeria = "Measure";
                        }

                        // Point menus here depend on the page's _masterChart flag, not PrintView;
                        // the cast requires the hosting page to be a ChartAnalysis.
                        if (((ChartAnalysis)this.Page)._masterChart)
                        {

                            point.MapAreaAttributes = "onmouseup=\"raiseMenu('" + scriptArg(FrameControlID) + "','"
                                              + scriptArg(OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].LevelName) + "','"
                                              + scriptArg(OLAPCellSet.Axes[1].Set.Tuples[countColumns].Members[0].LevelName) + "','"
                                              + scriptArg(title.Replace("'", "")) + "','"
                                              + scriptArg(titleUnique) + "','"
                                              + scriptArg(tooltipSeria.Replace("'", "")) + "','"
                                              + scriptArg(seriaMembersUniqueName) + "','"
                                              + scriptArg(val.ToString().Replace(",", "@").Replace(".", "_")) + "','"
                                              + scriptArg(Measure) + "','"
                                              + scriptArg(DrillUpLevel) + "','"
                                              + scriptArg(DrillUpLevelName) + "','"
                                              + scriptArg(DrillDownLevel) + "','"
                                              + scriptArg(DrillDownLevelName) + "','"
                                              + "')\"";
                        }
                        seriaPointCount++;
                    }
                    // Each filled series gets one point per axis-1 tuple, so the result equals
                    // that count, or 0 when axis 0 is empty.
                    pointCount = Math.Max(pointCount, seriaPointCount);
                }
            }
                        
            return pointCount;
        }
        /// <summary>
        /// maxPoints / 20.0 is above 1 only for more than 20 points; then label auto-fit is
        /// switched on for every area.
        /// </summary>
        private void setInterval(int maxPoints)
        {
            double point = maxPoints / 20.0;            
            if (point > 1)
            {
                foreach (System.Web.UI.DataVisualization.Charting.ChartArea ca in _analysisChart.ChartAreas)
                {
                    ca.AxisX.IsLabelAutoFit = true;                    
                }
            }            
        }
        /// <summary>
        /// Adds one Y value to the named series and sets its axis label, display label, legend text
        /// and tooltip; returns the new point so callers can attach script attributes.
        /// </summary>
        private System.Web.UI.DataVisualization.Charting.DataPoint AddPoint(double val, double total, string title, string seria, string realSeria, string measureUnique)
        {
            // Looks the series up by name, so seria must match a series created in
            // setSingleSeries; AddY returns the new point's index.
            int pointIndex = _analysisChart.Series[seria].Points.AddY(val);
            // The axis label goes through Utils.CutString, while LabelToolTip keeps the full
            // title.
            _analysisChart.Series[seria].Points[pointIndex].AxisLabel = Utils.CutString(title);

            // Non-pie value labels are prefix, number in 0,0.00 format, then postfix: 1234.5 with
            // a "$" prefix gives "$1,234.50"; on pie and doughnut ShowValues adds nothing.
            if (ShowValues)
            {
                if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
                {
                }
                else
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = getCurrencyPrefix(measureUnique) + String.Format("{0:0,0.00}", val) + getCurrencyPostfix(measureUnique);
                }
            }
            
            if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
            {
                // Slices under 1% of the grand total get a blank label first, e.g. 8 of 1000 is
                // 0.008; a PieDetails value not listed below sets no label.
                if (val / total < 0.01)
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = " ";
                }
                else if (PieDetails == "None")
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = " ";
                }                
                else if (PieDetails == "Categories")
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = Utils.CutString(title);
                }
                else if (PieDetails == "Percentage")
                {
                    // #PERCENT{P1} is a chart keyword expanded when drawn to the slice's share
                    // with one decimal, e.g. 12.5%.
                    _analysisChart.Series[seria].Points[pointIndex].Label = "#PERCENT{P1}";
                }
                else if (PieDetails == "CategoriesValues")
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = Utils.CutString(title) +
                        " (" + getCurrencyPrefix(measureUnique) +
                        String.Format("{0:0,0.00}", val) + getCurrencyPostfix(measureUnique) + ")";
                }
                else if (PieDetails == "CategoriesPercentage")
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = Utils.CutString(title) + 
                        " (#PERCENT{P1})";                    
                }
                else if (PieDetails == "ValuesPercentage")
                {
                    _analysisChart.Series[seria].Points[pointIndex].Label = getCurrencyPrefix(measureUnique) +
                        String.Format("{0:0,0.00}", val) + getCurrencyPostfix(measureUnique) + "  (#PERCENT{P1})";
                }                
                // Legend entries for slices show the shortened category title.
                _analysisChart.Series[seria].Points[pointIndex].LegendText = Utils.CutString(title);
            }

            _analysisChart.Series[seria].Points[pointIndex].LabelToolTip = title;

            // Pie tooltips show category and value; other charts add the dashed series name
            // between them.
            if (ChartType == SeriesChartType.Doughnut || ChartType == SeriesChartType.Pie)
            {
                _analysisChart.Series[seria].Points[pointIndex].ToolTip = title + " : " + getCurrencyPrefix(measureUnique) + String.Format("{0:0,0.00}", val) + getCurrencyPostfix(measureUnique); 
            }
            else
            {
                _analysisChart.Series[seria].Points[pointIndex].ToolTip = title + realSeria + " : " + getCurrencyPrefix(measureUnique) + String.Format("{0:0,0.00}", val) + getCurrencyPostfix(measureUnique); 
            }            

            return _analysisChart.Series[seria].Points[pointIndex];
        }        
        /// <summary>
        /// One series per axis-0 tuple, named by the caption of its first member; setSingleSeries
        /// drops repeated captions.
        /// </summary>
        private void setSeries()
        {
            for (int countRows = 0; countRows < OLAPCellSet.Axes[0].Set.Tuples.Count; countRows++)
            {
                setSingleSeries(OLAPCellSet.Axes[0].Set.Tuples[countRows].Members[0].Caption, OLAPCellSet.Axes[0].Set.Tuples[countRows].Members[0].UniqueName);                
            }            
        }
        /// <summary>
        /// Creates and styles one series unless a series with the same name already exists.
        /// </summary>
        private void setSingleSeries(string seriaTitle, string seriaUnique)
        { 
            if (!checkTitleUnique(_analysisChart.Series, seriaTitle, string.Empty))
            {
                return;
            }
            _analysisChart.Series.Add(seriaTitle);
            _analysisChart.Series[seriaTitle].ToolTip = "#VALY";
            // The last script argument tells the client whether this legend entry is the measure
            // series (true) or a member series (false); print view sets no attribute.
            if (seriaUnique == MeasureUnique && !PrintView)
            {
                _analysisChart.Series[seriaTitle].LegendMapAreaAttributes = "onmouseup=\"raiseLegendMenu('" + scriptArg(FrameControlID) +
                    "','" + scriptArg(seriaTitle) + "','" + scriptArg(seriaUnique) + "',true);\"";
            }
            else if (!PrintView)
            {
                _analysisChart.Series[seriaTitle].LegendMapAreaAttributes = "onmouseup=\"raiseLegendMenu('" + scriptArg(FrameControlID) +
                    "','" + scriptArg(seriaTitle) + "','" + scriptArg(seriaUnique) + "',false);\"";
            }
            // Binds the series to the single area named after Measure.
            _analysisChart.Series[seriaTitle].ChartArea = Measure;

            // Only the gradient theme variants draw series light-to-dark.
            if (_theme == Theme.BlueGradient || _theme == Theme.WhiteGradient || _theme == Theme.WarmGradient)
            {
                _analysisChart.Series[seriaTitle]["DrawingStyle"] = "LightToDark";
            }
            
            // Pie and doughnut custom attributes are set on every series; they affect only those
            // chart types.
            _analysisChart.Series[seriaTitle]["PieLabelStyle"] = "Inside";
            _analysisChart.Series[seriaTitle]["PieDrawingStyle"] = "Concave";
            _analysisChart.Series[seriaTitle]["DoughnutRadius"] = "60";

            // setSeriaType must run before setSeriaSpecifics, which reads the series ChartType to
            // decide on line markers.
            setSeriaStyle(_analysisChart.Series[seriaTitle]);
            setSeriaType(_analysisChart.Series[seriaTitle]);            
            setSeriaSpecifics(_analysisChart.Series[seriaTitle]);
        }        
        /// <summary>
        /// Returns false if any series already has this name; it scans the whole collection rather
        /// than stopping early.
        /// </summary>
        private bool checkTitleUnique(System.Web.UI.DataVisualization.Charting.SeriesCollection seria, string title, string measure)
        {
            bool returnResult = true;
            foreach (System.Web.UI.DataVisualization.Charting.Series item in seria)
            {
                if (item.Name == title)
                {
                    returnResult = false;
                }
            }
            return returnResult;
        }
        /// <summary>
        /// Same name test as checkTitleUnique with the opposite result, stopping at the first
        /// match.
        /// </summary>
        private bool existsInSeries(string seriaTitle)
        {
            foreach (System.Web.UI.DataVisualization.Charting.Series item in _analysisChart.Series)
            {
                if (item.Name == seriaTitle)
                {
                    return true;
                }
            }
            return false;
        }     
        /// <summary>
        /// Line, spline and fast line series get white circle markers of size 5 with black borders
        /// and 2-pixel lines; other types are left unchanged.
        /// </summary>
        private void setSeriaSpecifics(System.Web.UI.DataVisualization.Charting.Series seria)
        {
            if (seria.ChartType == SeriesChartType.Line || seria.ChartType == SeriesChartType.Spline
                || seria.ChartType == SeriesChartType.FastLine)
            {
                seria.MarkerStyle = MarkerStyle.Circle;
                seria.MarkerSize = 5;
                seria.MarkerColor = Color.White;
                seria.MarkerBorderWidth = 1;
                seria.MarkerBorderColor = Color.Black;
                seria.BorderWidth = 2;
            }
        }
        private void setSeriaType(System.Web.UI.DataVisualization.Charting.Series seria)
        {
            seria.ChartType = ChartType;
        }        
        /// <summary>
        /// Pie and doughnut labels are always white and keep the default border; other types use
        /// ValuesFontColor and a dark blue border at alpha 180.
        /// </summary>
        private void setSeriaStyle(System.Web.UI.DataVisualization.Charting.Series seria)
        {            
            seria.Font = new Font(Font.Name, ValuesFontSize);

            if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
            {
                seria.LabelForeColor = Color.FromName("White");                
            }
            else
            {
                seria.LabelForeColor = ColorTranslator.FromHtml(ValuesFontColor);
            }
            
            if (ChartType == SeriesChartType.Pie || ChartType == SeriesChartType.Doughnut)
            {
                
            }
            else
            {
                seria.BorderColor = Color.FromArgb(180, 26, 59, 105);
            }
        }

        /// <summary>
        /// Returns an empty string when no prefix is registered, so numbers print bare.
        /// </summary>
        private string getCurrencyPrefix(string measureUnique)
        {
            string symbol = string.Empty;
            // The lookup key is the measure unique name with "prefix" appended.
            if (MeasureCurrencySymbols.ContainsKey(measureUnique + "prefix"))
            {
                symbol = MeasureCurrencySymbols[measureUnique + "prefix"];
            }

            return symbol;
        }
        /// <summary>
        /// Escapes for a JavaScript string literal first, then HTML-encodes, matching a quoted
        /// script argument nested in an HTML attribute; null becomes an empty argument.
        /// </summary>
        private static string scriptArg(string value)
        {
            return SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(value ?? string.Empty));
        }
        /// <summary>
        /// Mirror of getCurrencyPrefix using the "postfix" key suffix; empty when none is
        /// registered.
        /// </summary>
        private string getCurrencyPostfix(string measureUnique)
        {
            string symbol = string.Empty;
            if (MeasureCurrencySymbols.ContainsKey(measureUnique + "postfix"))
            {
                symbol = MeasureCurrencySymbols[measureUnique + "postfix"];
            }

            return symbol;
        }

    }
}
