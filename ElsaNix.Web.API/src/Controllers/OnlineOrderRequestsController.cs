using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.API.Controllers;

/// <summary>
/// بازبینی و مدیریت سفارش‌های آنلاین فروشگاه در POS، محدود به شعبهٔ کاربر.
/// </summary>
[ApiController]
[Route("api/POS/online-orders")]
[RequiresFeature(Domain.Licensing.Feature.Sales)]
[Authorize(Policy = "BranchScoped")]
[Authorize(Policy = "ManageOnlineOrders")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class OnlineOrderRequestsController(
    ApplicationDbContext db,
    StorefrontSettings storefront,
    Domain.Tenancy.ITenantAccessor tenants,
    OnlineOrderWorkflow workflow) : ControllerBase
{
    /// <summary>
    /// فروشگاه مجموعهٔ جاری را فقط در نسخهٔ ابری برمی‌گرداند و فقط وقتی که
    /// آزمایش سفارش فعال باشد یا فروشگاه منتشر شده و شعبهٔ سفارش داشته باشد.
    /// </summary>
    private StorefrontSite OrderSite()
    {
        // Null makes every endpoint answer 404, so outside the cloud edition these routes look
        // absent.
        if (!tenants.IsCloud)
        {
            return null;
        }

        var site = storefront.Find(tenants.Current.Id);
        // With the order pilot on, an unpublished site still qualifies. Without the pilot, the
        // site must be published and have a positive pilot branch.
        if (site == null ||
            (!storefront.OrderPilotEnabled(tenants.Current.Id) &&
             (!site.Published || site.OrderPilotBranchId <= 0)))
        {
            return null;
        }

        return site;
    }

    /// <summary>
    /// گزارش پیک فروشگاه و فعال بودن ارسال پستی تپین.
    /// </summary>
    [HttpGet("delivery")]
    [Authorize(Policy = "RequireAdmin")]
    public IActionResult DeliveryReport(
        [FromServices] StorefrontDelivery delivery,
        [FromServices] TapinShipping shipping)
    {
        var site = OrderSite();
        return site == null
            ? NotFound()
            : Ok(new
            {
                report = delivery.Report(tenants.CurrentId, site),
                tapin = shipping.Enabled(tenants.CurrentId, site)
            });
    }

    /// <summary>
    /// یک سناریوی پیک را برای فروشگاه جاری شبیه‌سازی می‌کند.
    /// </summary>
    [HttpPost("delivery/simulations/{scenario}")]
    [Authorize(Policy = "RequireAdmin")]
    public IActionResult SimulateDelivery(
        string scenario,
        [FromServices] StorefrontDelivery delivery)
    {
        var site = OrderSite();
        var report = site == null
            ? null
            : delivery.Simulate(tenants.CurrentId, site, scenario);

        // An unknown scenario and a missing site both give 404.
        return report == null ? NotFound() : Ok(report);
    }

    /// <summary>
    /// پیامک ارسال را برای سفارشی از همین فروشگاه که در مرحلهٔ ارسال است می‌فرستد.
    /// </summary>
    [HttpPost("{id:guid}/delivery/sms")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> NotifyShipping(
        Guid id,
        [FromServices] StorefrontDelivery delivery,
        CancellationToken ct)
    {
        var site = OrderSite();
        if (site == null)
        {
            return NotFound();
        }

        // The id must belong to this site's case and be Delivered or Shipped. Otherwise the
        // response is 404, the same as a missing order.
        var order = await db.Set<Domain.Entities.Sales.OnlineOrderRequest>()
            .AsNoTracking()
            .SingleOrDefaultAsync(
                x => x.Id == id &&
                     x.CaseId == site.CaseId &&
                     (x.Status == Domain.Entities.Sales.OnlineOrderStatus.Delivered ||
                      x.Status == Domain.Entities.Sales.OnlineOrderStatus.Shipped),
                ct);

        return order == null
            ? NotFound()
            : Ok(new
            {
                status = await delivery.Notify(
                    tenants.CurrentId,
                    site,
                    order)
            });
    }

    /// <summary>
    /// پیش‌فاکتور (quote) یا ثبت مرسوله (create) در تپین برای سفارشی از همین فروشگاه.
    /// </summary>
    [HttpPost("{id:guid}/delivery/tapin/{actionName}")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> TapinOrder(
        Guid id,
        string actionName,
        TapinParcel parcel,
        [FromServices] TapinShipping shipping,
        CancellationToken ct)
    {
        var site = OrderSite();
        // Any other action name gets 404 rather than 400. Only "create" sets the booking flag;
        // "quote" only prices.
        if (site == null || (actionName != "quote" && actionName != "create"))
        {
            return NotFound();
        }

        // Unlike the SMS endpoint, this lookup has no status filter, so an order in any status can
        // be quoted or booked.
        var order = await db.Set<Domain.Entities.Sales.OnlineOrderRequest>()
            .AsNoTracking()
            .SingleOrDefaultAsync(
                x => x.Id == id && x.CaseId == site.CaseId,
                ct);

        if (order == null)
        {
            return NotFound();
        }

        try
        {
            var result = await shipping.QuoteOrCreate(
                tenants.CurrentId,
                site,
                order,
                parcel,
                actionName == "create",
                ct);
            return Ok(result);
        }
        catch (Domain.Exceptions.DomainValidationException error)
        {
            return BadRequest(new { message = error.Message });
        }
    }

    /// <summary>
    /// وضعیت یا لیبل یک مرسولهٔ ثبت‌شدهٔ همان فروشگاه را از تپین می‌خواند.
    /// </summary>
    [HttpGet("{id:guid}/delivery/tapin/{actionName}")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> TapinReport(
        Guid id,
        string actionName,
        [FromServices] TapinShipping shipping,
        CancellationToken ct)
    {
        var site = OrderSite();
        if (site == null || (actionName != "track" && actionName != "label"))
        {
            return NotFound();
        }

        try
        {
            if (actionName == "track")
            {
                return Ok(await shipping.Track(tenants.CurrentId, site, id, ct));
            }

            var label = await shipping.Label(tenants.CurrentId, site, id, ct);
            return Ok(new { html = label });
        }
        catch (Domain.Exceptions.DomainValidationException error)
        {
            return BadRequest(new { message = error.Message });
        }
    }

    /// <summary>
    /// مدیر کل همهٔ سفارش‌های مجموعه را می‌بیند؛ کاربر شعبه فقط سفارش
    /// شعبهٔ خود را می‌بیند. صفحه‌بندی صریح است تا بار شبکه و پایگاه‌داده
    /// پیش‌بینی‌پذیر بماند.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        int page = 1,
        CancellationToken ct = default)
    {
        var site = OrderSite();
        if (site == null)
        {
            return NotFound();
        }

        // Keeps the Skip offset inside int range: the largest page gives (21,474,836 − 1) × 100 =
        // 2,147,483,500, just under int.MaxValue.
        if (page < 1 || page > 21_474_836)
        {
            return BadRequest();
        }

        var query = db.Set<Domain.Entities.Sales.OnlineOrderRequest>()
            .AsNoTracking()
            .Where(x => x.CaseId == site.CaseId);
        // Admins see every order in the case. Other users are limited to their own branch below.
        if (!User.IsInRole("Admin"))
        {
            var scope = Domain.Models.Common.ScopeHelper.BuildScope(User);
            if (scope.BranchId <= 0 || scope.SellerId <= 0)
            {
                // An account without a branch must never see an arbitrary
                // branch's private orders.
                return Forbid();
            }

            query = query.Where(x => x.BranchId == scope.BranchId);
        }

        var rows = await query.OrderByDescending(x => x.CreatedUtc)
            .ThenByDescending(x => x.Id)
            .Skip((page - 1) * 100)
            .Take(100)
            .ToListAsync(ct);
        return Ok(rows.Select(x => new
        {
            x.Id,
            x.BranchId,
            x.CreatedUtc,
            x.Total,
            status = x.Status.ToString().ToLowerInvariant(),
            delivery = x.Delivery.ToString(),
            pilot = !site.Published,
            x.DeliveryCharge,
            x.DeliveryAddress,
            x.BuyerPhone,
            x.ExpiresUtc,
            x.InvoiceId,
            x.TrackingCode,
            manualPaymentApproved = site.OrderPilotManualPaymentApproved,
            history = JsonSerializer.Deserialize<Domain.Entities.Sales.OnlineOrderEvent[]>(x.HistoryJson),
            items = JsonSerializer.Deserialize<Domain.Entities.Sales.OnlineOrderItem[]>(x.ItemsJson)
        }));
    }

    /// <summary>
    /// وضعیت یک سفارش را تغییر می‌دهد. برای وضعیت‌هایی که به پرداخت وابسته‌اند
    /// تأیید دستی تراکنش بانکی لازم است؛ ارسال می‌تواند مرجع و مبلغ را هم ثبت کند.
    /// </summary>
    [HttpPost("{id:guid}/status")]
    public async Task<IActionResult> UpdateStatus(
        Guid id,
        [FromBody] OrderAction action,
        CancellationToken ct)
    {
        var site = OrderSite();
        if (site == null)
        {
            return NotFound();
        }

        // Enum.TryParse also accepts numeric strings, so IsDefined rejects values like "999".
        // Requested and Reserved are never accepted from a request.
        if (!Enum.TryParse(action.Status, true, out
                Domain.Entities.Sales.OnlineOrderStatus status)
            || status == Domain.Entities.Sales.OnlineOrderStatus.Requested
            || status == Domain.Entities.Sales.OnlineOrderStatus.Reserved
            || !Enum.IsDefined(status))
        {
            return BadRequest();
        }

        // The value is trimmed before the 50-character check. A missing reference stays null and
        // passes.
        var reference = action.Reference?.Trim();
        if (reference?.Length > 50)
        {
            return BadRequest();
        }

        // Paid, which fulfils the order into its invoice, needs both the site-level manual payment
        // approval and the per-request bank confirmation. Either one alone yields 400.
        if (status == Domain.Entities.Sales.OnlineOrderStatus.Paid)
        {
            if (!site.OrderPilotManualPaymentApproved || !action.BankConfirmed)
            {
                return BadRequest(new
                {
                    message = "ابتدا تراکنش را در حساب بانکی بررسی کنید."
                });
            }
        }

        var scope = Domain.Models.Common.ScopeHelper.BuildScope(User);
        // Admins skip the branch check and their scope goes to the workflow unchanged. Other
        // accounts need both a branch and a seller.
        if (!User.IsInRole("Admin") &&
            (scope.BranchId <= 0 || scope.SellerId <= 0))
        {
            return Forbid();
        }

        var changed = await workflow.Transition(
            id,
            site.CaseId,
            scope,
            status,
            User.FindFirstValue(ClaimTypes.NameIdentifier),
            reference,
            action.Amount,
            ct);
        // Transition returning false is reported as 404, the same as an unknown id.
        return changed ? NoContent() : NotFound();
    }

    public sealed record OrderAction(
        string Status,
        string Reference,
        decimal? Amount,
        bool BankConfirmed);
}
