// Stand-in for the ASP.NET chart control's types (System.Web.UI.DataVisualization.Charting), not
// Microsoft's control: only the members the project calls. The enums keep the control's numbers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        Point = 0, FastPoint = 1, Bubble = 2, Line = 3, Spline = 4, StepLine = 5, FastLine = 6, Bar = 7, StackedBar = 8,
        StackedBar100 = 9, Column = 10, StackedColumn = 11, StackedColumn100 = 12, Area = 13, SplineArea = 14,
        StackedArea = 15, StackedArea100 = 16, Pie = 17, Doughnut = 18
    }

    public enum ChartColorPalette
    {
        None = 0, Bright = 1, Grayscale = 2, Excel = 3, Light = 4, Pastel = 5, EarthTones = 6, SemiTransparent = 7,
        Berry = 8, Chocolate = 9, Fire = 10, SeaGreen = 11, BrightPastel = 12
    }

    public enum AntiAliasingStyles { None = 0, Text = 1, Graphics = 2, All = 3 }
    public enum TextAntiAliasingQuality { Normal = 0, High = 1, SystemDefault = 2 }
    [Flags]
    public enum LabelAutoFitStyles
    {
        None = 0, IncreaseFont = 1, DecreaseFont = 2, StaggeredLabels = 4, LabelsAngleStep30 = 8, LabelsAngleStep45 = 16,
        LabelsAngleStep90 = 32, WordWrap = 64
    }
    public enum GradientStyle { None = 0, LeftRight = 1, TopBottom = 2, Center = 3, DiagonalLeft = 4, DiagonalRight = 5, HorizontalCenter = 6, VerticalCenter = 7 }
    public enum LightStyle { None = 0, Simplistic = 1, Realistic = 2 }
    public enum Docking { Top = 0, Right = 1, Bottom = 2, Left = 3 }
    public enum ChartDashStyle { NotSet = 0, Dash = 1, DashDot = 2, DashDotDot = 3, Dot = 4, Solid = 5 }
    public enum MarkerStyle { None = 0, Square = 1, Circle = 2, Diamond = 3, Triangle = 4, Cross = 5, Star4 = 6, Star5 = 7, Star6 = 8, Star10 = 9 }

    public class ChartPaintEventArgs : EventArgs
    {
    }

    public class CustomizeLegendEventArgs : EventArgs
    {
    }

    public class LabelStyle
    {
        public string Format { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
    }

    public class Grid
    {
        public Color LineColor { get; set; }
    }

    public class Axis
    {
        public Axis()
        {
            LabelStyle = new LabelStyle();
            // The axis line and major grid default to Gray and LightGray here, while the real
            // control's defaults for both are black.
            MajorGrid = new Grid { LineColor = Color.LightGray };
            LineColor = Color.Gray;
            Maximum = double.NaN;
        }

        public double Maximum { get; set; }
        public LabelStyle LabelStyle { get; private set; }
        public Color TitleForeColor { get; set; }
        public Font TitleFont { get; set; }
        public double Interval { get; set; }
        public bool IsLabelAutoFit { get; set; }
        public LabelAutoFitStyles LabelAutoFitStyle { get; set; }
        public string ToolTip { get; set; }
        public string Title { get; set; }
        public Grid MajorGrid { get; private set; }
        public Color LineColor { get; set; }
        public bool IsMarginVisible { get; set; }
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }
        public LightStyle LightStyle { get; set; }
        public int Rotation { get; set; }
        public int Inclination { get; set; }
        public int Perspective { get; set; }
    }

    public class ChartArea
    {
        /// <summary>
        /// Only ChartAreaCollection.Add(string) sets this. An area passed to the inherited
        /// Add(ChartArea) keeps null, so RecalculateAxesScale, which Render calls for every area,
        /// throws a NullReferenceException; the real collection accepts areas added either way.
        /// </summary>
        internal Chart Chart;

        public ChartArea()
        {
            AxisX = new Axis();
            AxisY = new Axis();
            Area3DStyle = new ChartArea3DStyle();
        }

        public string Name { get; set; }
        public string AlignWithChartArea { get; set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Color BackColor { get; set; }
        public Color BackSecondaryColor { get; set; }
        public GradientStyle BackGradientStyle { get; set; }
        public ChartArea3DStyle Area3DStyle { get; private set; }

        /// <summary>Sets the Y axis maximum to a round value above this area's largest point.</summary>
        public void RecalculateAxesScale()
        {
            double max = Chart.Series.Where(s => s.ChartArea == Name || s.ChartArea == null)
                .SelectMany(s => s.Points).Select(p => p.YValue).DefaultIfEmpty(0).Max();
            double step = max <= 0 ? 1 : Math.Pow(10, Math.Floor(Math.Log10(max)));
            AxisY.Maximum = Math.Ceiling(max / step) * step;
            if (AxisY.Maximum <= max)
                AxisY.Maximum += step;
        }
    }

    public class ChartAreaCollection : List<ChartArea>
    {
        readonly Chart _chart;

        internal ChartAreaCollection(Chart chart)
        {
            _chart = chart;
        }

        public ChartArea Add(string name)
        {
            ChartArea area = new ChartArea { Name = name, Chart = _chart };
            Add(area);
            return area;
        }
    }

    public class Title
    {
        public string Text { get; set; }
        public ContentAlignment Alignment { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public string DockedToChartArea { get; set; }
    }

    public class Legend
    {
        public Legend(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public string Title { get; set; }
        public Color BackColor { get; set; }
        /// <summary>
        /// Without a setting, Docking is Top here, the enum's zero value; the real legend docks to
        /// the right by default.
        /// </summary>
        public Docking Docking { get; set; }
        public StringAlignment Alignment { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public Font Font { get; set; }
        public Font TitleFont { get; set; }
        public Color ForeColor { get; set; }
        public Color TitleForeColor { get; set; }
    }

    public class DataPoint
    {
        public double YValue { get; set; }
        public string AxisLabel { get; set; }
        public string Label { get; set; }
        public string LegendText { get; set; }
        public string LabelToolTip { get; set; }
        public string ToolTip { get; set; }
        public string MapAreaAttributes { get; set; }
    }

    public class DataPointCollection : List<DataPoint>
    {
        public int AddY(double yValue)
        {
            Add(new DataPoint { YValue = yValue });
            return Count - 1;
        }
    }

    public class Series
    {
        readonly Dictionary<string, string> _custom = new Dictionary<string, string>();

        public Series(string name)
        {
            Name = name;
            Points = new DataPointCollection();
            ChartType = SeriesChartType.Column;
        }

        public string Name { get; private set; }
        public string ToolTip { get; set; }
        public string LegendMapAreaAttributes { get; set; }
        public string ChartArea { get; set; }
        public SeriesChartType ChartType { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; }
        public Color MarkerColor { get; set; }
        public int MarkerBorderWidth { get; set; }
        public Color MarkerBorderColor { get; set; }
        public int BorderWidth { get; set; }
        public Font Font { get; set; }
        public Color LabelForeColor { get; set; }
        public Color BorderColor { get; set; }
        public Color Color { get; set; }
        public DataPointCollection Points { get; private set; }

        /// <summary>A custom attribute such as PieLabelStyle or DoughnutRadius.</summary>
        public string this[string name]
        {
            get { string value; return _custom.TryGetValue(name, out value) ? value : null; }
            set { _custom[name] = value; }
        }
    }

    public class SeriesCollection : List<Series>
    {
        public Series Add(string name)
        {
            Series series = new Series(name);
            Add(series);
            return series;
        }

        public Series this[string name]
        {
            get
            {
                Series series = this.FirstOrDefault(s => s.Name == name);
                if (series == null)
                    throw new ArgumentException("A chart element with the name '" + name + "' could not be found in the 'SeriesCollection'.");
                return series;
            }
        }
    }
}
