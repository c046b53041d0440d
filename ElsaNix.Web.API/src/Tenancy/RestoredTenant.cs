namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// Result of a restore operation. The URL is unchanged -- restore replaces
/// the database under the tenant's existing identity.
/// </summary>
/// <param name="SafetyBackupPath">
/// Where the database was written *before* being replaced.
/// </param>
public sealed record RestoredTenant(
    string Id,
    string Database,
    string SafetyBackupPath);
