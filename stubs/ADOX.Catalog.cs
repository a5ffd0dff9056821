// Stands in for the Microsoft Access Database Engine's ADOX.Catalog where Windows is not:
// the database it creates is an SQLite file (see System.Data.OleDb.cs beside it).
namespace ADOX;

public class Catalog
{
    /// <summary>
    /// Always null here, unlike ADOX after Create.
    /// </summary>
    public object? ActiveConnection => null;

    public void Create(string connectionString)
    {
        using var connection = new System.Data.OleDb.OleDbConnection(connectionString);
        connection.Open();
        using var command = connection.Connection.CreateCommand();
        command.CommandText = "PRAGMA user_version = 1";
        command.ExecuteNonQuery();
    }
}
