/*
 * Defines the request and paging records for the platform-admin API and the abstract base that its
 * controllers derive from. The base requires the PlatformAdmin authentication scheme and exposes
 * the signed-in admin's name and remote IP. It writes audit entries with those two values filled
 * in, wraps results in the shared ApiResponse shape and turns errors into problem results through
 * ApiProblem.
 */
using System.Security.Claims;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ElsaNix.Web.API.Admin.Controllers;

/// <summary>
/// A page of a list.
/// </summary>
public sealed record AdminPage<T>(IReadOnlyList<T> Items, int Total, int Page, int Size);

public sealed record AdminLoginRequest(
    string UserName, string Password, string Code, long? ClientTime = null);

public sealed record AdminPasswordRequest(
    string Current, string Code, string NewPassword, long? ClientTime = null);

public sealed record AdminMarketerSettingsRequest(
    decimal DefaultPercent, Dictionary<string, decimal> FeePercent, int PayoutDays);

public sealed record AdminReferralRequest(string? Kind, string? Target, string? MarketerId);

public sealed record AdminCommissionEntryRequest(string? Kind, long AmountRial, string? Note);

public sealed record AdminShopCreateRequest(string Id, string Name, string Branch, string Admin);

public sealed record AdminShopDeleteRequest(string Confirm, bool KeepDatabase, bool NoBackup);

public sealed record AdminPricesRequest(
    Dictionary<string, Dictionary<string, long>> PricesRial,
    Dictionary<string, Dictionary<string, long>>? LicensePricesRial = null);

/// <summary>
/// What every platform-admin endpoint has: a cookie that's valid and the action
/// recorded in the audit log. Keep it thin — the logic lives in the services this calls.
/// </summary>
[ApiController]
[AlwaysAvailable]
[Authorize(AuthenticationSchemes = "PlatformAdmin")]
[ApiExplorerSettings(IgnoreApi = true)]
public abstract class AdminControllerBase : ControllerBase
{
    private readonly AdminAudit audit;

    protected AdminControllerBase(AdminAudit audit) => this.audit = audit;

    protected AdminAudit Audit => audit;

    /// <summary>
    /// Name of the authenticated identity; null on anonymous requests.
    /// </summary>
    protected string? Admin => User.Identity?.Name;

    protected string? Ip => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// The current admin and IP are filled in here, so callers pass only the action, target and
    /// outcome.
    /// </summary>
    protected void Record(string action, string? target = null, bool ok = true, string? detail = null)
        => audit.Write(Admin, Ip, action, target, ok, detail);

    /// <summary>Wraps a result the way every ElsaNix API does.</summary>
    protected static ApiResponse<T> Wrap<T>(T result) => new()
    {
        Code = PublicMethods.GetResponseCode200(),
        Message = "OK",
        Result = result,
    };

    protected ObjectResult Problem(int status, string message) =>
        ApiProblem.Result(HttpContext, status, message, null, null);

    /// <summary>Clamps and slices a list into a page.</summary>
    protected static AdminPage<T> PageOf<T>(IEnumerable<T> list, int page, int size)
    {
        // Reuses the sequence when it is already a read-only list instead of copying it.
        var all = list as IReadOnlyList<T> ?? list.ToList();
        size = Math.Clamp(size, 10, 200);
        // Page count is a ceiling division that is never below 1: 45 items at size 10 gives
        // (45+9)/10 = 5, and an empty list still has one empty page.
        var last = Math.Max(1, (all.Count + size - 1) / size);
        // Out-of-range pages are clamped rather than rejected: asking for page 9 of 5 returns page
        // 5 with items 40 to 44, and Total stays the full count.
        page = Math.Clamp(page, 1, last);
        return new AdminPage<T>(
            all.Skip((page - 1) * size).Take(size).ToList(),
            all.Count, page, size);
    }
}
