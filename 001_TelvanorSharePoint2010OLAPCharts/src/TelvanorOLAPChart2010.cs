/*
 * Renders a SharePoint web part as a single iframe pointing at ChartAnalysis.aspx under
 * /_layouts/DalteLor, and carries every shared chart setting in that frame's query string. Render
 * builds the query through AddParameter, which skips empty values. It also uses WithDefault, which
 * swaps an empty server, database, cube, palette, theme or font setting for an appSettings value.
 * Booleans travel only when true and the two counts only when positive, so the page sees an absent
 * key rather than false or zero. The frame's size, its id and a license value are appended near
 * the end.
 */
using System;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Telvanor.SharePoint2010.OLAPCharts
{
    /// <summary>
    /// The OLAP chart web part: a frame of ChartAnalysis.aspx whose query carries the saved settings.
    /// A setting left empty takes its default from the Telvanor_Default_* keys of web.config.
    /// </summary>
    public class TelvanorOLAPChart2010 : WebPart
    {
        /// <summary>
        /// Every setting is shared personalization, so one value serves all users of the page. None
        /// is checked here, and each string goes into the frame URL as given, after URL encoding.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public string Server { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string CubeName { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string OLAPDatabase { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string SeriesLevelUnique { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string CategoryLevelUnique { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string SeriesLevelTitle { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string CategoryLevelTitle { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string MeasureUnique { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string MeasureTitle { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string ChartType { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string ChartColorPallete { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string PieDetails { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string ChartTheme { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string FontName { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string FontSize { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string FontColor { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string LegendOptions { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string SortSeriesLevelUnique { get; set; }
        /// <summary>
        /// The boolean settings are sent only when true, so false and never-set look the same to
        /// ChartAnalysis.aspx.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public bool EnableSorting { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool AscSorting { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool Enable3D { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool ShowValues { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool HideFilters { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool HideCategoryTitle { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool HideEmpty { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool HideMeasureTitle { get; set; }
        /// <summary>
        /// ShowTop and Caching are sent only when above zero; zero or a negative value leaves the
        /// key out.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public int ShowTop { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string DrillthroughMembers { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string Filters { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public int Caching { get; set; }

        /// <summary>
        /// Appends &amp;name=value with the value URL-encoded, and nothing at all for a null or
        /// empty value. For example, name FontName and value "Segoe UI" add &amp;FontName=Segoe+UI.
        /// The name is appended as given, so it must need no encoding.
        /// </summary>
        static void AddParameter(StringBuilder query, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                query.Append("&" + name + "=" + HttpUtility.UrlEncode(value));
            }
        }

        /// <summary>
        /// An empty or null setting takes the appSettings entry under defaultKey. When that key is
        /// missing the indexer gives null, so AddParameter then leaves the parameter out.
        /// </summary>
        static string WithDefault(string value, string defaultKey)
        {
            return string.IsNullOrEmpty(value) ? ConfigurationManager.AppSettings[defaultKey] : value;
        }

        /// <summary>
        /// Writes the chart frame itself: the web part has no other output.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // ClientID is unique on the page, so two chart web parts on one page get distinct
            // frame ids and names. The same id is also passed to the page as ClientControlID.
            string frameId = this.ClientID + "_ChartFrame";
            // RunAnalysis=1 opens the query without a leading ampersand, so every later parameter
            // can be appended with one.
            StringBuilder query = new StringBuilder("RunAnalysis=1");
            AddParameter(query, "Server", WithDefault(Server, "Telvanor_Default_Server"));
            AddParameter(query, "OLAPDatabase", WithDefault(OLAPDatabase, "Telvanor_Default_OLAPDatabase"));
            AddParameter(query, "CubeName", WithDefault(CubeName, "Telvanor_Default_CubeName"));
            AddParameter(query, "CategoryLevelUnique", CategoryLevelUnique);
            AddParameter(query, "SeriesLevelUnique", SeriesLevelUnique);
            AddParameter(query, "MeasureUnique", MeasureUnique);
            AddParameter(query, "MeasureTitle", MeasureTitle);
            AddParameter(query, "ChartType", ChartType);
            AddParameter(query, "ChartColorPallete", WithDefault(ChartColorPallete, "Telvanor_Default_ChartColorPallete"));
            AddParameter(query, "ChartTheme", WithDefault(ChartTheme, "Telvanor_Default_ChartTheme"));
            AddParameter(query, "PieDetails", PieDetails);
            AddParameter(query, "FontName", WithDefault(FontName, "Telvanor_Default_FontName"));
            AddParameter(query, "FontSize", WithDefault(FontSize, "Telvanor_Default_FontSize"));
            AddParameter(query, "FontColor", WithDefault(FontColor, "Telvanor_Default_FontColor"));
            AddParameter(query, "LegendOptions", LegendOptions);
            AddParameter(query, "SortSeriesLevelUnique", SortSeriesLevelUnique);
            AddParameter(query, "EnableSorting", EnableSorting ? "true" : null);
            AddParameter(query, "AscSorting", AscSorting ? "true" : null);
            AddParameter(query, "Enable3D", Enable3D ? "true" : null);
            AddParameter(query, "ShowValues", ShowValues ? "true" : null);
            AddParameter(query, "HideFilters", HideFilters ? "true" : null);
            AddParameter(query, "HideCategoryTitle", HideCategoryTitle ? "true" : null);
            AddParameter(query, "HideEmpty", HideEmpty ? "true" : null);
            AddParameter(query, "HideMeasureTitle", HideMeasureTitle ? "true" : null);
            AddParameter(query, "ShowTop", ShowTop > 0 ? ShowTop.ToString() : null);
            AddParameter(query, "Caching", Caching > 0 ? Caching.ToString() : null);
            AddParameter(query, "Filters", Filters);
            AddParameter(query, "DrillthroughMembers", DrillthroughMembers);
            // Height and Width are sent only when set. The cast drops any fraction and ignores the
            // unit type, so 250.7px gives 250 and 50% gives 50.
            AddParameter(query, "ChartHeight", Height.IsEmpty ? null : ((int)Height.Value).ToString());
            AddParameter(query, "ChartWidth", Width.IsEmpty ? null : ((int)Width.Value).ToString());
            AddParameter(query, "ClientControlID", frameId);
            // Unlike the parameters above, License is always appended, even when empty: a null
            // from IsLicensed becomes an empty License= key.
            query.Append("&License=" + HttpUtility.UrlEncode(Licensing.IsLicensed() ?? string.Empty));

            // The query is HTML-attribute-encoded after URL encoding, so its ampersands become
            // &amp; in the markup and the browser restores them when it reads src. An unset Width
            // or Height falls back to 300 by 150 for the frame, while no ChartWidth or ChartHeight
            // is sent to the page.
            writer.Write("<iframe id=\"" + frameId + "\" name=\"" + frameId + "\" src=\"/_layouts/DalteLor/ChartAnalysis.aspx?"
                + HttpUtility.HtmlAttributeEncode(query.ToString()) + "\" width=\"" + (Width.IsEmpty ? "300" : ((int)Width.Value).ToString())
                + "\" height=\"" + (Height.IsEmpty ? "150" : ((int)Height.Value).ToString()) + "\" frameborder=\"0\" scrolling=\"no\"></iframe>");
        }
    }
}
