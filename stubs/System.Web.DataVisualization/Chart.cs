// Stand-in for the ASP.NET chart control (System.Web.UI.DataVisualization.Charting.Chart), not
// Microsoft's renderer: it draws the chart as one inline SVG element. 3D and gradients are not drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;

namespace System.Web.UI.DataVisualization.Charting
{
    public class Chart : WebControl
    {
        static readonly Dictionary<ChartColorPalette, string[]> Palettes = new Dictionary<ChartColorPalette, string[]>
        {
            { ChartColorPalette.None, new[] { "#4169E1" } },
            { ChartColorPalette.Bright, new[] { "#008000", "#0000FF", "#800080", "#00FF00", "#FF00FF", "#008080", "#FFFF00", "#808080" } },
            { ChartColorPalette.Grayscale, new[] { "#C8C8C8", "#BDBDBD", "#B2B2B2", "#A7A7A7", "#9C9C9C", "#919191", "#868686" } },
            { ChartColorPalette.Excel, new[] { "#9999FF", "#993366", "#FFFFCC", "#CCFFFF", "#660066", "#FF8080", "#0066CC" } },
            { ChartColorPalette.Light, new[] { "#E6E6FA", "#FFF0F5", "#FFDAB9", "#FFFACD", "#FFE4E1", "#F0FFF0", "#F0F8FF" } },
            { ChartColorPalette.Pastel, new[] { "#87CEEB", "#32CD32", "#BA55D3", "#F08080", "#4682B4", "#9ACD32", "#40E0D0" } },
            { ChartColorPalette.EarthTones, new[] { "#FF8000", "#B8860B", "#C04000", "#6B8E23", "#CD853F", "#C0C000", "#228B22" } },
            { ChartColorPalette.SemiTransparent, new[] { "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#00FFFF", "#FF00FF", "#AA7814" } },
            { ChartColorPalette.Berry, new[] { "#8A2BE2", "#BA55D3", "#4169E1", "#C71585", "#0000FF", "#8A2BE2", "#DA70D6" } },
            { ChartColorPalette.Chocolate, new[] { "#A0522D", "#D2691E", "#8B0000", "#CD853F", "#A52A2A", "#F4A460", "#8B4513" } },
            { ChartColorPalette.Fire, new[] { "#FFD700", "#FF0000", "#FF1493", "#DC143C", "#FF8C00", "#FF00FF", "#FFFF00" } },
            { ChartColorPalette.SeaGreen, new[] { "#2E8B57", "#66CDAA", "#4682B4", "#008B8B", "#5F9EA0", "#3CB371", "#48D1CC" } },
            { ChartColorPalette.BrightPastel, new[] { "#418CF0", "#FCB441", "#E0400A", "#056492", "#BFBFBF", "#1A3B69", "#FFE382" } }
        };

        public Chart()
        {
            ChartAreas = new ChartAreaCollection(this);
            Titles = new List<Title>();
            Legends = new List<Legend>();
            Series = new SeriesCollection();
            Palette = ChartColorPalette.BrightPastel;
        }

        public ChartColorPalette Palette { get; set; }
        /// <summary>
        /// AntiAliasing and TextAntiAliasingQuality are only stored and never read when drawing,
        /// whereas the real control applies them to its output.
        /// </summary>
        public AntiAliasingStyles AntiAliasing { get; set; }
        public TextAntiAliasingQuality TextAntiAliasingQuality { get; set; }
        public ChartAreaCollection ChartAreas { get; private set; }
        public List<Title> Titles { get; private set; }
        public List<Legend> Legends { get; private set; }
        public SeriesCollection Series { get; private set; }

        public event EventHandler Customize;
        /// <summary>
        /// PrePaint is raised once per render, after Customize, with empty arguments; the real
        /// control raises it for each chart element and passes that element and its graphics in the
        /// arguments.
        /// </summary>
        public event EventHandler<ChartPaintEventArgs> PrePaint;

        static bool IsPie(SeriesChartType type)
        {
            return type == SeriesChartType.Pie || type == SeriesChartType.Doughnut;
        }

        Color PaletteColor(int index)
        {
            string[] colors = Palettes[Palette];
            return ColorTranslator.FromHtml(colors[index % colors.Length]);
        }

        /// <summary>Gives every series without a colour its palette colour.</summary>
        public void ApplyPaletteColors()
        {
            for (int i = 0; i < Series.Count; i++)
            {
                if (Series[i].Color.IsEmpty)
                    Series[i].Color = PaletteColor(i);
            }
        }

        static string Css(Color color)
        {
            return color.IsEmpty ? "none" : "rgba(" + color.R + "," + color.G + "," + color.B + "," + (color.A / 255.0).ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }

