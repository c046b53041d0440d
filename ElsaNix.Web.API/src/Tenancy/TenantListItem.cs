namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// One registry row, as the tenant list shows it.
/// </summary>
public sealed record TenantListItem(string Id, bool Disabled, string Database);
