// Stands in for the Microsoft Access Database Engine's OLEDB provider where Windows is not:
// the Data Source is an SQLite database, reached through Microsoft.Data.Sqlite.
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public class OleDbConnection : IDisposable
{
    internal readonly SqliteConnection Connection;

    public OleDbConnection(string connectionString)
    {
        var parts = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // Provider and every key but Data Source are ignored here, unlike OleDb, which loads the
        // named provider.
        Connection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = (string)parts["Data Source"], Pooling = false }.ToString());
    }

    public void Open() => Connection.Open();

    public void Dispose() => Connection.Dispose();
}

public class OleDbParameter
{
    public readonly object Value;

    public OleDbParameter(string name, object value) => Value = value;
}

public class OleDbParameterCollection : List<OleDbParameter>
{
}

public class OleDbCommand : IDisposable
{
    private readonly SqliteCommand command;

    public OleDbParameterCollection Parameters { get; } = new();

    public OleDbCommand(string commandText, OleDbConnection connection)
    {
        // Access's autonumber COUNTER is SQLite's INTEGER PRIMARY KEY; each ? becomes @p1, @p2, ...
        int n = 0;
        command = connection.Connection.CreateCommand();
        command.CommandText = Regex.Replace(commandText.Replace(" COUNTER ", " INTEGER "), @"\?", _ => "@p" + ++n);
    }

    public int ExecuteNonQuery()
    {
        command.Parameters.Clear();
        for (int i = 0; i < Parameters.Count; i++)
            command.Parameters.AddWithValue("@p" + (i + 1), Parameters[i].Value);
        return command.ExecuteNonQuery();
    }

    public void Dispose() => command.Dispose();
}
