namespace ElsaNix.Web.Domain.Tenancy;

/// <summary>
/// A tenant: its id and the connection string of its own database.
/// The id is the hosted domain label when the installation is subdomain-routed;
/// otherwise it is an opaque key that resolves through licenses or configuration.
/// </summary>
public sealed record Tenant(string Id, string ConnectionString)
{
    /// <summary>
    /// The id of the installation itself. A request with no routable host — on a
    /// host with subdomain routing off — resolves here.
    /// </summary>
    public const string LocalId = "";

    public bool IsLocal => Id.Length == 0;
}
