// SQL Server stand-in (over SQLite): what the T-SQL translation needs to know of the EF model: the schemas that
// table names carry in T-SQL (SQLite has one namespace), the scale of decimal columns, and the rowversion columns.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace SqlServerStandIn.EntityFrameworkCore;

internal sealed partial class StandInModelInfo
{
    private static readonly ConditionalWeakTable<IModel, StandInModelInfo> Cache = new();
    private static readonly StandInModelInfo Empty = new(null);

    private readonly Dictionary<(string Table, string Column), int> _decimalScales = [];
    private readonly Dictionary<string, string> _rowVersions = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase) { "dbo" };

    private StandInModelInfo(IModel? model)
    {
        foreach (var entityType in model?.GetEntityTypes() ?? [])
        {
            if (entityType.GetSchema() is string schema) Schemas.Add(schema);
            if (entityType.GetTableName() is not string table) continue;
            foreach (var property in entityType.GetProperties())
            {
                var column = property.GetColumnName();
                if ((Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType) == typeof(decimal))
                    _decimalScales[(table.ToUpperInvariant(), column.ToUpperInvariant())] =
                        property.GetColumnType() is string type && DecimalType().Match(type) is { Success: true } m
                            ? int.Parse(m.Groups[1].Value) : property.GetScale() ?? 2;
                else if (property.ClrType == typeof(byte[]) && property.IsConcurrencyToken && property.ValueGenerated == ValueGenerated.OnAddOrUpdate)
                    _rowVersions[table] = column;
            }
        }
    }

    public static StandInModelInfo For(IModel? model) => model == null ? Empty : Cache.GetValue(model, m => new StandInModelInfo(m));

    /// <summary>The scale SQL Server gives a decimal column (decimal(18,2) unless the model says otherwise).</summary>
    public int? DecimalScale(string table, string column)
        => _decimalScales.TryGetValue((table.ToUpperInvariant(), column.ToUpperInvariant()), out var scale) ? scale : null;

    /// <summary>
    /// EF's UPDATEs of rows with a rowversion also set a new one, so that the value EF reads back (RETURNING) is the
    /// row's new version; the table's trigger renews it for every other UPDATE.
    /// </summary>
    public string RenewRowVersions(string sql)
        => _rowVersions.Count == 0 ? sql : EfUpdate().Replace(sql, m => _rowVersions.TryGetValue(m.Groups[1].Value, out var column)
            ? $"{m.Value}\"{column}\" = randomblob(8), " : m.Value);

    [GeneratedRegex(@"^\s*(?:decimal|numeric)\s*\(\s*\d+\s*,\s*(\d+)\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex DecimalType();

    [GeneratedRegex("UPDATE \"([^\"]+)\" SET ")]
    private static partial Regex EfUpdate();
}
