// SQL Server stand-in (over SQLite): maps a SQL Server connection string to a SQLite database file.
// A database name (Database / Initial Catalog) is the file <dir>/<name>.db, with <dir> from the environment
// variable SQLSERVER_STANDIN_DIR (default: the folder "sqlserver-standin" in the current directory).
// Server, credentials and encryption keys of the connection string are read and otherwise ignored.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class StandInDatabases
{
    public static string Folder
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");
            return Path.GetFullPath(string.IsNullOrWhiteSpace(dir) ? Path.Combine(Environment.CurrentDirectory, "sqlserver-standin") : dir);
        }
    }

    public static string FileOf(string database) => Path.Combine(Folder, database + ".db");

    /// <summary>The database a SQL Server connection string names (Database / Initial Catalog), else master.</summary>
    public static string DatabaseOf(string? connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
        foreach (var key in new[] { "Database", "Initial Catalog" })
            if (builder.TryGetValue(key, out var value) && value is string name && name.Length > 0)
                return name;
        return "master";
    }

    /// <summary>The SQLite connection string of the file that a SQL Server connection string maps to.</summary>
    public static string SqliteConnectionString(string? sqlServerConnectionString)
    {
        Directory.CreateDirectory(Folder);
        return new SqliteConnectionStringBuilder
        {
            DataSource = FileOf(DatabaseOf(sqlServerConnectionString)),
            Pooling = false
        }.ToString();
    }
}
