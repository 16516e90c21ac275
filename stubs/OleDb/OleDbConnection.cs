// Stand-in for the Access database engine reached through System.Data.OleDb (the Jet/ACE provider is a
// Windows host program; Mono's System.Data.OleDb throws NotImplementedException). stubs/OleDb declares the
// OleDb classes and members the code calls, compiled into the site assembly (they win over Mono's, CS0436),
// and hands on to SQLite through Mono.Data.Sqlite. This file: OleDbConnection, OleDbTransaction and OleDbSchemaGuid.
// The connection string's Data Source names the database file (a SQLite file, |DataDirectory| is App_Data);
// a file that does not exist yet is made from the embedded resource "OleDbSchema.sql" (stubs/OleDb/Schema.sql).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        static readonly object Lock = new object();
        static readonly Dictionary<string, Dictionary<string, DbTable>> Schemas = new Dictionary<string, Dictionary<string, DbTable>>();

        readonly string connectionString;
        string file;
        internal SqliteConnection Db;
        internal Dictionary<string, DbTable> Tables;
        internal OleDbTransaction Pending;

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(AmpFunction));
            SqliteFunction.RegisterFunction(typeof(FormatFunction));
            SqliteFunction.RegisterFunction(typeof(IsNumericFunction));
        }

        public OleDbConnection(string connectionString)
        {
            this.connectionString = connectionString ?? "";
        }

        public void Open()
        {
            if (Db != null)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string source = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && p[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault();
            if (string.IsNullOrEmpty(source))
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            string dir = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
            file = source.Replace("|DataDirectory|", dir.TrimEnd('/', '\\')).Replace('\\', '/');
            lock (Lock)
            {
                if (!File.Exists(file))
                    Create();
                var db = new SqliteConnection("Data Source=" + file);
                db.Open();
                if (!Schemas.TryGetValue(file, out Tables))
                    Schemas[file] = Tables = LoadSchema(db);
                Db = db;
            }
        }

        public void Close()
        {
            if (Db != null)
                Db.Dispose();
            Db = null;
            Pending = null;
        }

        // A local transaction; while it is pending, every command on the connection must name it.
        public OleDbTransaction BeginTransaction()
        {
            return Pending = new OleDbTransaction(this, Require().BeginTransaction());
        }

        public void Dispose()
        {
            Close();
        }

        internal SqliteConnection Require()
        {
            if (Db == null)
                throw new InvalidOperationException("The command requires an open and available Connection. The connection's current state is closed.");
            return Db;
        }

        // Rows with COLUMN_NAME and CHARACTER_MAXIMUM_LENGTH; restrictions[2] names the table (any case).
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            Require();
            var t = new DataTable("Columns");
            t.Columns.Add("COLUMN_NAME", typeof(string));
            t.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(long));
            string only = restrictions != null && restrictions.Length > 2 ? restrictions[2] as string : null;
            foreach (DbTable tb in Tables.Values.Where(x => only == null || x.Name.Equals(only, StringComparison.OrdinalIgnoreCase)))
                foreach (string[] c in tb.Columns)
                {
                    Match m = Regex.Match(c[1], @"^TEXT\s*\((\d+)\)", RegexOptions.IgnoreCase);
                    object max = m.Success ? long.Parse(m.Groups[1].Value) : AccessSql.Word(c[1]) == "MEMO" ? (object)0L : DBNull.Value;
                    t.Rows.Add(c[0], max);
                }
            return t;
        }

        void Create()
        {
            string sql;
            using (Stream s = typeof(OleDbConnection).Assembly.GetManifestResourceStream("OleDbSchema.sql"))
            using (var r = new StreamReader(s))
                sql = r.ReadToEnd();
            // A MEMO column gets TEXT affinity too, so text that looks like a number stays text.
            sql = Regex.Replace(sql, @"(?<=[\]\w]\s+)MEMO\b", "MEMO TEXT");
            string tmp = file + ".new";
            File.Delete(tmp);
            using (var db = new SqliteConnection("Data Source=" + tmp))
            {
                db.Open();
                using (var cmd = new SqliteCommand(sql, db))
                    cmd.ExecuteNonQuery();
            }
            File.Move(tmp, file);
        }

        static Dictionary<string, DbTable> LoadSchema(SqliteConnection db)
        {
            var tables = new Dictionary<string, DbTable>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'", db))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    names.Add(r.GetString(0));
            foreach (string name in names)
            {
                var tb = new DbTable { Name = name };
                var keys = new List<string>();
                using (var cmd = new SqliteCommand("PRAGMA table_info([" + name + "])", db))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        tb.Columns.Add(new[] { r.GetString(1), r.GetString(2) });
                        if (Convert.ToInt32(r.GetValue(5)) > 0)
                            keys.Add(r.GetString(1));
                    }
                tb.Key = keys.Count == 1 ? keys[0] : null;
                tables[name] = tb;
            }
            return tables;
        }
    }

    public sealed class OleDbTransaction : IDisposable
    {
        readonly SqliteTransaction tx;

        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction tx)
        {
            Connection = connection;
            this.tx = tx;
        }

        public OleDbConnection Connection { get; private set; }

        public void Commit()
        {
            tx.Commit();
            Connection.Pending = null;
        }

        public void Rollback()
        {
            tx.Rollback();
            Connection.Pending = null;
        }

        public void Dispose()
        {
            if (Connection.Pending == this)
                Rollback();
        }
    }

    // A table of the database: its columns (name, declared Access type) and its single-column key.
    internal sealed class DbTable
    {
        public string Name, Key;
        public List<string[]> Columns = new List<string[]>();
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Columns = new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
    }
}
