namespace ElsaNix.Web.Domain.Tenancy;

/// <summary>
/// The server a new tenant's database is created on.
///
/// Configured in appsettings rather than the /system panel: the connection string
/// carries a login that must be able to CREATE DATABASE and CREATE LOGIN, and the
/// panel authenticates a single administrator, so storing a second login there is
/// not a stronger position than an appsettings value that never leaves the server.
///
/// When unset, provisioning is off and the flow answers that a database must be
/// chosen — the behavior every installation had before provisioning existed.
/// </summary>
public sealed class TenantProvisioningOptions
{
    /// <summary>
    /// A full connection string to the instance — server name, login, and the
    /// permissions to create databases. Not a per-tenant string: the tenant's own
    /// database is created from it, and that string is what gets written into the
    /// license the buyer downloads.
    /// </summary>
    public string ServerConnectionString { get; set; }

    /// <summary>
    /// Every tenant database is named `prefix + id`, e.g. ElsaNix_shop1, so all of
    /// them are recognizable at a glance.
    /// </summary>
    public string DatabasePrefix { get; set; } = "ElsaNix_";

    /// <summary>
    /// Creates a SQL login named after the tenant and grants it access to its own
    /// database only. On by default; it needs a login that may create logins at all,
    /// and an existing login can be named instead when it cannot.
    /// </summary>
    public bool CreateLogin { get; set; } = true;
}
