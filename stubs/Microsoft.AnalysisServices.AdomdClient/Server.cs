// Stand-in for an Analysis Services server, not Microsoft's: an OLAP database is one XML file of
// cubes (measures, dimensions with their key rows, hierarchies, fact rows). It answers the schema
// rowsets and the few MDX statement shapes the project sends, computing every cell from the facts.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    internal class OlapMeasure
    {
        public string Name, UniqueName, Group, Format, Column;
        public int DataType;
    }

    internal class OlapDimension
    {
        public string Name, UniqueName;
        public int Type;
        public Dictionary<string, XElement> Keys = new Dictionary<string, XElement>();
        public List<OlapHierarchy> Hierarchies = new List<OlapHierarchy>();
    }

    internal class OlapHierarchy
    {
        public OlapDimension Dimension;
        public string Name, UniqueName, Folder;
        public int Origin;
        public List<OlapLevel> Levels = new List<OlapLevel>();
    }

    internal class OlapLevel
    {
        public OlapHierarchy Hierarchy;
        public string Name, UniqueName;
        public int Number;
        public List<OlapMember> Members = new List<OlapMember>();
    }

    internal class OlapMember
    {
        public OlapLevel Level;
        public OlapMember Parent;
        public string Name, UniqueName;
        public List<OlapMember> Children = new List<OlapMember>();

        /// <summary>Whether a fact row lies under this member (the All member covers every row).</summary>
        public bool Covers(Dictionary<string, string> fact)
        {
            if (Level.Number == 0)
                return true;
            OlapDimension dimension = Level.Hierarchy.Dimension;
            XElement key;
            return fact.ContainsKey(dimension.Name) && dimension.Keys.TryGetValue(fact[dimension.Name], out key)
                && (string)key.Attribute(Level.Name) == Name;
        }
    }

    internal class OlapCube
    {
        public string Name;
        public DateTime LastUpdate;
        public List<OlapMeasure> Measures = new List<OlapMeasure>();
        public Dictionary<string, List<string>> MeasureGroups = new Dictionary<string, List<string>>();
        public List<OlapDimension> Dimensions = new List<OlapDimension>();
        public List<Dictionary<string, string>> Facts = new List<Dictionary<string, string>>();
        /// <summary>Measures, levels and members by unique name.</summary>
        public Dictionary<string, object> Names = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<OlapHierarchy> Hierarchies { get { return Dimensions.SelectMany(d => d.Hierarchies); } }
        public IEnumerable<OlapLevel> Levels { get { return Hierarchies.SelectMany(h => h.Levels); } }

        public object Resolve(string uniqueName)
        {
            object found;
            if (!Names.TryGetValue(uniqueName.Trim(), out found))
                throw new AdomdErrorResponseException("Query (1, 1) The '" + uniqueName.Trim() + "' member, level or measure was not found in the cube '" + Name + "'.");
            return found;
        }
    }

    internal class OlapDatabase
    {
        public List<OlapCube> Cubes = new List<OlapCube>();

        public OlapCube Cube(string name)
        {
            OlapCube cube = Cubes.FirstOrDefault(c => string.Equals(c.Name, name.Replace("]]", "]"), StringComparison.OrdinalIgnoreCase));
            if (cube == null)
                throw new AdomdErrorResponseException("Query (1, 1) The cube either does not exist or has not been processed: " + name);
            return cube;
        }

        public static OlapDatabase Load(string file)
        {
            OlapDatabase database = new OlapDatabase();
            foreach (XElement c in XDocument.Load(file).Root.Elements("cube"))
            {
                OlapCube cube = new OlapCube { Name = (string)c.Attribute("name"), LastUpdate = (DateTime)c.Attribute("lastSchemaUpdate") };
                foreach (XElement m in c.Elements("measure"))
                {
                    OlapMeasure measure = new OlapMeasure
                    {
                        Name = (string)m.Attribute("name"), Group = (string)m.Attribute("group") ?? string.Empty, Format = (string)m.Attribute("format"),
                        Column = (string)m.Attribute("column"), DataType = (int)m.Attribute("dataType")
                    };
                    measure.UniqueName = "[Measures].[" + measure.Name + "]";
                    cube.Measures.Add(measure);
                    cube.Names[measure.UniqueName] = measure;
                }
                foreach (XElement g in c.Elements("measureGroup"))
                    cube.MeasureGroups[(string)g.Attribute("name")] = ((string)g.Attribute("dimensions")).Split(',').ToList();
                foreach (XElement d in c.Elements("dimension"))
                    cube.Dimensions.Add(LoadDimension(cube, d));
                foreach (XElement f in c.Elements("fact"))
                    cube.Facts.Add(f.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value));
                database.Cubes.Add(cube);
            }
            return database;
        }

        static OlapDimension LoadDimension(OlapCube cube, XElement d)
        {
            OlapDimension dimension = new OlapDimension { Name = (string)d.Attribute("name"), Type = (int?)d.Attribute("type") ?? 3 };
            dimension.UniqueName = "[" + dimension.Name + "]";
            foreach (XElement key in d.Elements("key"))
                dimension.Keys[(string)key.Attribute("id")] = key;
            foreach (XElement h in d.Elements("hierarchy"))
            {
                OlapHierarchy hierarchy = new OlapHierarchy
                {
                    Dimension = dimension, Name = (string)h.Attribute("name"), Folder = (string)h.Attribute("folder") ?? string.Empty,
                    Origin = (int?)h.Attribute("origin") ?? 1
                };
                hierarchy.UniqueName = dimension.UniqueName + ".[" + hierarchy.Name + "]";
                OlapLevel all = new OlapLevel { Hierarchy = hierarchy, Name = "(All)", UniqueName = hierarchy.UniqueName + ".[(All)]", Number = 0 };
                OlapMember allMember = new OlapMember { Level = all, Name = "All", UniqueName = hierarchy.UniqueName + ".[All]" };
                all.Members.Add(allMember);
                hierarchy.Levels.Add(all);
                string[] levelNames = ((string)h.Attribute("levels")).Split(',');
                for (int i = 0; i < levelNames.Length; i++)
                {
                    OlapLevel level = new OlapLevel { Hierarchy = hierarchy, Name = levelNames[i], Number = i + 1 };
                    level.UniqueName = hierarchy.UniqueName + ".[" + level.Name + "]";
                    OlapLevel upper = hierarchy.Levels[i];
                    foreach (XElement key in dimension.Keys.Values)
                    {
                        string name = (string)key.Attribute(level.Name);
                        if (name == null || level.Members.Any(m => m.Name == name))
                            continue;
                        OlapMember parent = upper.Number == 0 ? allMember : upper.Members.First(m => m.Name == (string)key.Attribute(upper.Name));
                        OlapMember member = new OlapMember { Level = level, Parent = parent, Name = name, UniqueName = level.UniqueName + ".&[" + name + "]" };
                        parent.Children.Add(member);
                        level.Members.Add(member);
                    }
                    hierarchy.Levels.Add(level);
                }
                foreach (OlapLevel level in hierarchy.Levels)
                {
                    cube.Names[level.UniqueName] = level;
                    foreach (OlapMember member in level.Members)
                        cube.Names[member.UniqueName] = member;
                }
                dimension.Hierarchies.Add(hierarchy);
            }
            return dimension;
        }

        /// <summary>A schema rowset, its rows kept where every restriction naming one of its columns matches.</summary>
        public DataTable SchemaRowset(string schemaName, IEnumerable<AdomdRestriction> restrictions)
        {
            DataTable table = new DataTable(schemaName);
            // Real Analysis Services rowsets begin with CATALOG_NAME and SCHEMA_NAME and carry
            // many more columns. This stub builds only CUBE_NAME and the few columns each case
            // adds, so the restriction loop below silently skips a restriction on any other
            // column.
            Func<string, Type, DataColumn> column = (name, type) => table.Columns.Add(name, type);
            column("CUBE_NAME", typeof(string));
            switch (schemaName.ToUpperInvariant())
            {
                case "MDSCHEMA_CUBES":
                    column("LAST_SCHEMA_UPDATE", typeof(DateTime));
                    foreach (OlapCube cube in Cubes)
                        table.Rows.Add(cube.Name, cube.LastUpdate);
                    break;
                case "MDSCHEMA_MEASURES":
                    column("MEASURE_NAME", typeof(string)); column("MEASURE_UNIQUE_NAME", typeof(string)); column("MEASUREGROUP_NAME", typeof(string));
                    column("DATA_TYPE", typeof(int)); column("DEFAULT_FORMAT_STRING", typeof(string));
                    foreach (OlapCube cube in Cubes)
                        foreach (OlapMeasure m in cube.Measures)
                            table.Rows.Add(cube.Name, m.Name, m.UniqueName, m.Group, m.DataType, m.Format);
                    break;
                case "MDSCHEMA_MEASUREGROUPS":
                    column("MEASUREGROUP_NAME", typeof(string));
                    foreach (OlapCube cube in Cubes)
                        foreach (string group in cube.MeasureGroups.Keys)
                            table.Rows.Add(cube.Name, group);
                    break;
                case "MDSCHEMA_MEASUREGROUP_DIMENSIONS":
                    column("MEASUREGROUP_NAME", typeof(string)); column("DIMENSION_UNIQUE_NAME", typeof(string));
                    foreach (OlapCube cube in Cubes)
                        foreach (var group in cube.MeasureGroups)
                            foreach (string dimension in group.Value)
                                table.Rows.Add(cube.Name, group.Key, "[" + dimension + "]");
                    break;
                case "MDSCHEMA_DIMENSIONS":
                    column("DIMENSION_NAME", typeof(string)); column("DIMENSION_UNIQUE_NAME", typeof(string)); column("DIMENSION_TYPE", typeof(int));
                    foreach (OlapCube cube in Cubes)
                        foreach (OlapDimension d in cube.Dimensions)
                            table.Rows.Add(cube.Name, d.Name, d.UniqueName, d.Type);
                    break;
                case "MDSCHEMA_HIERARCHIES":
                    column("DIMENSION_UNIQUE_NAME", typeof(string)); column("DIMENSION_TYPE", typeof(int)); column("HIERARCHY_NAME", typeof(string));
                    column("HIERARCHY_UNIQUE_NAME", typeof(string)); column("HIERARCHY_DISPLAY_FOLDER", typeof(string)); column("HIERARCHY_ORIGIN", typeof(int));
                    foreach (OlapCube cube in Cubes)
                        foreach (OlapHierarchy h in cube.Hierarchies)
                            table.Rows.Add(cube.Name, h.Dimension.UniqueName, h.Dimension.Type, h.Name, h.UniqueName, h.Folder, h.Origin);
                    break;
                case "MDSCHEMA_LEVELS":
                    column("DIMENSION_UNIQUE_NAME", typeof(string)); column("HIERARCHY_UNIQUE_NAME", typeof(string)); column("LEVEL_NAME", typeof(string));
                    column("LEVEL_UNIQUE_NAME", typeof(string)); column("LEVEL_NUMBER", typeof(int));
                    foreach (OlapCube cube in Cubes)
                        foreach (OlapLevel l in cube.Levels)
                            table.Rows.Add(cube.Name, l.Hierarchy.Dimension.UniqueName, l.Hierarchy.UniqueName, l.Name, l.UniqueName, l.Number);
                    break;
                case "MDSCHEMA_MEMBERS":
                    column("DIMENSION_UNIQUE_NAME", typeof(string)); column("HIERARCHY_UNIQUE_NAME", typeof(string)); column("LEVEL_UNIQUE_NAME", typeof(string));
                    column("LEVEL_NUMBER", typeof(int)); column("MEMBER_NAME", typeof(string)); column("MEMBER_UNIQUE_NAME", typeof(string));
                    column("PARENT_UNIQUE_NAME", typeof(string)); column("CHILDREN_CARDINALITY", typeof(int));
                    foreach (OlapCube cube in Cubes)
                        foreach (OlapLevel l in cube.Levels)
                            foreach (OlapMember m in l.Members)
                                table.Rows.Add(cube.Name, l.Hierarchy.Dimension.UniqueName, l.Hierarchy.UniqueName, l.UniqueName, l.Number, m.Name,
                                    m.UniqueName, m.Parent == null ? null : m.Parent.UniqueName, m.Children.Count);
                    break;
                // Analysis Services also answers rowsets such as DBSCHEMA_CATALOGS, MDSCHEMA_SETS
                // and MDSCHEMA_KPIS. This stub throws for every rowset except the eight handled
                // above.
                default:
                    throw new AdomdErrorResponseException("The schema rowset " + schemaName + " is not supported.");
            }
            // TREE_OP 1 asks for the children of MEMBER_UNIQUE_NAME instead of that member.
            bool children = restrictions.Any(r => r.Name == "TREE_OP" && Convert.ToInt32(r.Value) == 1);
            foreach (AdomdRestriction restriction in restrictions)
            {
                string name = children && restriction.Name == "MEMBER_UNIQUE_NAME" ? "PARENT_UNIQUE_NAME" : restriction.Name;
                if (!table.Columns.Contains(name))
                    continue;
                string value = Convert.ToString(restriction.Value, CultureInfo.InvariantCulture);
                foreach (DataRow row in table.Select().Where(r => !string.Equals(Convert.ToString(r[name], CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase)))
                    table.Rows.Remove(row);
            }
            return table;
        }
    }
}
