namespace ElsaNix.Web.API.Tenancy;

/// <summary>
/// Result of a create operation. <paramref name="AdminPassword"/> is the only
/// time the plaintext credential exists anywhere — the caller is responsible
/// for handing it to the operator and never persisting it.
/// </summary>
public sealed record CreatedTenant(
    string Id,
    string Address,
    string Database,
    string SqlLogin,
    string AdminUserName,
    string AdminPassword,
    DateTime? TrialEndsUtc,
    string? ShopName = null);
