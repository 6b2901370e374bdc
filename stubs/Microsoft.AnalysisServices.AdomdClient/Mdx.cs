// Part of the Analysis Services stand-in (see Server.cs): runs the MDX statement shapes the project
// sends. A cell is the sum of its measure over the fact rows under every coordinate and under the
// members a CREATE SUBCUBE chose on the same connection; a cell without fact values is empty (null).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.AnalysisServices.AdomdClient
{
    internal class MdxStatement
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        readonly AdomdConnection _connection;
        readonly string _text;
        readonly AdomdParameterCollection _parameters;
        OlapCube _cube;

        public MdxStatement(AdomdConnection connection, string text, AdomdParameterCollection parameters)
        {
            if (connection == null || connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            _connection = connection;
            _text = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
            _parameters = parameters;
        }

        /// <summary>
        /// A real Analysis Services server parses the full MDX grammar. This stub recognises only
        /// the few statement shapes matched in this class and answers any other text with this
        /// error.
        /// </summary>
        Exception Unsupported()
        {
            return new AdomdErrorResponseException("Query (1, 1) Parser: The syntax of the statement is not supported: " + _text);
        }

        public void ExecuteNonQuery()
        {
            Match create = Regex.Match(_text, @"^CREATE SUBCUBE \[(.+?)\] AS \((.*)\)$", Options);
            Match refresh = Regex.Match(_text, @"^Refresh cube \[(.+)\]$", Options);
            if (create.Success)
            {
                _cube = _connection.Database.Cube(create.Groups[1].Value);
                List<List<OlapMember>> sets = new List<List<OlapMember>>();
                foreach (Match select in Regex.Matches(create.Groups[2].Value, @"SELECT \( \{(.*?)\} \) ON COLUMNS", Options))
                    sets.Add(EvaluateSet(select.Groups[1].Value).Cast<OlapMember>().ToList());
                _connection.Subcubes[_cube.Name] = sets;
            }
            else if (refresh.Success)
            {
                _connection.Database.Cube(refresh.Groups[1].Value);
            }
            else
            {
                throw Unsupported();
            }
        }

        public CellSet ExecuteCellSet()
        {
            Match select = Regex.Match(_text, @"^Select (NON EMPTY )?\{(.*?)\} on columns ?, ?(NON EMPTY )?\{(.*)\} ON ROWS FROM \[(.+?)\]( Where (.+))?$", Options);
            Match ancestors = Regex.Match(_text, @"^select ancestors\(StrToMember\(@(\w+), ?CONSTRAINED\), ?(\d+)\) on 0 from \[(.+)\]$", Options);
            if (ancestors.Success)
            {
                _cube = _connection.Database.Cube(ancestors.Groups[3].Value);
                AdomdParameter parameter = _parameters.FirstOrDefault(p => p.ParameterName.TrimStart('@') == ancestors.Groups[1].Value);
                if (parameter == null)
                    throw new AdomdErrorResponseException("The parameter @" + ancestors.Groups[1].Value + " has no value.");
                OlapMember member = _cube.Resolve(Convert.ToString(parameter.Value)) as OlapMember;
                if (member == null)
                    throw new AdomdErrorResponseException("The StrToMember function expects a member: " + parameter.Value);
                for (int i = 0; i < int.Parse(ancestors.Groups[2].Value) && member != null; i++)
                    member = member.Parent;
                List<object> set = member == null ? new List<object>() : new List<object> { member };
                return new CellSet(new List<Axis> { AxisOf(set) }, new object[set.Count, 1]);
            }
            if (!select.Success)
                throw Unsupported();
            _cube = _connection.Database.Cube(select.Groups[5].Value);
            List<object> columns = EvaluateSet(select.Groups[2].Value);
            List<object> rows = EvaluateSet(select.Groups[4].Value);
            object slicer = select.Groups[7].Success ? _cube.Resolve(select.Groups[7].Value) : null;
            if (select.Groups[1].Success)
                columns = columns.Where(c => rows.Any(r => Value(c, r, slicer) != null)).ToList();
            if (select.Groups[3].Success)
                rows = rows.Where(r => columns.Any(c => Value(c, r, slicer) != null)).ToList();
            object[,] values = new object[columns.Count, rows.Count];
            for (int c = 0; c < columns.Count; c++)
                for (int r = 0; r < rows.Count; r++)
                    values[c, r] = Value(columns[c], rows[r], slicer);
            return new CellSet(new List<Axis> { AxisOf(columns), AxisOf(rows) }, values);
        }

        /// <summary>The fact rows under the selected members, one column for each RETURN item.</summary>
        public int Drillthrough(DataTable table)
        {
            Match drill = Regex.Match(_text, @"^DRILLTHROUGH MAXROWS (\d+) Select ?\((.*)\) on 0 From \[(.+?)\] RETURN (.+)$", Options);
            if (!drill.Success)
                throw Unsupported();
            _cube = _connection.Database.Cube(drill.Groups[3].Value);
            List<object> coordinates = SplitList(drill.Groups[2].Value).Select(_cube.Resolve).ToList();
            if (coordinates.Any(c => c is OlapLevel))
                throw new AdomdErrorResponseException("Drillthrough needs members, not levels: " + drill.Groups[2].Value);
            List<Func<Dictionary<string, string>, object>> readers = new List<Func<Dictionary<string, string>, object>>();
            foreach (string item in SplitList(drill.Groups[4].Value))
            {
                Match ret = Regex.Match(item.Trim(), @"^\[\$(.+?)\]\.\[(.+?)\] AS \[(.+?)\]$", Options);
                if (!ret.Success)
                    throw Unsupported();
                string dimensionName = ret.Groups[1].Value, attribute = ret.Groups[2].Value;
                if (dimensionName.Equals("Measures", StringComparison.OrdinalIgnoreCase))
                {
                    OlapMeasure measure = (OlapMeasure)_cube.Resolve("[Measures].[" + attribute + "]");
                    table.Columns.Add(ret.Groups[3].Value, typeof(double));
                    readers.Add(fact => (object)FactValue(fact, measure) ?? DBNull.Value);
                }
                else
                {
                    OlapDimension dimension = _cube.Dimensions.FirstOrDefault(d => d.Name.Equals(dimensionName, StringComparison.OrdinalIgnoreCase));
                    if (dimension == null || !dimension.Hierarchies.SelectMany(h => h.Levels).Any(l => l.Name == attribute))
                        throw new AdomdErrorResponseException("The '" + item.Trim() + "' level was not found in the cube '" + _cube.Name + "'.");
                    table.Columns.Add(ret.Groups[3].Value, typeof(string));
                    readers.Add(fact => (object)(string)dimension.Keys[fact[dimension.Name]].Attribute(attribute) ?? DBNull.Value);
                }
            }
            OlapMeasure selected = coordinates.OfType<OlapMeasure>().FirstOrDefault() ?? _cube.Measures[0];
            foreach (var fact in Facts(coordinates).Where(f => FactValue(f, selected) != null).Take(int.Parse(drill.Groups[1].Value)))
                table.Rows.Add(readers.Select(read => read(fact)).ToArray());
            return table.Rows.Count;
        }

        static Axis AxisOf(List<object> set)
        {
            return new Axis(set.Select(item =>
            {
                OlapMember member = item as OlapMember;
                OlapMeasure measure = item as OlapMeasure;
                return member != null ? new Tuple(new Member(member.Name, member.UniqueName, member.Level.UniqueName))
                    : new Tuple(new Member(measure.Name, measure.UniqueName, "[Measures].[MeasuresLevel]"));
            }).ToList());
        }

        /// <summary>Splits a comma list at the commas outside brackets, braces and parentheses.</summary>
        static List<string> SplitList(string text)
        {
            List<string> items = new List<string>();
            int depth = 0, start = 0;
            bool inName = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inName)
                {
                    if (c == ']' && i + 1 < text.Length && text[i + 1] == ']') i++;
                    else if (c == ']') inName = false;
                }
                else if (c == '[') inName = true;
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') depth--;
                else if (depth == 0 && c == ',')
                {
                    items.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            items.Add(text.Substring(start));
            return items.Where(i => i.Trim().Length > 0).ToList();
        }

        /// <summary>A set of members and measures: names, levels (their members), ORDER and TOPCOUNT.</summary>
        List<object> EvaluateSet(string text)
        {
            text = text.Trim();
            if (text.StartsWith("{") && text.EndsWith("}") && SplitList(text).Count == 1)
                return EvaluateSet(text.Substring(1, text.Length - 2));
            Match function = Regex.Match(text, @"^(ORDER|TOPCOUNT) ?\((.*)\)$", Options);
            if (function.Success)
            {
                List<string> args = SplitList(function.Groups[2].Value);
                List<object> set = EvaluateSet(args[0]);
                // Unlike MDX TOPCOUNT, which orders the set by its numeric expression from highest
                // down before taking the count, this stub takes the first count items in their
                // present order and ignores any third argument.
                if (function.Groups[1].Value.Equals("TOPCOUNT", StringComparison.OrdinalIgnoreCase))
                    return set.Take(int.Parse(args[1].Trim())).ToList();
                List<object> tuple = SplitList(args[1].Trim().TrimStart('(').TrimEnd(')')).Select(_cube.Resolve).ToList();
                Func<object, double> key = item => Value(item, tuple.ToArray()) ?? 0;
                // In MDX, DESC also sorts descending, within the hierarchy. Here every option
                // other than BDESC sorts ascending, and no option keeps hierarchy order; empty
                // values sort as 0.
                return args[2].Trim().Equals("Bdesc", StringComparison.OrdinalIgnoreCase) ? set.OrderByDescending(key).ToList() : set.OrderBy(key).ToList();
            }
            List<object> result = new List<object>();
            foreach (string name in SplitList(text))
            {
                object found = _cube.Resolve(name);
                OlapLevel level = found as OlapLevel;
                if (level != null)
                    result.AddRange(level.Members);
                else
                    result.Add(found);
            }
            return result;
        }

        IEnumerable<Dictionary<string, string>> Facts(IEnumerable<object> coordinates)
        {
            List<List<OlapMember>> subcube;
            _connection.Subcubes.TryGetValue(_cube.Name, out subcube);
            List<OlapMember> members = coordinates.OfType<OlapMember>().ToList();
            return _cube.Facts.Where(f => members.All(m => m.Covers(f)) && (subcube == null || subcube.All(set => set.Any(m => m.Covers(f)))));
        }

        static double? FactValue(Dictionary<string, string> fact, OlapMeasure measure)
        {
            string text;
            return fact.TryGetValue(measure.Column, out text) ? double.Parse(text, CultureInfo.InvariantCulture) : (double?)null;
        }

        double? Value(object first, params object[] others)
        {
            List<object> coordinates = new List<object> { first };
            coordinates.AddRange(others.Where(o => o != null));
            OlapMeasure measure = coordinates.OfType<OlapMeasure>().FirstOrDefault() ?? _cube.Measures[0];
            // Every measure aggregates by sum here, while a real cube measure can also count, take
            // a minimum or maximum, or count distinct values.
            double? sum = null;
            foreach (var fact in Facts(coordinates))
            {
                double? value = FactValue(fact, measure);
                if (value != null)
                    sum = (sum ?? 0) + value;
            }
            return sum;
        }
    }
}
