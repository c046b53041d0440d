namespace ElsaNix.Web.API.Tenancy;

/// <summary>What a delete removed and what it left behind.</summary>
/// <param name="BackupPath">
/// The database, backed up before the drop. Null when the delete ran
/// without a backup.
/// </param>
public sealed record DeletedTenant(
    string Id,
    string Database,
    bool DatabaseDropped,
    string? BackupPath);
