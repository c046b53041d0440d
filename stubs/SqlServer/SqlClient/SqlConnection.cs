// SQL Server stand-in (over SQLite): SqlConnection is a connection to the SQLite file that the connection string's
// database maps to (StandInDatabases); master is the stand-in folder's own catalog, master.db. As on SQL Server, a
// database that is not there (or is offline) cannot be opened (4060). The login is the connection string's User ID,
// else the Windows account running the program; credentials are otherwise not checked.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using SqlServerStandIn.SqlClient;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    private string _connectionString;
    private SqliteConnection? _sqlite;

    public SqlConnection() : this(null)
    {
    }

    public SqlConnection(string? connectionString) => _connectionString = connectionString ?? "";

    [AllowNull]
    public override string ConnectionString
    {
        get => _connectionString;
        set => _connectionString = value ?? "";
    }

    public override string Database => StandInDatabases.DatabaseOf(_connectionString);

    public override string DataSource => new SqlConnectionStringBuilder(_connectionString).DataSource;

    public override string ServerVersion => Sqlite.ServerVersion;

    public override ConnectionState State => _sqlite?.State ?? ConnectionState.Closed;

    internal SqliteConnection Sqlite => _sqlite ?? throw new InvalidOperationException("The SQL Server stand-in's connection is not open.");

    /// <summary>The login the connection runs as (SUSER_SNAME()).</summary>
    internal string Login
    {
        get
        {
            var builder = new SqlConnectionStringBuilder(_connectionString);
            return builder.IntegratedSecurity || builder.UserID.Length == 0 ? ServerCatalog.WindowsLogin : builder.UserID;
        }
    }

    /// <summary>Whether the in-memory schema "sys" (the catalog views) is attached to this connection.</summary>
    internal bool SysAttached { get; set; }

    public override void Open()
    {
        if (_sqlite is not null) return;
        var database = Database;
        var master = ServerCatalog.IsMaster(database);
        if (master)
            ServerCatalog.OpenMaster().Dispose();
        else if (ServerCatalog.FindDatabase(database) is not { State: "ONLINE" })
            throw SqlException.Create((4060, $"Cannot open database \"{database}\" requested by the login. The login failed."),
                (18456, $"Login failed for user '{Login}'."));
        try
        {
            _sqlite = ServerCatalog.OpenFile(ServerCatalog.FileOf(database), master ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite);
        }
        catch (SqliteException e)
        {
            throw SqlException.From(e);
        }
        ServerCatalog.AddFunctions(this);
    }

    public override void Close()
    {
        _sqlite?.Dispose();
        _sqlite = null;
        SysAttached = false;
    }

    public new SqlCommand CreateCommand() => new(null, this);

    protected override DbCommand CreateDbCommand() => CreateCommand();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Sqlite.BeginTransaction(isolationLevel);

    public override void ChangeDatabase(string databaseName)
    {
        Close();
        _connectionString = new SqlConnectionStringBuilder(_connectionString) { InitialCatalog = databaseName }.ConnectionString;
        Open();
    }

    /// <summary>The stand-in's connections are not pooled (StandInDatabases); SQLite's own pool is emptied.</summary>
    public static void ClearAllPools() => SqliteConnection.ClearAllPools();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }
}
