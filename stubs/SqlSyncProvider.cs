// Stand-in for Microsoft Sync Framework, which is not served here: only the members that
// SynchroExecute calls. It works on PostgreSQL through Npgsql in place of SQL Server. A scope is
// the schema of that name, and rows are matched on their first column. There is no change
// tracking: a provider's changes are all its rows, and deletes are not sent.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Npgsql;

namespace Microsoft.Synchronization.Data.SqlServer;

public class SqlSyncProvider : SyncProvider
{
    private readonly string scopeName;
    private readonly string connectionString;

    public event EventHandler<DbApplyChangeFailedEventArgs> ApplyChangeFailed;

    public SqlSyncProvider(string scopeName, SqlConnection connection)
    {
        SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder(connection.ConnectionString);
        this.scopeName = scopeName;
        // Only the data source, database, user and password of the given connection are kept and
        // turned into an Npgsql connection string, whereas the real provider works over that
        // SqlConnection itself.
        connectionString = new NpgsqlConnectionStringBuilder { Host = sql.DataSource, Database = sql.InitialCatalog, Username = sql.UserID, Password = sql.Password }.ConnectionString;
    }

    private static string Quote(string name)
    {
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    // The scope's tables, by name, each with all its rows.
    private List<DataTable> ReadTables(NpgsqlConnection connection)
    {
        List<DataTable> tables = connection.GetSchema("Tables", new[] { null, scopeName, null, "BASE TABLE" }).Rows.Cast<DataRow>()
            .Select(row => new DataTable((string)row["table_name"])).OrderBy(table => table.TableName).ToList();
        foreach (DataTable table in tables)
        {
            new NpgsqlDataAdapter("SELECT * FROM " + Quote(scopeName) + "." + Quote(table.TableName), connection).Fill(table);
        }
        return tables;
    }

    internal override List<DataTable> GetChanges()
    {
        using NpgsqlConnection connection = new NpgsqlConnection(connectionString);
        connection.Open();
        return ReadTables(connection);
    }

    internal override (int, int) ApplyChanges(List<DataTable> changes)
    {
        int applied = 0, failed = 0;
        using NpgsqlConnection connection = new NpgsqlConnection(connectionString);
        connection.Open();
        List<DataTable> tables = ReadTables(connection);
        if (!tables.Select(table => table.TableName).SequenceEqual(changes.Select(table => table.TableName)))
        {
            throw new InvalidOperationException("The scope " + scopeName + " does not hold the same tables on both sides.");
        }
        foreach ((DataTable change, DataTable table) in changes.Zip(tables))
        {
            Dictionary<object, DataRow> rows = table.Rows.Cast<DataRow>().ToDictionary(row => row[0]);
            string[] columns = change.Columns.Cast<DataColumn>().Select(column => Quote(column.ColumnName)).ToArray();
            string name = Quote(scopeName) + "." + Quote(change.TableName);
            foreach (DataRow row in change.Rows)
            {
                string sql;
                if (!rows.TryGetValue(row[0], out DataRow existing))
                {
                    sql = "INSERT INTO " + name + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select((column, i) => "@p" + i)) + ")";
                }
                else if (!existing.ItemArray.SequenceEqual(row.ItemArray))
                {
                    sql = "UPDATE " + name + " SET " + string.Join(", ", columns.Select((column, i) => column + " = @p" + i)) + " WHERE " + columns[0] + " = @p0";
                }
                else
                {
                    continue;
                }
                NpgsqlCommand command = new NpgsqlCommand(sql, connection);
                for (int i = 0; i < columns.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, row[i]);
                }
                try
                {
                    command.ExecuteNonQuery();
                    applied++;
                }
                catch (PostgresException error)
                {
                    failed++;
                    // Every failed row is reported as ErrorsOccurred. The real provider also
                    // raises typed conflicts such as LocalUpdateRemoteUpdate and reads the
                    // handler's Action, which these event args do not have.
                    ApplyChangeFailed?.Invoke(this, new DbApplyChangeFailedEventArgs { Conflict = new DbSyncConflict { Type = DbConflictType.ErrorsOccurred }, Error = error });
                }
            }
        }
        return (applied, failed);
    }
}
