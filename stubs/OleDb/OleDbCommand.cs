// Stand-in for the Access database engine reached through System.Data.OleDb (see OleDbConnection.cs).
// This file: OleDbCommand, OleDbParameterCollection, OleDbParameter and the OleDbType values the code uses.
// Parameters bind by position, one value per distinct placeholder name; the OleDbType converts the value.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand() : this("", null) { }
        public OleDbCommand(string commandText) : this(commandText, null) { }
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            Parameters = new OleDbParameterCollection();
        }

        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            AccessSql q;
            using (SqliteCommand cmd = Prepare(out q))
                return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            var t = new DataTable();
            Load(t);
            return t.Rows.Count > 0 ? t.Rows[0][0] : null;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the library's command, which releases its
        /// resources.
        /// </summary>
        public void Dispose() { }

        SqliteCommand Prepare(out AccessSql q)
        {
            SqliteConnection db = Connection.Require();
            if (Transaction != Connection.Pending)
                throw new InvalidOperationException("Execute requires the command to have a transaction object when the connection assigned to the command is in a pending local transaction. The Transaction property of the command has not been initialized.");
            q = new AccessSql(CommandText, Connection.Tables);
            var cmd = new SqliteCommand(q.Sql, db);
            for (int k = 0; k < q.ParamCount; k++)
            {
                if (k >= Parameters.List.Count)
                    throw new InvalidOperationException("No value given for one or more required parameters.");
                cmd.Parameters.AddWithValue("@p" + k, Parameters.List[k].DbValue());
            }
            return cmd;
        }

        // Runs the statement; a result set is loaded into the table (columns matched by name, added when
        // missing, rows merged by the table's primary key). Returns the row count, or -1 without a result set.
        internal int Load(DataTable table)
        {
            AccessSql q;
            using (SqliteCommand cmd = Prepare(out q))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                int n = r.FieldCount;
                if (n == 0)
                    return -1;
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var v = new object[n];
                    for (int i = 0; i < n; i++)
                        v[i] = r.GetValue(i);
                    rows.Add(v);
                }
                var names = new string[n];
                var types = new Type[n];
                for (int i = 0; i < n; i++)
                {
                    names[i] = Regex.Replace(r.GetName(i), @":\d+$", "");  // SQLite's "Name:1" from a parenthesised join
                    types[i] = q.ColumnType(i, n, r.GetDataTypeName(i), rows);
                }
                q.Rename(names);
                var cols = new DataColumn[n];
                for (int i = 0; i < n; i++)
                    cols[i] = table.Columns.Contains(names[i]) ? table.Columns[names[i]] : table.Columns.Add(names[i], types[i]);
                table.BeginLoadData();
                foreach (object[] v in rows)
                {
                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < n; i++)
                        values[cols[i].Ordinal] = AccessSql.To(v[i], cols[i].DataType);
                    table.LoadDataRow(values, true);
                }
                table.EndLoadData();
                return rows.Count;
            }
        }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> List = new List<OleDbParameter>();

        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            var p = new OleDbParameter(parameterName, oleDbType, null);
            List.Add(p);
            return p;
        }

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            var p = new OleDbParameter(parameterName, null, value);
            List.Add(p);
            return p;
        }
    }

    public sealed class OleDbParameter
    {
        readonly string name;
        readonly OleDbType? type;

        /// <summary>
        /// This constructor is internal, unlike the library's public OleDbParameter constructors,
        /// so parameters can only come from the collection's Add and AddWithValue methods.
        /// </summary>
        internal OleDbParameter(string name, OleDbType? type, object value)
        {
            this.name = name;
            this.type = type;
            Value = value;
        }

        public object Value { get; set; }

        // The value as SQLite stores it, converted by the parameter's OleDbType (strings to numbers,
        // amounts or dates as OLE DB does), or by its own type when none was given.
        internal object DbValue()
        {
            object v = Value;
            CultureInfo c = CultureInfo.CurrentCulture;
            if (v == null)
                throw new InvalidOperationException("Parameter " + name + " has no default value.");
            if (v is DBNull)
                return v;
            switch (type)
            {
                case OleDbType.Integer:
                case OleDbType.BigInt:
                case OleDbType.UnsignedTinyInt:
                    return Convert.ToInt64(v, c);
                case OleDbType.Currency:
                    return (double)Math.Round(Convert.ToDecimal(v, c), 4);
                case OleDbType.Date:
                    return AccessSql.Iso(Convert.ToDateTime(v, c));
                case OleDbType.DBDate:
                    return AccessSql.Iso(Convert.ToDateTime(v, c).Date);
                case OleDbType.VarChar:
                case OleDbType.LongVarChar:
                    return Convert.ToString(v, c);
                default:
                    return AccessSql.ToDb(v);
            }
        }
    }

    public enum OleDbType
    {
        Empty = 0,
        Integer = 3,
        Currency = 6,
        Date = 7,
        UnsignedTinyInt = 17,
        BigInt = 20,
        DBDate = 133,
        VarChar = 200,
        LongVarChar = 201,
    }
}