        static string Num(double value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        static string Enc(string text)
        {
            return HttpUtility.HtmlEncode(text ?? string.Empty);
        }

        static string Text(double x, double y, string text, Color color, string anchor, Font font)
        {
            return "<text x=\"" + Num(x) + "\" y=\"" + Num(y) + "\" text-anchor=\"" + anchor + "\" fill=\"" + Css(color.IsEmpty ? Color.Black : color)
                + "\" font-family=\"" + Enc(font == null ? "Verdana" : font.Name) + "\" font-size=\"" + Num(font == null ? 9 : font.SizeInPoints) + "pt\">" + Enc(text) + "</text>";
        }

        static string Shape(string element, string geometry, Color fill, string attributes, string toolTip)
        {
            return "<" + element + " " + geometry + " fill=\"" + Css(fill) + "\"" + (string.IsNullOrEmpty(attributes) ? "" : " " + attributes) + ">"
                + (string.IsNullOrEmpty(toolTip) ? "" : "<title>" + Enc(toolTip) + "</title>") + "</" + element + ">";
        }

        /// <summary>A point label with the chart keywords replaced: #VALY, #PERCENT{P1}.</summary>
        static string Keywords(string text, DataPoint point, double total)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string percent = (total == 0 ? 0 : point.YValue / total).ToString("P1", CultureInfo.CurrentCulture);
            return text.Replace("#VALY", point.YValue.ToString(CultureInfo.CurrentCulture)).Replace("#PERCENT{P1}", percent).Replace("#PERCENT", percent);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (ChartArea area in ChartAreas)
                area.RecalculateAxesScale();
            if (Customize != null)
                Customize(this, EventArgs.Empty);
            if (PrePaint != null)
                PrePaint(this, new ChartPaintEventArgs());

            double width = Width.IsEmpty ? 300 : Width.Value, height = Height.IsEmpty ? 300 : Height.Value;
            StringBuilder svg = new StringBuilder();
            svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + Num(width) + "\" height=\"" + Num(height) + "\"");
            foreach (string key in Attributes.Keys)
                svg.Append(" " + key + "=\"" + HttpUtility.HtmlAttributeEncode(Attributes[key]) + "\"");
            svg.Append("><rect width=\"100%\" height=\"100%\" fill=\"" + Css(BackColor.IsEmpty ? Color.White : BackColor) + "\" />");

            double top = 5, bottom = height - 5, left = 5, right = width - 5;
            foreach (Title title in Titles)
            {
                svg.Append(Text(title.Alignment == ContentAlignment.TopLeft ? left : width / 2, top + 12, title.Text, title.ForeColor,
                    title.Alignment == ContentAlignment.TopLeft ? "start" : "middle", title.Font));
                top += 20;
            }

            bool pie = Series.Count > 0 && IsPie(Series[0].ChartType);
            foreach (Legend legend in Legends)
            {
                var entries = pie
                    ? Series[0].Points.Select((p, i) => new { Text = p.LegendText ?? p.AxisLabel, Color = PaletteColor(i), Attributes = (string)null })
                    : Series.Select(s => new { Text = s.Name, Color = s.Color, Attributes = s.LegendMapAreaAttributes });
                bool vertical = legend.Docking == Docking.Left || legend.Docking == Docking.Right;
                double x = legend.Docking == Docking.Right ? right - 110 : left, y = legend.Docking == Docking.Bottom ? bottom - 18 : top;
                svg.Append("<g class=\"legend\">" + Text(x, y + 10, legend.Title, legend.TitleForeColor, "start", legend.TitleFont));
                double ex = x + (vertical ? 0 : 8 + 7 * (legend.Title ?? "").Length), ey = y + (vertical ? 16 : 0);
                foreach (var entry in entries)
                {
                    // LegendMapAreaAttributes here, and MapAreaAttributes on points, are copied
                    // raw onto SVG groups and shapes, while the real control writes them into the
                    // area tags of its image map.
                    svg.Append("<g" + (string.IsNullOrEmpty(entry.Attributes) ? "" : " " + entry.Attributes) + "><rect x=\"" + Num(ex) + "\" y=\"" + Num(ey + 2)
                        + "\" width=\"10\" height=\"10\" fill=\"" + Css(entry.Color) + "\" />" + Text(ex + 14, ey + 11, entry.Text, legend.ForeColor, "start", legend.Font) + "</g>");
                    if (vertical) ey += 16; else ex += 24 + 7 * (entry.Text ?? "").Length;
                }
                svg.Append("</g>");
                if (legend.Docking == Docking.Top) top += 20;
                else if (legend.Docking == Docking.Bottom) bottom -= 20;
                else if (legend.Docking == Docking.Left) left += 115;
                else right -= 115;
            }

