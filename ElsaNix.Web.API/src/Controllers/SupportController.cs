/*
 * Serves a seller's support conversation: GET lists messages and marks replies as seen, and POST
 * stores a new message and returns it. Both actions first ask Shop() for a shop id, so non-cloud
 * installs or an unready store get an empty, unavailable list or a 400. The caller's numeric id
 * and Admin role are passed to the store to choose the messages, and the id also decides which
 * replies count as new.
 */
using System.Security.Claims;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

/// <summary>
/// Support messages of a shop's users; only the cloud takes them, under the shop they arrive with.
/// </summary>
[Route("api/Support")]
[ApiController]
[AlwaysAvailable]
[Authorize(Policy = "SellerScoped")]
public class SupportController : ControllerBase
{
    private readonly PlatformSupport _support;
    private readonly ITenantAccessor _tenants;

    public SupportController(PlatformSupport support, ITenantAccessor tenants)
    {
        _support = support;
        _tenants = tenants;
    }

    /// <summary>Your support conversation — admins see every message of the shop (they answer for it)</summary>
    [HttpGet]
    [SwaggerOperation(Summary = "پیام‌های پشتیبانی من (ادمین: همه‌ی پیام‌های فروشگاه) و اینکه از این سرور فرستاده می‌شود یا نه")]
    public IActionResult Get()
    {
        // the reply alert — 200 with Available = false where no messages are taken
        Response.Headers.CacheControl = "no-store";
        var shopId = Shop();
        if (shopId is null)
        {
            return Ok(Wrap(new SupportDto(false, [])));
        }
        var me = UserId();
        // ToList builds every item, NewReply included, before MarkSeen runs below, so this
        // response can still flag replies that this same read is about to mark as seen.
        var items = _support.Of(shopId, me, User.IsInRole("Admin")).Select(m => Item(m, me)).ToList();
        _support.MarkSeen(shopId, me, DateTime.UtcNow);  // the bell drops once the seller has read it
        return Ok(Wrap(new SupportDto(true, items)));
    }

    /// <summary>Send the support a message (topic, text, optional phone for a reply)</summary>
    [HttpPost]
    [SwaggerOperation(Summary = "فرستادن پیام به پشتیبانی (موضوع، متن، شماره‌ی تماس اختیاری)")]
    public IActionResult Send([FromBody] SupportInput input)
    {
        var shopId = Shop();
        if (shopId is null)
        {
            return ApiProblem.Result(HttpContext, StatusCodes.Status400BadRequest, "از این نصب پیام فرستاده نمی‌شود؛ با تلفن یا ایمیل پشتیبانی تماس بگیرید");
        }
        var userId = UserId();
        // Without a name claim the id text stands in, for example "0" when the id claim was
        // missing.
        var name = User.FindFirstValue(ClaimTypes.Name) ?? userId.ToString();
        // A connection with no known remote address passes null for the IP.
        var message = _support.Send(shopId, userId, name, input, AppVersion.Server, HttpContext.Connection.RemoteIpAddress?.ToString(), DateTime.UtcNow);
        return Ok(new ApiResponse<SupportItemDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = "پیام شما فرستاده شد",
            Result = Item(message, userId),
        });
    }

    private string? Shop()
    {
        // Cloud tenancy and a ready store are both required; either one failing yields null.
        var id = _tenants.IsCloud && _support.Ready ? _tenants.CurrentId : null;
        // An empty tenant id counts as no shop, just like null.
        return id is { Length: > 0 } shopId ? shopId : null;
    }

    /// <summary>
    /// A missing or non-numeric id claim gives 0 instead of throwing.
    /// </summary>
    private int UserId() =>
        int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    /// <summary>
    /// NewReply needs a reply, no ReplySeenUtc and a message owned by the caller, so an admin never
    /// sees another user's reply flagged.
    /// </summary>
    private static SupportItemDto Item(SupportMessage m, int userId) => new(m.Id, m.Topic, m.Text, m.Phone, m.UserName, m.CreatedUtc, m.Status, m.Reply, m.RepliedUtc, m.Reply is not null && m.ReplySeenUtc is null && m.UserId == userId);

    private static ApiResponse<T> Wrap<T>(T result) => new()
    {
        Code = PublicMethods.GetResponseCode200(),
        Message = "OK",
        Result = result,
    };

    public sealed record SupportItemDto(string Id, string Topic, string Text, string? Phone, string UserName, DateTime CreatedUtc, string Status, string? Reply, DateTime? RepliedUtc, bool NewReply);
    public sealed record SupportDto(bool Available, List<SupportItemDto> Messages);
}
