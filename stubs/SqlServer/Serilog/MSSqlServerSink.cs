// SQL Server stand-in (over SQLite): WriteTo.MSSqlServer writes each event as a row of the sink's table (Id, Message,
// MessageTemplate, Level, TimeStamp, Exception, Properties and the additional columns, filled from the event
// properties of the same name) in the database the connection string maps to, through the stand-in's SqlClient, in
// batches (Serilog's own batching, which retries a failed batch). AutoCreateSqlTable creates the table on first use;
// the schema is dropped, as SQLite has one namespace.
using System.Data;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.MSSqlServer;

namespace Serilog
{
    public static class LoggerConfigurationMSSqlServerExtensions
    {
        public static LoggerConfiguration MSSqlServer(this LoggerSinkConfiguration loggerConfiguration, string connectionString,
            MSSqlServerSinkOptions sinkOptions, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose, ColumnOptions? columnOptions = null)
            => loggerConfiguration.Sink(new MSSqlServerSink(connectionString, sinkOptions, columnOptions ?? new ColumnOptions()), new BatchingOptions(),
                restrictedToMinimumLevel);
    }
}

namespace Serilog.Sinks.MSSqlServer
{
    public sealed class MSSqlServerSinkOptions
    {
        public string SchemaName { get; set; } = "dbo";

        public string TableName { get; set; } = "";

        public bool AutoCreateSqlTable { get; set; }
    }

    public sealed class ColumnOptions
    {
        public ICollection<SqlColumn> AdditionalColumns { get; set; } = [];
    }

    public sealed class SqlColumn(string columnName, SqlDbType dataType, bool allowNull = true, int dataLength = -1)
    {
        public string ColumnName { get; set; } = columnName;

        public SqlDbType DataType { get; set; } = dataType;

        public bool AllowNull { get; set; } = allowNull;

        public int DataLength { get; set; } = dataLength;
    }

    internal sealed class MSSqlServerSink(string connectionString, MSSqlServerSinkOptions options, ColumnOptions columns) : IBatchedLogEventSink
    {
        private bool _tableCreated;

        private string Table => $"[{options.SchemaName}].[{options.TableName}]";

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            if (options.AutoCreateSqlTable && !_tableCreated)
            {
                var additional = columns.AdditionalColumns.Select(c =>
                    $", [{c.ColumnName}] {(c.DataType is SqlDbType.Int or SqlDbType.BigInt or SqlDbType.SmallInt or SqlDbType.TinyInt or SqlDbType.Bit ? "INTEGER" : "TEXT COLLATE NOCASE")}{(c.AllowNull ? "" : " NOT NULL")}");
                await using var create = new SqlCommand($"CREATE TABLE IF NOT EXISTS {Table} ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [Message] TEXT, "
                    + $"[MessageTemplate] TEXT, [Level] TEXT, [TimeStamp] TEXT NOT NULL, [Exception] TEXT, [Properties] TEXT{string.Concat(additional)})", connection);
                await create.ExecuteNonQueryAsync();
                _tableCreated = true;
            }
            var names = columns.AdditionalColumns.Select(c => c.ColumnName).ToList();
            var sql = $"INSERT INTO {Table} ([Message], [MessageTemplate], [Level], [TimeStamp], [Exception], [Properties]{string.Concat(names.Select(n => $", [{n}]"))}) "
                + $"VALUES (@Message, @MessageTemplate, @Level, @TimeStamp, @Exception, @Properties{string.Concat(names.Select((_, i) => $", @c{i}"))})";
            await using var transaction = await connection.BeginTransactionAsync();
            // Each event is written as its own INSERT inside one transaction, while the real sink
            // writes a batch with SqlBulkCopy by default.
            foreach (var e in batch)
            {
                await using var insert = new SqlCommand(sql, connection) { Transaction = transaction };
                insert.Parameters.AddWithValue("@Message", e.RenderMessage());
                insert.Parameters.AddWithValue("@MessageTemplate", e.MessageTemplate.Text);
                insert.Parameters.AddWithValue("@Level", e.Level.ToString());
                insert.Parameters.AddWithValue("@TimeStamp", e.Timestamp.LocalDateTime);
                insert.Parameters.AddWithValue("@Exception", (object?)e.Exception?.ToString() ?? DBNull.Value);
                insert.Parameters.AddWithValue("@Properties", new XElement("properties",
                    e.Properties.Select(p => new XElement("property", new XAttribute("key", p.Key), Text(p.Value)))).ToString(SaveOptions.DisableFormatting));
                for (var i = 0; i < names.Count; i++)
                    insert.Parameters.AddWithValue($"@c{i}", e.Properties.TryGetValue(names[i], out var value) ? Text(value) ?? (object)DBNull.Value : DBNull.Value);
                await insert.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
        }

        private static string? Text(LogEventPropertyValue value) => value is ScalarValue scalar ? scalar.Value?.ToString() : value.ToString();
    }
}
