/*
 * Request and status records for shop management. ServerStatus folds disk and shop results into
 * one Ok flag.
 */
namespace ElsaNix.Web.API.Tenancy;

public sealed record TenantCreateRequest(
    string Id,
    string? ShopName = null,
    string? BranchName = null,
    string? AdminUserName = null,
    string? FromBackup = null,
    string? PlatformSignupId = null);

/// <summary>
/// Ok requires that no disk is Low and every shop has no problems; with no disks and no shops it is
/// true.
/// </summary>
public sealed record ServerStatus(DateTime CheckedAtUtc, IReadOnlyList<DiskSpace> Disks,
    IReadOnlyList<ShopStatus> Shops)
{
    /// <summary>آیا همه چیز در حالت عادی است.</summary>
    public bool Ok => Disks.All(d => !d.Low) && Shops.All(s => s.Problems.Count == 0);
}
