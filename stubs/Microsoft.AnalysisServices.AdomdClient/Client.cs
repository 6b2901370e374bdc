// Stand-in for the ADOMD.NET client (Microsoft.AnalysisServices.AdomdClient), not Microsoft's library:
// only the members the project calls, over the Analysis Services stand-in in Server.cs. The served
// client cannot load under Mono, and no Analysis Services server can be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    public class AdomdConnection : IDisposable
    {
        public AdomdConnection(string connectionString)
        {
            ConnectionString = connectionString;
            State = ConnectionState.Closed;
        }

        public string ConnectionString { get; set; }
        public ConnectionState State { get; private set; }
        internal OlapDatabase Database { get; private set; }
        /// <summary>The member sets a CREATE SUBCUBE statement chose, by cube name.</summary>
        internal Dictionary<string, List<List<OlapMember>>> Subcubes = new Dictionary<string, List<List<OlapMember>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Connects to this machine's stand-in server: Data Source must be localhost, and Catalog names
        /// an XML database in the folder of the OLAP_STANDIN_DATA setting (by default the OLAPData
        /// folder beside this assembly).
        /// </summary>
        public void Open()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            string server = builder.ContainsKey("Data Source") ? builder["Data Source"].ToString() : string.Empty;
            string catalog = builder.ContainsKey("Catalog") ? builder["Catalog"].ToString() : string.Empty;
            // ADOMD.NET connects to whatever Analysis Services instance Data Source names. This
            // stub accepts only localhost and loads the catalog from an XML file instead of a
            // server.
            if (!string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase))
                throw new AdomdConnectionException("A connection cannot be made to the server '" + server + "'. Ensure that the server is running.");
            string folder = Environment.GetEnvironmentVariable("OLAP_STANDIN_DATA");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AdomdConnection).Assembly.CodeBase).LocalPath), "OLAPData");
            string file = Path.Combine(folder, catalog + ".xml");
            if (catalog.Length == 0 || !File.Exists(file))
                throw new AdomdConnectionException("Either the user does not have access to the '" + catalog + "' database, or the database does not exist.");
            Database = OlapDatabase.Load(file);
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
            Database = null;
            Subcubes.Clear();
        }

        public void Dispose()
        {
            Close();
        }

        OlapDatabase OpenDatabase()
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            return Database;
        }

        public CubeCollection Cubes
        {
            get { return new CubeCollection(OpenDatabase().Cubes.Select(c => new CubeDef(c.Name)).ToList()); }
        }

        public AdomdCommand CreateCommand()
        {
            return new AdomdCommand { Connection = this };
        }

        public DataSet GetSchemaDataSet(string schemaName, AdomdRestrictionCollection restrictions)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(OpenDatabase().SchemaRowset(schemaName, restrictions));
            return dataSet;
        }
    }

    public class AdomdConnectionException : Exception
    {
        public AdomdConnectionException(string message) : base(message)
        {
        }
    }

    public class AdomdErrorResponseException : Exception
    {
        public AdomdErrorResponseException(string message) : base(message)
        {
        }
    }

    public class CubeDef
    {
        internal CubeDef(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class CubeCollection : IEnumerable<CubeDef>
    {
        readonly List<CubeDef> _cubes;

        internal CubeCollection(List<CubeDef> cubes)
        {
            _cubes = cubes;
        }

        public IEnumerator<CubeDef> GetEnumerator()
        {
            return _cubes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class AdomdRestriction
    {
        public AdomdRestriction(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class AdomdRestrictionCollection : List<AdomdRestriction>
    {
    }

    public class AdomdParameter
    {
        public AdomdParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; private set; }
        public object Value { get; private set; }
    }

    public class AdomdParameterCollection : List<AdomdParameter>
    {
    }

    public class AdomdCommand
    {
        public AdomdCommand()
        {
            Parameters = new AdomdParameterCollection();
        }

        public AdomdConnection Connection { get; set; }
        public string CommandText { get; set; }
        public AdomdParameterCollection Parameters { get; private set; }

        public CellSet ExecuteCellSet()
        {
            return new MdxStatement(Connection, CommandText, Parameters).ExecuteCellSet();
        }

        public int ExecuteNonQuery()
        {
            new MdxStatement(Connection, CommandText, Parameters).ExecuteNonQuery();
            return 1;
        }
    }

    public class AdomdDataAdapter
    {
        public AdomdCommand SelectCommand { get; set; }

        /// <summary>Fills the table with the rows of a DRILLTHROUGH statement.</summary>
        public int Fill(DataTable dataTable)
        {
            // The real adapter fills the table from the result of any command. This stub fills it
            // only for DRILLTHROUGH statements and throws for any other text.
            return new MdxStatement(SelectCommand.Connection, SelectCommand.CommandText, SelectCommand.Parameters).Drillthrough(dataTable);
        }
    }

    public class CellSet
    {
        readonly object[,] _values;

        internal CellSet(List<Axis> axes, object[,] values)
        {
            Axes = new AxisCollection(axes);
            _values = values;
            Cells = new CellCollection(this);
        }

        public AxisCollection Axes { get; private set; }
        public CellCollection Cells { get; private set; }

        internal object Value(int column, int row)
        {
            return _values[column, row];
        }
    }

    public class AxisCollection
    {
        readonly List<Axis> _axes;

        internal AxisCollection(List<Axis> axes)
        {
            _axes = axes;
        }

        public Axis this[int index] { get { return _axes[index]; } }
        public int Count { get { return _axes.Count; } }
    }

    public class Axis
    {
        internal Axis(List<Tuple> tuples)
        {
            Set = new Set(tuples);
        }

        public Set Set { get; private set; }
    }

    public class Set
    {
        internal Set(List<Tuple> tuples)
        {
            Tuples = new TupleCollection(tuples);
        }

        public TupleCollection Tuples { get; private set; }
    }

    public class TupleCollection
    {
        readonly List<Tuple> _tuples;

        internal TupleCollection(List<Tuple> tuples)
        {
            _tuples = tuples;
        }

        public Tuple this[int index] { get { return _tuples[index]; } }
        public int Count { get { return _tuples.Count; } }
    }

    public class Tuple
    {
        /// <summary>
        /// A tuple here always holds exactly one member. An ADOMD.NET tuple holds one member for
        /// each hierarchy on its axis, so cross-joined axes cannot be represented in this stub.
        /// </summary>
        internal Tuple(Member member)
        {
            Members = new MemberCollection(new List<Member> { member });
        }

        public MemberCollection Members { get; private set; }
    }

    public class MemberCollection
    {
        readonly List<Member> _members;

        internal MemberCollection(List<Member> members)
        {
            _members = members;
        }

        public Member this[int index] { get { return _members[index]; } }
        public int Count { get { return _members.Count; } }
    }

    public class Member
    {
        internal Member(string caption, string uniqueName, string levelName)
        {
            Caption = caption;
            UniqueName = uniqueName;
            LevelName = levelName;
        }

        public string Caption { get; private set; }
        public string UniqueName { get; private set; }
        /// <summary>The unique name of the member's level.</summary>
        public string LevelName { get; private set; }
    }

    public class CellCollection
    {
        readonly CellSet _cellSet;

        internal CellCollection(CellSet cellSet)
        {
            _cellSet = cellSet;
        }

        /// <summary>The cell at a position of axis 0 and a position of axis 1.</summary>
        public Cell this[int index1, int index2]
        {
            get { return new Cell(_cellSet.Value(index1, index2)); }
        }
    }

    public class Cell
    {
        internal Cell(object value)
        {
            Value = value;
        }

        /// <summary>The cell's value; null for an empty cell.</summary>
        public object Value { get; private set; }
    }
}
