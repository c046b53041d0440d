// SQL Server stand-in (over SQLite): SqlCommand runs its batch through ServerBatch, which carries out the server
// statements (databases, logins, users, backup and restore) on the stand-in folder and hands the rest to SQLite.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.SqlClient;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    public SqlCommand()
    {
    }

    public SqlCommand(string? cmdText, SqlConnection? connection = null)
    {
        CommandText = cmdText;
        Connection = connection;
    }

    [AllowNull]
    public override string CommandText { get; set; } = "";

    public override int CommandTimeout { get; set; } = 30;

    public override CommandType CommandType { get; set; } = CommandType.Text;

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new SqlConnection? Connection { get; set; }

    public new SqlParameterCollection Parameters { get; } = new();

    protected override DbConnection? DbConnection
    {
        get => Connection;
        set => Connection = (SqlConnection?)value;
    }

    protected override DbParameterCollection DbParameterCollection => Parameters;

    protected override DbTransaction? DbTransaction { get; set; }

    /// <summary>
    /// Does nothing in this stub, whereas SqlClient asks the server to stop the running command.
    /// </summary>
    public override void Cancel()
    {
    }

    public override void Prepare()
    {
    }

    protected override DbParameter CreateDbParameter() => new SqlParameter();

    public override int ExecuteNonQuery() => Run().Rows;

    public override object? ExecuteScalar() => Run().Results is [{ Rows: [var row, ..] }, ..] ? row[0] : null;

    /// <summary>
    /// behavior is ignored here, so flags such as CloseConnection have no effect, unlike in
    /// SqlClient.
    /// </summary>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var batch = Run();
        return new SqlDataReader(batch.Results, batch.Rows);
    }

    private ServerBatch Run()
        => ServerBatch.Run(Connection ?? throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized."),
            CommandText, Parameters, DbTransaction as SqliteTransaction, CommandTimeout);
}
