using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SyncDB.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/sqlserver.py) once for the test run.
    /// </summary>
    internal static class Tds
    {
        private static readonly int port = Start();

        private static int Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var script = Path.GetFullPath(Path.Combine(Helpers.Dir, "..", "..", "..", "..", "stubs", "sqlserver.py"));
            var data = Path.Combine(Path.GetTempPath(), "syncdb-tds-" + Guid.NewGuid());
            // The stand-in ends by itself when the test run that started it has gone.
            Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + free + " \"" + data + "\"") { UseShellExecute = false });
            for (var i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", free).Close(); break; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            return free;
        }

        public static string ConnectionString(string database)
        {
            return "Server=127.0.0.1," + port + ";Database=" + database + ";User Id=sa;Password=stand-in;";
        }

        /// <summary>
        /// Runs one statement with its values as @p0, @p1, ... and returns its first value, if any.
        /// </summary>
        public static object Execute(string database, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString(database)))
            {
                connection.Open();
                var command = new SqlCommand(sql, connection);
                for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// A model repository with one "Database Sync" element, and its source database, each in a
    /// database of its own.
    /// </summary>
    internal class Repository
    {
        public readonly string Name = "repo" + Guid.NewGuid().ToString("N");
        public readonly string Source = "src" + Guid.NewGuid().ToString("N");
        private int nextId = 1;
        public int Element;

        public Repository(string query, params string[] properties)
        {
            Tds.Execute(Name, "CREATE TABLE t_object (Object_ID INTEGER, ea_guid TEXT, Name TEXT, Stereotype TEXT, ParentID INTEGER)");
            Tds.Execute(Name, "CREATE TABLE t_objectproperties (Object_ID INTEGER, Property TEXT, Value TEXT, Notes TEXT)");
            Tds.Execute(Name, "CREATE TABLE t_connector (Start_Object_ID INTEGER, End_Object_ID INTEGER)");
            Tds.Execute(Source, "CREATE TABLE items (code TEXT, title TEXT, price TEXT, born TEXT, area TEXT, zone TEXT)");
            Tds.Execute(Source, "INSERT INTO items VALUES ('A1', 'First', '3,5', '2024-03-01', 'North', 'Z1')");
            Tds.Execute(Source, "INSERT INTO items VALUES ('B2', 'Second', '7,25', '2024-12-31', 'South', 'Z2')");
            Element = Add("Sync items", "Database Sync", 0, new[] {
                "Is active=True", "Read data only after=" + DateTime.Now.Hour + ":00", "Synchronize every=1",
                "Synchronize units=Hours", "Last read at=", "Main package={PKG}", "Sync timestamp tag=",
                "Connection string name=source", "SQL engine=SQLSERVER", "SQL query=<memo>",
                "Object Type=Class", "Stereotype=Prof::Item" }.Concat(properties).ToArray());
            Tds.Execute(Name, "UPDATE t_objectproperties SET Notes = @p0 WHERE Object_ID = @p1 AND Property = 'SQL query'", query, Element);
        }

        /// <summary>
        /// Adds an object under the element; later "Property=Value" pairs replace earlier ones.
        /// </summary>
        public int Add(string name, string stereotype, int parent, params string[] properties)
        {
            var id = nextId++;
            Tds.Execute(Name, "INSERT INTO t_object VALUES (@p0, @p1, @p2, @p3, @p4)", id, "{GUID-" + id + "}", name, stereotype, parent);
            foreach (var pair in properties.Select(p => p.Split(new[] { '=' }, 2)).GroupBy(p => p[0]).Select(g => g.Last()))
                Tds.Execute(Name, "INSERT INTO t_objectproperties VALUES (@p0, @p1, @p2, NULL)", id, pair[0], pair[1]);
            return id;
        }

        /// <summary>
        /// A source column mapped to an Attribute object of the element.
        /// </summary>
        public void Attribute(string column, string attribute, params string[] properties)
        {
            Map(column, new[] { "Data type=String", "Date format=", "Decimal separator=" },
                Add(attribute, "Attribute", Element, new[] { "Defines hierarchical folder at level=0", "Prefix=", "Suffix=",
                    "Element attribute=" + attribute, "Is primary key=False", "Compare primary key with=" }.Concat(properties).ToArray()));
        }

        /// <summary>
        /// A source column mapped to a Tag Value object of the element; the column's own
        /// properties are given as "Column:Property=Value".
        /// </summary>
        public void Tag(string column, string tag, params string[] properties)
        {
            var columnProperties = new[] { "Data type=String", "Date format=", "Decimal separator=" }
                .Concat(properties.Where(p => p.StartsWith("Column:")).Select(p => p.Substring(7))).ToArray();
            Map(column, columnProperties,
                Add(tag, "Tag Value", Element, new[] { "Prefix=", "Suffix=", "Date format=", "Decimal separator=",
                    "Defines hierarchical folder at level=0", "Is primary key=False", "Store in notes=False",
                    "Compare primary key with=" }.Concat(properties.Where(p => !p.StartsWith("Column:"))).ToArray()));
        }

        private void Map(string column, string[] columnProperties, int target)
        {
            Tds.Execute(Name, "INSERT INTO t_connector VALUES (@p0, @p1)", Add(column, "Column", Element, columnProperties), target);
        }

        public string LastReadAt()
        {
            return (string)Tds.Execute(Name, "SELECT Value FROM t_objectproperties WHERE Object_ID = @p0 AND Property = 'Last read at'", Element);
        }

        public Parts Service(params string[] settings)
        {
            // A small pool of the model repository's connections runs dry within a few passes
            // where a connection is not given back.
            var parts = new Parts(Helpers.Config("source=" + Tds.ConnectionString(Source),
                new[] { "DB_CONNECTION_STRING=" + Tds.ConnectionString(Name) + "Max Pool Size=3;Connect Timeout=2;" }.Concat(settings).ToArray()));
            // The licence check stays in force in the service; the tests begin behind it.
            parts.cm.LICENSED = true;
            return parts;
        }
    }
}
