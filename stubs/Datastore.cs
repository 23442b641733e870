// Stand-in for the host program's ILVSLib.Datastores (a SQL Server data layer): runs the plug-in's SQL on
// PostgreSQL through Npgsql, rewriting only the T-SQL that PostgreSQL cannot parse (see cxn.sql).
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using HostServices;
using ILStandardLIB;
using Npgsql;

namespace ILVSLib.Datastores
{
    public enum ConnectionType { StandAlone }

    public static class Datastores
    {
        public static Datastore CreateDatastore(string conStr, ConnectionType type)
        {
            return new Datastore(conStr);
        }
    }

    public static class SQLServerDatastore
    {
        public static string PrepareConnectionString(DatastoreSpec dsSpec)
        {
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}",
                                 dsSpec.ServerName, dsSpec.DBName, dsSpec.UserName, dsSpec.Password);
        }
    }

    public class Datastore
    {
        static readonly Regex EmptyGuid = new Regex(@"cast\s*\(\s*cast\s*\(\s*0\s+as\s+binary\s*\)\s+as\s+uniqueidentifier\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex Brackets = new Regex(@"\[([^\]]*)\]");
        static readonly Regex NVarchar = new Regex(@"\bnvarchar\s*\(", RegexOptions.IgnoreCase);

        HashSet<string> m_Columns;

        /// <summary>The SQL Server-style connection string: Data Source, Initial Catalog, User ID, Password.</summary>
        public string conString { get; private set; }

        public Datastore(string conStr)
        {
            conString = conStr;
        }

        string NpgsqlConString(string database)
        {
            return new NpgsqlConnectionStringBuilder
            {
                Host = ilLIB.ReadToken("Data Source", conString, ";"),
                Database = database,
                Username = ilLIB.ReadToken("User ID", conString, ";"),
                Password = ilLIB.ReadToken("Password", conString, ";")
            }.ConnectionString;
        }

        static string Translate(string sql)
        {
            sql = EmptyGuid.Replace(sql, "'00000000-0000-0000-0000-000000000000'::uuid");
            return NVarchar.Replace(Brackets.Replace(sql, "$1"), "varchar(");
        }

        /// <summary>Runs work on a command for sql: on txn's connection when txn is an open transaction, else on a new one.</summary>
        T Run<T>(string sql, IDictionary<string, object> prms, object txn, Func<NpgsqlCommand, T> work, string database = null)
        {
            NpgsqlTransaction transaction = txn as NpgsqlTransaction;
            NpgsqlConnection con = transaction != null ? transaction.Connection
                : new NpgsqlConnection(NpgsqlConString(database ?? ilLIB.ReadToken("Initial Catalog", conString, ";")));
            try
            {
                if (transaction == null)
                    con.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(Translate(sql), con, transaction))
                {
                    if (prms != null)
                        foreach (KeyValuePair<string, object> p in prms)
                            cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    return work(cmd);
                }
            }
            finally
            {
                if (transaction == null)
                    con.Dispose();
            }
        }

        public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null)
        {
            DataTable table = new DataTable(name);
            return Run(sql, null, txn, cmd => { new NpgsqlDataAdapter(cmd).Fill(table); return table; });
        }

        public int ExecScript(string script, IDictionary<string, object> prms = null, int? timeout = null, object txn = null)
        {
            return Run(script, prms, txn, cmd =>
            {
                if (timeout.HasValue)
                    cmd.CommandTimeout = timeout.Value;
                return cmd.ExecuteNonQuery();
            });
        }

        /// <summary>Runs each non-empty line of script as a statement of its own.</summary>
        public void ExecMultipleScripts(string script)
        {
            foreach (string line in script.Split('\n'))
                if (line.Trim() != "")
                    ExecScript(line);
        }

        /// <summary>Whether table has column; the columns are read once and kept until ClearSchemaTables.</summary>
        public bool ColumnExists(string table, string column)
        {
            if (m_Columns == null)
            {
                m_Columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in CreateAndLoadDatatable("columns", "Select table_name || '.' || column_name From information_schema.columns Where table_schema = 'dbo'").Rows)
                    m_Columns.Add(row[0].ToString());
            }
            return m_Columns.Contains(table + "." + column);
        }

        public void ClearSchemaTables()
        {
            m_Columns = null;
        }

        public bool DBExists(string dbName)
        {
            return Run("Select count(*) From pg_database Where datname = @name", new Dictionary<string, object> { { "@name", dbName } }, null,
                       cmd => Convert.ToInt32(cmd.ExecuteScalar()) > 0, "postgres");
        }

        /// <summary>The part of script, between endMarker lines, that starts with startMarker; both compared without whitespace.</summary>
        public string GetScriptPart(string script, string startMarker, string endMarker)
        {
            foreach (string part in Regex.Split(script, @"^\s*" + Regex.Escape(endMarker) + @"\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (Regex.Replace(part, @"\s", "").StartsWith(startMarker, StringComparison.OrdinalIgnoreCase))
                    return part;
            return "";
        }

        /// <summary>Saves the changed rows of table with statements (insert, update, delete); an empty statement skips its rows.</summary>
        public void UpdateDB(DataTable table, string tableName, string[] statements, object txn = null)
        {
            foreach (DataRow row in table.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted))
            {
                string sql = statements[row.RowState == DataRowState.Added ? 0 : row.RowState == DataRowState.Modified ? 1 : 2];
                if (sql != "")
                    ExecScript(sql, RowParams(row), null, txn);
            }
            table.AcceptChanges();
        }

        /// <summary>@Column for the current values of row and @Column_OLD for the original ones.</summary>
        internal static Dictionary<string, object> RowParams(DataRow row)
        {
            Dictionary<string, object> prms = new Dictionary<string, object>();
            foreach (DataColumn column in row.Table.Columns)
            {
                if (row.RowState != DataRowState.Deleted)
                    prms["@" + column.ColumnName] = row[column];
                if (row.HasVersion(DataRowVersion.Original))
                    prms["@" + column.ColumnName + "_OLD"] = row[column, DataRowVersion.Original];
            }
            return prms;
        }
    }
}
