namespace ElsaNix.Web.Infrastructure.Backup;

/// <summary>
/// A database's rows, table by table (rows are column name to value), with the newest migration
/// applied to it; null there means the database was not made by this application.
/// </summary>
public sealed class BackupExportDto
{
    public string? Migration { get; set; }

    public Dictionary<string, List<Dictionary<string, object?>>> Tables { get; set; } = new();
}