            // Only the first chart area is drawn, and a pie or doughnut first series turns that
            // area into a single pie; the real control draws every area.
            foreach (ChartArea area in ChartAreas.Take(1))
            {
                List<Series> series = Series.Where(s => s.ChartArea == area.Name || s.ChartArea == null).ToList();
                if (pie)
                    DrawPie(svg, series[0], left, top, right, bottom);
                else
                    DrawAxes(svg, area, series, left, top, right, bottom);
            }
            svg.Append("</svg>");
            writer.Write(svg.ToString());
        }

        void DrawPie(StringBuilder svg, Series series, double left, double top, double right, double bottom)
        {
            double cx = (left + right) / 2, cy = (top + bottom) / 2, r = Math.Max(10, Math.Min(right - left, bottom - top) / 2 - 5);
            double inner = series.ChartType == SeriesChartType.Doughnut ? r * (double.Parse(series["DoughnutRadius"] ?? "60", CultureInfo.InvariantCulture) / 100) : 0;
            double total = series.Points.Sum(p => Math.Max(0, p.YValue)), angle = -Math.PI / 2;
            for (int i = 0; i < series.Points.Count; i++)
            {
                DataPoint point = series.Points[i];
                double sweep = total == 0 ? 0 : 2 * Math.PI * Math.Max(0, point.YValue) / total, end = angle + Math.Min(sweep, 2 * Math.PI - 0.0001);
                string large = sweep > Math.PI ? "1" : "0";
                string path = "d=\"M" + Num(cx + r * Math.Cos(angle)) + "," + Num(cy + r * Math.Sin(angle)) + " A" + Num(r) + "," + Num(r) + " 0 " + large + " 1 "
                    + Num(cx + r * Math.Cos(end)) + "," + Num(cy + r * Math.Sin(end)) + " L" + Num(cx + inner * Math.Cos(end)) + "," + Num(cy + inner * Math.Sin(end))
                    + (inner > 0 ? " A" + Num(inner) + "," + Num(inner) + " 0 " + large + " 0 " + Num(cx + inner * Math.Cos(angle)) + "," + Num(cy + inner * Math.Sin(angle)) : "") + " Z\"";
                svg.Append(Shape("path", path, PaletteColor(i), point.MapAreaAttributes, Keywords(point.ToolTip ?? series.ToolTip, point, total)));
                string label = Keywords(point.Label, point, total);
                if (!string.IsNullOrWhiteSpace(label))
                {
                    double middle = angle + sweep / 2, at = (r + inner) / 2 + (inner > 0 ? 0 : r / 6);
                    svg.Append(Text(cx + at * Math.Cos(middle), cy + at * Math.Sin(middle), label, series.LabelForeColor, "middle", series.Font));
                }
                angle += sweep;
            }
        }

