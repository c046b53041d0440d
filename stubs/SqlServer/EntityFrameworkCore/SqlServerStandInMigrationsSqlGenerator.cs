// SQL Server stand-in (over SQLite): runs migrations that EF generated for SQL Server on SQLite.
// - SQL Server store types become SQLite ones (int/bigint/bit -> INTEGER, decimal -> TEXT as EF Core Sqlite keeps
//   decimals, nvarchar/datetime2/uniqueidentifier -> TEXT, varbinary/rowversion -> BLOB, datetimeoffset -> INTEGER
//   for the stand-in's UTC-ticks converter);
// - "SqlServer:Identity" columns become INTEGER PRIMARY KEY AUTOINCREMENT;
// - character columns get COLLATE NOCASE (SQL Server's default collation ignores case);
// - a rowversion column gets a generated value (DEFAULT randomblob(8)) and a trigger that renews it on every
//   UPDATE that doesn't set it, so a stale token still fails with DbUpdateConcurrencyException;
// - index filters, default values and computed columns written in T-SQL are translated (TSqlTranslator);
// - schemas are ignored (SQLite has one namespace), so table names must be unique across schemas.
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace SqlServerStandIn.EntityFrameworkCore;

public sealed class SqlServerStandInMigrationsSqlGenerator(
    MigrationsSqlGeneratorDependencies dependencies, IRelationalAnnotationProvider migrationsAnnotations)
    : SqliteMigrationsSqlGenerator(dependencies, migrationsAnnotations)
{
    private static readonly HashSet<string> CharacterTypes = new(StringComparer.OrdinalIgnoreCase)
        { "nvarchar", "varchar", "nchar", "char", "ntext", "text", "sysname", "xml" };

    protected override void ColumnDefinition(string? schema, string table, string name, ColumnOperation operation, IModel? model,
        MigrationCommandListBuilder builder)
    {
        var type = operation.ColumnType ?? GetColumnType(schema, table, name, operation, model);
        var typeName = type.Split('(')[0].Trim();
        operation.ColumnType = typeName.ToLowerInvariant() switch
        {
            "int" or "bigint" or "smallint" or "tinyint" or "bit" or "integer" or "datetimeoffset" => "INTEGER",
            "float" or "real" => "REAL",
            "varbinary" or "binary" or "image" or "rowversion" or "timestamp" or "blob" => "BLOB",
            _ => "TEXT"
        };
        if (operation["SqlServer:Identity"] != null && operation["Sqlite:Autoincrement"] == null)
            operation.AddAnnotation("Sqlite:Autoincrement", true);
        if (IsRowVersion(operation, type))
        {
            operation.IsRowVersion = true;
            operation.DefaultValueSql ??= "randomblob(8)";
        }
        if (operation.Collation is string collation && collation.Contains('_'))
            operation.Collation = collation.Contains("_CS", StringComparison.OrdinalIgnoreCase) || collation.Contains("BIN", StringComparison.OrdinalIgnoreCase)
                ? null : "NOCASE";
        else if (operation.Collation == null && CharacterTypes.Contains(typeName)) operation.Collation = "NOCASE";
        operation.DefaultValueSql = Translate(operation.DefaultValueSql, model);
        operation.ComputedColumnSql = Translate(operation.ComputedColumnSql, model);
        base.ColumnDefinition(schema, table, name, operation, model, builder);
    }

    protected override void Generate(CreateTableOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        base.Generate(operation, model, builder, terminate);
        if (terminate)
            foreach (var column in operation.Columns.Where(c => IsRowVersion(c, c.ColumnType)))
                RowVersionTrigger(operation.Name, column.Name, builder);
    }

    protected override void Generate(AddColumnOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate)
    {
        base.Generate(operation, model, builder, terminate);
        if (terminate && IsRowVersion(operation, operation.ColumnType)) RowVersionTrigger(operation.Table, operation.Name, builder);
    }

    protected override void Generate(CreateIndexOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        operation.Filter = Translate(operation.Filter, model);
        base.Generate(operation, model, builder, terminate);
    }

    protected override void Generate(SqlOperation operation, IModel? model, MigrationCommandListBuilder builder)
    {
        operation.Sql = Translate(operation.Sql, model)!;
        base.Generate(operation, model, builder);
    }

    private static bool IsRowVersion(ColumnOperation operation, string? type)
        => operation.IsRowVersion || type is not null && (type.Equals("rowversion", StringComparison.OrdinalIgnoreCase) || type.Equals("timestamp", StringComparison.OrdinalIgnoreCase));

    private static string? Translate(string? sql, IModel? model)
        => sql == null ? null : TSqlTranslator.Emit(TSqlTranslator.Generic(TSqlTranslator.Lex(sql), StandInModelInfo.For(model), new HashSet<string>(), 0));

    private void RowVersionTrigger(string table, string column, MigrationCommandListBuilder builder)
    {
        var helper = Dependencies.SqlGenerationHelper;
        var trigger = helper.DelimitIdentifier($"{table}_{column}_Renew");
        var quotedTable = helper.DelimitIdentifier(table);
        var quotedColumn = helper.DelimitIdentifier(column);
        builder.Append($"DROP TRIGGER IF EXISTS {trigger}").AppendLine(helper.StatementTerminator);
        EndStatement(builder);
        builder.Append($"CREATE TRIGGER {trigger} AFTER UPDATE ON {quotedTable} FOR EACH ROW WHEN NEW.{quotedColumn} IS OLD.{quotedColumn} ")
            .Append($"BEGIN UPDATE {quotedTable} SET {quotedColumn} = randomblob(8) WHERE rowid = NEW.rowid; END")
            .AppendLine(helper.StatementTerminator);
        EndStatement(builder);
    }
}
