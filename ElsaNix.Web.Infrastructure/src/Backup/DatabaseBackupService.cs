using System.Data.Common;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>
/// Copies the rows of every table of the application's model out of a database and back, over a
/// connection the caller has opened. Unlike SqlServerBackupService it needs no folder the server
/// can write to. A restore replaces all rows in one transaction and refuses an export of another
/// application or of a newer build.
/// </summary>
public sealed class DatabaseBackupService(ApplicationDbContext db)
{
    private sealed record Table(string Name, List<string> Columns, bool Identity);

    public async Task<BackupExportDto> Export(DbConnection connection, CancellationToken ct)
    {
        var export = new BackupExportDto { Migration = await LastMigrationAsync(connection, ct) };
        foreach (var table in Tables())
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $"SELECT {string.Join(", ", table.Columns.Select(Quote))} FROM {table.Name}";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var rows = new List<Dictionary<string, object?>>();
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>();
                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            export.Tables[table.Name] = rows;
        }
        return export;
    }

    /// <summary>
    /// currentMigration is this build's newest migration; migration ids start with their
    /// timestamp, so an export whose migration sorts after it comes from a newer build.
    /// </summary>
    public async Task<RestoredVersion> TryRestore(BackupExportDto export, DbConnection connection, string currentMigration, CancellationToken ct)
    {
        if (export.Migration is null) return RestoredVersion.NotElsaNix;
        if (string.CompareOrdinal(export.Migration, currentMigration) > 0) return RestoredVersion.Newer;

        var tables = Tables();
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Children are emptied before their parents and filled after them.
        foreach (var table in Enumerable.Reverse(tables))
            await ExecuteAsync(connection, tx, $"DELETE FROM {table.Name}", [], ct);
        foreach (var table in tables)
        {
            foreach (var row in export.Tables.GetValueOrDefault(table.Name) ?? [])
            {
                var columns = table.Columns.Where(row.ContainsKey).ToList();
                var sql = $"INSERT INTO {table.Name} ({string.Join(", ", columns.Select(Quote))}) VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
                // The exported keys are kept, so rows still point at each other.
                if (table.Identity)
                    sql = $"SET IDENTITY_INSERT {table.Name} ON; {sql}; SET IDENTITY_INSERT {table.Name} OFF;";
                await ExecuteAsync(connection, tx, sql, columns.Select(c => row[c]).ToArray(), ct);
            }
        }
        await tx.CommitAsync(ct);
        return RestoredVersion.Ok;
    }

    private static async Task<string?> LastMigrationAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId DESC";
        try
        {
            return await cmd.ExecuteScalarAsync(ct) as string;
        }
        // No history table: the database was not made by this application.
        catch (DbException)
        {
            return null;
        }
    }

    private static async Task ExecuteAsync(DbConnection connection, DbTransaction tx, string sql, object?[] values, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = "@p" + i;
            parameter.Value = values[i] ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private string Quote(string column) => db.GetService<ISqlGenerationHelper>().DelimitIdentifier(column);

    /// <summary>
    /// The model's tables, each after the tables it references. A row-version column is left
    /// out: the database writes it.
    /// </summary>
    private List<Table> Tables()
    {
        var sql = db.GetService<ISqlGenerationHelper>();
        var ordered = new List<IEntityType>();
        var seen = new HashSet<IEntityType>();
        void Visit(IEntityType type)
        {
            // Marked before its principals are visited, so a self reference or a cycle ends here.
            if (!seen.Add(type)) return;
            foreach (var fk in type.GetForeignKeys())
                Visit(fk.PrincipalEntityType);
            ordered.Add(type);
        }
        foreach (var type in db.Model.GetEntityTypes().Where(t => t.GetTableName() is not null))
            Visit(type);

        return ordered.Select(type =>
        {
            var store = StoreObjectIdentifier.Table(type.GetTableName()!, type.GetSchema());
            var properties = type.GetProperties().Where(p => !(p.IsConcurrencyToken && p.ValueGenerated == ValueGenerated.OnAddOrUpdate)).ToList();
            return new Table(
                sql.DelimitIdentifier(store.Name, store.Schema),
                properties.Select(p => p.GetColumnName(store)!).ToList(),
                properties.Any(p => p.IsPrimaryKey() && p.ValueGenerated == ValueGenerated.OnAdd));
        }).ToList();
    }
}
