// Stand-in for the Access database engine reached through System.Data.OleDb (see OleDbConnection.cs).
// This file: OleDbDataAdapter (Fill runs any statement and opens a closed connection for the time it runs;
// Update saves the changed rows of a one-table SELECT by its key) and OleDbCommandBuilder.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Fill and Update both go through Run, which opens the select command's connection only when
    /// it was closed and closes it again afterwards. Unlike the library's adapter, Update here
    /// writes only rows in the Modified state: added and deleted rows are neither inserted nor
    /// removed. Its WHERE clause matches on the original key alone, not on every original value.
    /// </summary>
    public sealed class OleDbDataAdapter : IDisposable
    {
        internal OleDbCommandBuilder Builder;

        public OleDbDataAdapter() { }
        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet, string srcTable)
        {
            DataTable t = dataSet.Tables.Contains(srcTable) ? dataSet.Tables[srcTable] : new DataTable(srcTable);
            int n = Run(() => SelectCommand.Load(t));
            if (n >= 0 && t.DataSet == null)
                dataSet.Tables.Add(t);
            return Math.Max(n, 0);
        }

        public int Fill(DataTable dataTable)
        {
            return Math.Max(Run(() => SelectCommand.Load(dataTable)), 0);
        }

        // UPDATE <table> SET <every column of the table> WHERE <key> = <original key>, per modified row.
        public int Update(DataTable dataTable)
        {
            if (Builder == null)
                throw new InvalidOperationException("Update requires a valid UpdateCommand when passed DataRow collection with modified rows.");
            return Run(() =>
            {
                OleDbConnection conn = SelectCommand.Connection;
                string name = Regex.Match(SelectCommand.CommandText, @"\bFROM\s+\[?(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
                DbTable tb = conn.Tables[name];
                var cols = dataTable.Columns.Cast<DataColumn>()
                    .Where(c => tb.Columns.Any(x => x[0].Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
                        && !c.ColumnName.Equals(tb.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                string sql = "UPDATE [" + tb.Name + "] SET " + string.Join(", ", cols.Select((c, i) => "[" + c.ColumnName + "] = @p" + i))
                    + " WHERE [" + tb.Key + "] = @key";
                int n = 0;
                foreach (DataRow row in dataTable.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Modified).ToList())
                {
                    using (var cmd = new SqliteCommand(sql, conn.Require()))
                    {
                        for (int i = 0; i < cols.Count; i++)
                            cmd.Parameters.AddWithValue("@p" + i, AccessSql.ToDb(row[cols[i]]));
                        cmd.Parameters.AddWithValue("@key", AccessSql.ToDb(row[tb.Key, DataRowVersion.Original]));
                        n += cmd.ExecuteNonQuery();
                    }
                    row.AcceptChanges();
                }
                return n;
            });
        }

        public void Dispose() { }

        int Run(Func<int> action)
        {
            OleDbConnection conn = SelectCommand.Connection;
            bool open = conn.Db == null;
            if (open)
                conn.Open();
            try
            {
                return action();
            }
            finally
            {
                if (open)
                    conn.Close();
            }
        }
    }

    public sealed class OleDbCommandBuilder
    {
        public OleDbCommandBuilder(OleDbDataAdapter adapter)
        {
            adapter.Builder = this;
        }
    }
}
