/*
 * Serves the anonymous endpoints under api/platform: the public settings and price lists, shop
 * signup confirmed by an e-mailed code, activation fetches from installed servers, and the payment
 * gateway's return for license orders. Signups and orders are kept in PlatformData. The controller
 * looks them up through Signups() and Orders(), and it changes existing records only inside the
 * callback overloads of those methods. A signup is first started, then verified with its code, and
 * after that Status reports it. After each change that leaves work to do, the controller calls
 * PlatformWake.Poke. Every error goes out through ApiProblem with a status and a message.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Domain;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Tenancy;

namespace ElsaNix.Web.API.Platform;

/// <summary>
/// The body type for Buy, which ignores it and always answers 404.
/// </summary>
public sealed record LicenseBuyRequest(string ServerId, string Plan, int Months, string Name, string Email, string Mobile);

[ApiController]
[AllowAnonymous]
[AlwaysAvailable]
[Route("api/platform")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class PlatformController : ControllerBase
{
    /// <summary>
    /// Holds the signups, the orders and the mail queue; records are edited only inside its Signups
    /// and Orders callbacks.
    /// </summary>
    private PlatformData _data;
    private PlatformSales _sales;
    private PlatformWake _wake;
    private IOptionsMonitor<PlatformOptions> _platform;
    private IOptionsMonitor<TenancyOptions> _tenancy;
    private IOptionsMonitor<PaymentOptions> _payments;
    private IPaymentGateway _gateway;
    private ILogger<PlatformController> _log;

    /// <summary>
    /// The number of wrong codes a signup may take. Once CodeTries reaches 5, Verify answers
    /// expired even when the code is right.
    /// </summary>
    private const int CodeTries = 5;

    /// <summary>
    /// Passed to AddSignup together with the new code; Verify later compares the stored
    /// CodeExpiresUtc with the current time.
    /// </summary>
    private static readonly System.TimeSpan CodeLifetime = System.TimeSpan.FromMinutes(30);

    public PlatformController(PlatformData data, PlatformSales sales, PlatformWake wake, IOptionsMonitor<PlatformOptions> platform,
        IOptionsMonitor<TenancyOptions> tenancy, IOptionsMonitor<PaymentOptions> payments, IPaymentGateway gateway, ILogger<PlatformController> log)
    {
        _data = data;
        _sales = sales;
        _wake = wake;
        _platform = platform;
        _tenancy = tenancy;
        _payments = payments;
        _gateway = gateway;
        _log = log;
    }

    /// <summary>
    /// Reads CurrentValue on every access, so a reloaded configuration applies to the next request.
    /// </summary>
    private PlatformOptions Options => _platform.CurrentValue;

    [HttpGet("info")]
    public IActionResult Info()
    {
        var platform = Options;
        var payments = _payments.CurrentValue;
        var licensePrices = payments.LicensePrices().Select(x => new { plan = x.Item1.Code, title = x.Item1.Title, Months = x.Item2, AmountRial = x.Item3 });
        // Take(0) gives an empty sequence of the same anonymous type, so the variable can be
        // reassigned; cloud prices are listed only once the gateway is ready.
        var cloudPrices = licensePrices.Take(0);
        if (payments.GatewayReady)
        {
            cloudPrices = payments.Prices().Select(x => new { plan = x.Item1.Code, title = x.Item1.Title, Months = x.Item2, AmountRial = x.Item3 });
        }
        // Each login flag needs Ready plus its own channel. sellerTerms stays null until the terms
        // are approved, and eligiblePlans lists the codes that PlanCatalog.SupportsOnlineSales
        // accepts.
        return Ok(new { signup = _sales.SignupOpen, emailCode = platform.EmailReady, baseDomain = _tenancy.CurrentValue.BaseDomain, trialDays = 7, licenseSales = _sales.LicenseSalesOpen, account = platform.Ready && (platform.EmailReady || platform.SmsReady), emailLogin = platform.Ready && platform.EmailReady, smsLogin = platform.Ready && platform.SmsReady, onboarding = platform.OnboardingOpen, onlineSales = new { code = "OnlineSales", years = 1, sellerTerms = platform.SellerTermsApproved ? "2026-11-25" : null, eligiblePlans = PlanCatalog.All.Where(PlanCatalog.SupportsOnlineSales).Select(static plan => plan.Code) }, licensePrices, cloudPrices });
    }

    [HttpGet("signup/check")]
    public IActionResult Check([FromQuery] string? shop)
    {
        // The shop name is trimmed and lowercased before the check, so " MyShop " is checked as
        // "myshop"; a missing name passes through as null.
        var problem = _sales.ShopProblem(shop?.Trim().ToLowerInvariant());
        return Ok(new { problem });
    }

    [HttpPost("signup")]
    [EnableRateLimiting("PlatformSignup")]
    public IActionResult Start([FromBody] SignupStartRequest request)
    {
        if (!string.IsNullOrEmpty(request.Website))   // honeypot
        {
            return Problem(400, "درخواست نامعتبر است");
        }

        var email = EmailPlan.NormalizeAddress(request.Email);
        // While signup is open, an address that does not normalize is refused; otherwise AddSignup
        // receives an empty string.
        if (email is null && _sales.SignupOpen)
        {
            return Problem(400, "ایمیل درست نیست");
        }

        // The plain code goes to AddSignup and to the e-mail below. Verify later compares
        // PlatformData.Hash(Id, code) with the stored CodeHash.
        var code = EmailPlan.NewCode();
        SignupRecord record;
        try
        {
            record = _sales.AddSignup(request.Shop, request.ShopName, request.Mobile, email ?? "", "code", HttpContext.Connection.RemoteIpAddress?.ToString(), code, CodeLifetime, request.Ref);
        }
        catch (PlatformProblem problem)
        {
            // A PlatformProblem from AddSignup goes to the client with its own status and message.
            return Problem(problem.Status, problem.Message);
        }

        // The code goes out through the mail queue, so a slow mail relay can't hold the signup's request.
        _data.Enqueue(record.Email, PlatformEmails.SignupCode(record.ShopName, code));

        return Ok(new { id = record.Id, status = record.Status });
    }

    [HttpPost("signup/verify")]
    [EnableRateLimiting("PlatformSignup")]
    public IActionResult Verify([FromBody] SignupVerifyRequest request)
    {
        var now = System.DateTime.UtcNow;
        var code = EmailPlan.ToLatinDigits(request.Code?.Trim() ?? "");   // Persian digits accepted in the form

        // Lookup, checks and update all run in one Signups callback, and the returned string
        // carries the outcome out. Expiry and the try limit are tested before the code, so a right
        // code that arrives late is still refused. Example: with CodeTries at 4, a wrong code
        // raises it to 5, and the next attempt answers expired.
        var state = _data.Signups<string>(list =>
        {
            var record = list.FirstOrDefault(x => x.Id == request.Id);
            if (record is null)
            {
                return "notfound";
            }
            if (record.Status != "code")
            {
                // A record already past the code stage falls through to Status, so repeating a
                // verify just returns the current state.
                return "done";
            }
            if (record.CodeExpiresUtc < now || record.CodeTries >= CodeTries)
            {
                return "expired";
            }

            if (record.CodeHash != PlatformData.Hash(record.Id, code))
            {
                record.CodeTries++;
                return "wrong";
            }
            record.Status = "verified";
            record.VerifiedUtc = now;
            // Clearing the hash means the same code can't verify again.
            record.CodeHash = null;
            return "ok";
        });
        switch (state)
        {
            case "notfound":
                return Problem(404, "این ثبت\u200Cنام پیدا نشد؛ دوباره ثبت\u200Cنام کنید");
            case "expired":
                return Problem(400, "کد منقضی شد یا چند بار اشتباه زده شد؛ دوباره ثبت\u200Cنام کنید");
            case "wrong":
                return Problem(400, "کد درست نیست");
        }
        // Both "ok" and "done" reach this point.
        _wake.Poke();
        return Status(request.Id);
    }

    [HttpGet("signup/status")]
    public IActionResult Status([FromQuery] string id)
    {
        var record = _data.Signups().FirstOrDefault(x => x.Id == id);
        if (record is null)
        {
            return Problem(404, "این ثبت\u200Cنام پیدا نشد");
        }

        return Ok(new { id = record.Id, status = record.Status, shop = record.Shop, address = "https://" + record.Shop + "." + _tenancy.CurrentValue.BaseDomain, email = record.Email });
    }
    [HttpPost("license")]
    public IActionResult Buy([FromBody] LicenseBuyRequest request)
    {
        return Problem(404, "خرید لایسنس به «حساب من» در سایت فروش\u200Cآرا رفته است؛ آنجا با ایمیل خود وارد شوید");
    }

    [HttpPost("activation")]
    [EnableRateLimiting("PlatformActivation")]
    public IActionResult Activate([FromBody] ActivationFetchRequest request, [FromServices] PlatformActivations activations)
    {
        // Returns 503 while the platform is not Ready, before the activation store is touched.
        if (!Options.Ready)
        {
            return Problem(503, "فعال\u200Cسازی آنلاین الان در دسترس نیست؛ کمی بعد دوباره امتحان کنید");
        }

        // Fetch gets the code, the server id, the activate flag, the caller's IP, the version and
        // the time. body is the license on Ok and the error text otherwise.
        var (result, body) = activations.Fetch(request.Code, request.ServerId, request.Activate, HttpContext.Connection.RemoteIpAddress?.ToString(), request.Version, System.DateTime.UtcNow);
        switch (result)
        {
            case FetchResult.Ok:
                return Ok(new { license = body });
            case FetchResult.Pending:
                _wake.Poke();
                // Pending pokes the wake and answers 202 with pending set.
                return StatusCode(StatusCodes.Status202Accepted, new { pending = true });
            case FetchResult.Stopped:
                // Disabled, or the code has been assigned to another server: no license.
                _log.LogInformation("[Platform] Activation refused to a server it moved from (or turned off)");
                return Problem(409, body);
            default:
                return Problem(400, body);
        }
    }

    [HttpGet("license/callback")]
    public async Task<IActionResult> Callback([FromQuery(Name = "Authority")] string? authority, [FromQuery(Name = "Status")] string? status, CancellationToken ct)
    {
        // A blank Authority, or one that no order matches, sends the buyer to the buy page with
        // e=unknown.
        var order = string.IsNullOrWhiteSpace(authority) ? null : _data.Orders().FirstOrDefault(o => o.Authority == authority);
        if (order is null)
        {
            return Redirect(Options.Site + "/buy/?e=unknown");
        }

        // Only pending orders are changed, so a repeated callback after settling goes straight to
        // the redirect.
        if (order.Status == "pending")
        {
            // Any Status other than OK, compared without case and including a missing one, cancels
            // the order.
            if (!string.Equals(status, "OK", System.StringComparison.OrdinalIgnoreCase))
            {
                // The buyer left the gateway.
                Change(order.Id, o => o.Status = "cancelled");
            }
            else
            {
                // Verified with the gateway using the Authority the buyer came back with.
                var verify = await _gateway.VerifyAsync(order.AmountRial, authority!, ct);
                // VerifyAsync runs outside the Orders callback, so the status is checked again
                // inside it before anything is written.
                Change(order.Id, o =>
                {
                    if (o.Status != "pending")
                    {
                        return;   // Already settled by another request.
                    }
                    if (verify.Ok)
                    {
                        o.Status = "paid";
                        o.RefId = verify.RefId;
                        o.CardPan = verify.CardPan;
                        o.PaidUtc = System.DateTime.UtcNow;
                    }
                    else
                    {
                        o.Status = "failed";
                        o.Problem = verify.Error;
                    }
                });
                // Only a verified payment is logged and pokes the wake.
                if (verify.Ok)
                {
                    _log.LogInformation("[Platform] License order {OrderId} paid {Amount} Rial, ref {RefId}", order.Id, order.AmountRial, verify.RefId);
                    _wake.Poke();
                }
            }
        }

        if (order.ForActivation)
        {
            // The order is read again so the redirect shows the status that Change wrote; the
            // earlier object is used if the order is gone.
            var fresh = _data.Orders().FirstOrDefault(o => o.Id == order.Id) ?? order;
            var paid = fresh.Status is "paid" or "issued";
            // Paid or issued map to "paid", and a still-pending order maps to "cancelled";
            // anything else passes as it is, so a failed verify gives paid=failed.
            var ended = paid ? "paid" : fresh.Status == "pending" ? "cancelled" : fresh.Status;
            var refId = fresh.RefId;
            // The ref parameter is added only when a RefId exists, and it is URL-escaped.
            var refPart = refId is null ? "" : "&ref=" + System.Uri.EscapeDataString(refId);
            return Redirect($"{Options.Site}/account/?paid={ended}&install={System.Uri.EscapeDataString(order.Id)}{refPart}");
        }
        // Orders that aren't for activation return with their id and key, which Order checks.
        return Redirect($"{Options.Site}/buy/?o={order.Id}&k={order.Key}");
    }

    [HttpGet("license/order")]
    public IActionResult Order([FromQuery] string? o, [FromQuery] string? k)
    {
        var order = _data.Orders().FirstOrDefault(x => x.Id == o);
        // A missing order and a wrong key give the same 404.
        if (order is null || !EmailPlan.SameTokens(order.Key, k))
        {
            return Problem(404, "این سفارش پیدا نشد");
        }

        // The license content is sent only once the order is issued; the plan title falls back to
        // the raw plan code.
        return Ok(new { id = order.Id, status = order.Status, serverId = order.ServerId, plan = PlanCatalog.Find(order.Plan)?.Title ?? order.Plan, months = order.Months, amountRial = order.AmountRial, refId = order.RefId, lastDay = order.LastDay, fileName = order.LicenseFileName, license = order.Status == "issued" ? order.LicenseContent : null });
    }

    /// <summary>
    /// Applies a change to the order with this id inside an Orders callback; an unknown id changes
    /// nothing. The bool result only fills the generic slot.
    /// </summary>
    private void Change(string id, System.Action<LicenseOrder> change)
    {
        _data.Orders<bool>(list =>
        {
            var order = list.FirstOrDefault(x => x.Id == id);
            if (order is not null)
            {
                change(order);
            }
            return true;
        });
    }

    /// <summary>
    /// Every error response here is built by ApiProblem.Result.
    /// </summary>
    private ObjectResult Problem(int status, string message)
    {
        return ApiProblem.Result(HttpContext, status, message);
    }
}