        void DrawAxes(StringBuilder svg, ChartArea area, List<Series> series, double left, double top, double right, double bottom)
        {
            double plotLeft = left + 50, plotBottom = bottom - (string.IsNullOrEmpty(area.AxisX.Title) ? 20 : 36), plotTop = top + 5, plotRight = right - 5;
            svg.Append("<rect x=\"" + Num(plotLeft) + "\" y=\"" + Num(plotTop) + "\" width=\"" + Num(Math.Max(0, plotRight - plotLeft)) + "\" height=\""
                + Num(Math.Max(0, plotBottom - plotTop)) + "\" fill=\"" + Css(area.BackColor.IsEmpty ? Color.White : area.BackColor) + "\" />");
            double max = double.IsNaN(area.AxisY.Maximum) || area.AxisY.Maximum <= 0 ? 1 : area.AxisY.Maximum;
            for (int tick = 0; tick <= 4; tick++)
            {
                double value = max * tick / 4, y = plotBottom - (plotBottom - plotTop) * tick / 4;
                string format = area.AxisY.LabelStyle.Format;
                string label = string.IsNullOrEmpty(format) ? value.ToString("#,0.##", CultureInfo.CurrentCulture)
                    : format.Contains("{") ? string.Format(CultureInfo.CurrentCulture, format, value) : value.ToString(format, CultureInfo.CurrentCulture);
                svg.Append("<line x1=\"" + Num(plotLeft) + "\" y1=\"" + Num(y) + "\" x2=\"" + Num(plotRight) + "\" y2=\"" + Num(y) + "\" stroke=\"" + Css(area.AxisY.MajorGrid.LineColor) + "\" />");
                svg.Append(Text(plotLeft - 4, y + 4, label, area.AxisY.LabelStyle.ForeColor, "end", area.AxisY.LabelStyle.Font));
            }
            svg.Append("<line x1=\"" + Num(plotLeft) + "\" y1=\"" + Num(plotBottom) + "\" x2=\"" + Num(plotRight) + "\" y2=\"" + Num(plotBottom) + "\" stroke=\"" + Css(area.AxisX.LineColor) + "\" />");
            svg.Append("<line x1=\"" + Num(plotLeft) + "\" y1=\"" + Num(plotTop) + "\" x2=\"" + Num(plotLeft) + "\" y2=\"" + Num(plotBottom) + "\" stroke=\"" + Css(area.AxisY.LineColor) + "\" />");
            if (!string.IsNullOrEmpty(area.AxisX.Title))
                svg.Append(Text((plotLeft + plotRight) / 2, bottom - 4, area.AxisX.Title, area.AxisX.TitleForeColor, "middle", area.AxisX.TitleFont));

            int count = series.Select(s => s.Points.Count).DefaultIfEmpty(0).Max();
            double slot = count == 0 ? 0 : (plotRight - plotLeft) / count;
            // An Interval of 0, which the real control treats as automatic, labels every point
            // here.
            int interval = Math.Max(1, (int)area.AxisX.Interval);
            Series first = series.FirstOrDefault(s => s.Points.Count == count);
            for (int i = 0; i < count; i += interval)
                svg.Append(Text(plotLeft + slot * (i + 0.5), plotBottom + 14, first.Points[i].AxisLabel, area.AxisX.LabelStyle.ForeColor, "middle", area.AxisX.LabelStyle.Font));

            // The Y axis always starts at 0, so values below zero sit on the zero line and values
            // above Maximum at the top; the real control extends its automatic scale to show
            // negative values.
            Func<double, double> yOf = v => plotBottom - (plotBottom - plotTop) * Math.Max(0, Math.Min(v, max)) / max;
            for (int s = 0; s < series.Count; s++)
            {
                Series current = series[s];
                // Bar is drawn as upright columns and the stacked types side by side, whereas the
                // real control draws bars horizontally and stacks stacked series; spline types get
                // straight segments here.
                bool columns = current.ChartType == SeriesChartType.Column || current.ChartType == SeriesChartType.Bar
                    || current.ChartType == SeriesChartType.StackedColumn || current.ChartType == SeriesChartType.StackedBar;
                List<string> line = new List<string>();
                for (int i = 0; i < current.Points.Count; i++)
                {
                    DataPoint point = current.Points[i];
                    double x = plotLeft + slot * (i + 0.5), y = yOf(point.YValue);
                    string toolTip = Keywords(point.ToolTip ?? current.ToolTip, point, 0);
                    if (columns)
                    {
                        double w = slot * 0.8 / series.Count, x0 = plotLeft + slot * (i + 0.1) + w * s;
                        svg.Append(Shape("rect", "x=\"" + Num(x0) + "\" y=\"" + Num(y) + "\" width=\"" + Num(w) + "\" height=\"" + Num(plotBottom - y) + "\" stroke=\""
                            + Css(current.BorderColor) + "\"", current.Color, point.MapAreaAttributes, toolTip));
                        x = x0 + w / 2;
                    }
                    else
                    {
                        line.Add(Num(x) + "," + Num(y));
                        svg.Append(Shape("circle", "cx=\"" + Num(x) + "\" cy=\"" + Num(y) + "\" r=\"" + Math.Max(3, current.MarkerSize) + "\" stroke=\""
                            + Css(current.Color) + "\"", current.MarkerStyle == MarkerStyle.None ? current.Color : current.MarkerColor, point.MapAreaAttributes, toolTip));
                    }
                    if (!string.IsNullOrWhiteSpace(point.Label))
                        svg.Append(Text(x, y - 3, Keywords(point.Label, point, 0), current.LabelForeColor, "middle", current.Font));
                }
                if (line.Count > 0)
                {
                    bool areaType = current.ChartType == SeriesChartType.Area || current.ChartType == SeriesChartType.SplineArea
                        || current.ChartType == SeriesChartType.StackedArea || current.ChartType == SeriesChartType.StackedArea100;
                    svg.Append(areaType
                        ? "<polygon points=\"" + Num(plotLeft + slot / 2) + "," + Num(plotBottom) + " " + string.Join(" ", line) + " " + Num(plotLeft + slot * (line.Count - 0.5)) + "," + Num(plotBottom) + "\" fill=\"" + Css(current.Color) + "\" fill-opacity=\"0.6\" />"
                        : "<polyline points=\"" + string.Join(" ", line) + "\" fill=\"none\" stroke=\"" + Css(current.Color) + "\" stroke-width=\"" + Math.Max(1, current.BorderWidth) + "\" />");
                }
            }
        }
    }
}
