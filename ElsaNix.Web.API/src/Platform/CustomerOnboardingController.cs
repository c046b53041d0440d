/*
 * Serves the onboarding API that account holders use on the platform host: their shops, case
 * details and edits, seen markers, seller terms, support tickets, documents, quotes with
 * acceptance and payment, and order-pilot settings. Most actions go through ForCase and
 * ForAccount, which check the platform-host marker, onboarding readiness and the account resolved
 * from the X-ElsaNix-Account header, and turn DomainValidationException into 400. OrderPilot,
 * PayQuote and Upload repeat those checks inline. Payment takes two requests: PayQuote gets a
 * gateway authority and attaches it to the quote, then QuoteCallback verifies it, confirms the
 * payment and redirects the browser back to the site.
 */
using System.Text.Json;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QRCoder;

namespace ElsaNix.Web.API.Platform;

/// <summary>
/// The framework enforces no authentication here, so identity comes only from the account header.
/// Responses are never cached, and the routes are hidden from API exploration.
/// </summary>
[ApiController]
[AllowAnonymous]
[AlwaysAvailable]
[Route("api/platform/account/onboarding")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class CustomerOnboardingController(
    CustomerAccounts accounts, PlatformOnboarding onboarding, StorefrontSettings storefront) : ControllerBase {
    public sealed record TicketInput(string Text);
    /// <summary>
    /// A BranchId of 0 passes validation without matching any branch. When UpdateDelivery is false,
    /// FixedDeliveryCharge is ignored.
    /// </summary>
    public sealed record PilotInput(
        int BranchId, decimal? FixedDeliveryCharge = null, bool UpdateDelivery = false);

    /// <summary>
    /// GET and PUT share one route. Both load the branch list, because PUT validates the chosen
    /// branch against it.
    /// </summary>
    [HttpGet("{shop}/order-pilot")]
    [HttpPut("{shop}/order-pilot")]
    public async Task<IActionResult> OrderPilot(
        string shop, [FromServices] ITenantAccessor tenants, [FromServices] TenantInitializer initializer,
        [FromServices] IServiceScopeFactory scopes, [FromServices] PlatformData data, CancellationToken ct) {
        if (!OnPlatformHost) return Missing();
        if (!onboarding.Ready) return Unavailable();
        string? account = Account();
        if (account == null) return SignedOut();
        OnboardingCase? item = onboarding.Find(account, shop);
        // The site is looked up only when the account has a case for the shop. A published site
        // yields 404, so these settings can be read and changed only before publishing.
        StorefrontSite? site = item == null ? null : storefront.Find(shop, null);
        if (site == null || site.Published) return Missing();
        Tenant? tenant = tenants.Find(shop);
        if (tenant == null) return Missing();
        // The tenant must be initialized first. Use is entered before the scope is created, so the
        // context is resolved while this tenant is selected. Both are disposed in reverse order
        // when the method ends.
        if (!await initializer.EnsureReadyAsync(tenant)) return Unavailable();
        using IDisposable scoped = tenants.Use(tenant);
        using IServiceScope scope = scopes.CreateScope();
        ApplicationDbContext db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Lists only active branches of active sellers, sorted by name, as Id and Name pairs.
        var branches = await db.Set<ElsaNix.Web.Domain.Entities.Org.Branch>()
            .AsNoTracking()
            .Where(b => b.IsActive && b.Seller.IsActive)
            .OrderBy(b => b.Name)
            .Select(b => new { b.Id, b.Name })
            .ToListAsync(ct);
        if (HttpMethods.IsGet(Request.Method)) {
            return Ok(new {
                branches,
                branchId = site.OrderPilotBranchId,
                fixedDeliveryCharge = site.OrderPilotFixedDeliveryCharge,
            });
        }
        // Non-JSON content and malformed JSON both get the same 400 instead of an exception.
        if (!Request.HasJsonContentType()) return Problem(400, "اطلاعات شعبه معتبر نیست.");
        PilotInput? input;
        try { input = await Request.ReadFromJsonAsync<PilotInput>(ct); }
        catch (JsonException) { return Problem(400, "اطلاعات شعبه معتبر نیست."); }
        if (input == null || (input.BranchId != 0 && !branches.Any(b => b.Id == input.BranchId)))
            return Problem(400, "یک شعبهٔ فعال انتخاب کنید.");
        // A charge is checked only when UpdateDelivery is true and a value is given. Example:
        // 150000.5 fails because Truncate gives 150000, and -1 and 100,000,001 fall out of range.
        // A null charge with UpdateDelivery true passes and clears the stored charge.
        if (input.UpdateDelivery && input.FixedDeliveryCharge is decimal charge &&
            (charge < 0 || charge > 100_000_000 || charge != decimal.Truncate(charge)))
            return Problem(400, "هزینهٔ ارسال را به ریال و به‌صورت عدد صحیح وارد کنید.");
        // The change is applied inside data.Onboarding to the case found again by Id on the "web"
        // channel. item! holds because a non-null site implies a non-null item.
        return data.Onboarding<IActionResult>(cases => {
            OnboardingCase? found = cases.SingleOrDefault(c =>
                c.Id == item!.Id && c.Channel == "web");
            if (found == null) return Missing();
            found.OrderPilotBranchId = input.BranchId;
            if (input.UpdateDelivery) {
                found.OrderPilotFixedDeliveryCharge = input.FixedDeliveryCharge;
                // The delivery setting is marked configured even when the charge was set to null.
                found.OrderPilotDeliveryConfigured = true;
            }
            return NoContent();
        });
    }

    /// <summary>
    /// simulationAvailable is true only for a quote with no gateway authority yet, in a shop where
    /// payment simulation is enabled.
    /// </summary>
    [HttpGet("{shop}/quotes")]
    public IActionResult Quotes(string shop) =>
        ForCase(shop, item => Ok(item.Quotes.Select(quote => new {
            quote.Id, quote.Lines, quote.AmountRial, quote.CreatedUtc, quote.AcceptedUtc,
            quote.PaidUtc, quote.InvoiceNo, quote.AddOnUntilUtc, quote.Superseded,
            quote.Simulated, simulationAvailable = quote.Authority == null &&
            storefront.PaymentSimulationEnabled(shop),
        })));

    /// <summary>
    /// The conditions short-circuit, so Simulate runs only over HTTPS, with simulation enabled and
    /// an outcome of "success" or "cancel". Any failed condition, or Simulate returning false,
    /// gives 404.
    /// </summary>
    [HttpPost("{shop}/quotes/{id}/simulate/{outcome}")]
    public IActionResult SimulateQuote(
        string shop, string id, string outcome, [FromServices] OnboardingQuotes quotes) =>
        ForCase(shop, item => Request.IsHttps && storefront.PaymentSimulationEnabled(shop) &&
            outcome is "success" or "cancel" &&
            quotes.Simulate(item.Id, id, outcome == "success", DateTime.UtcNow)
            ? NoContent() : Missing());

    [HttpPost("{shop}/quotes/{id}/accept")]
    public IActionResult AcceptQuote(string shop, string id, [FromServices] OnboardingQuotes quotes) =>
        ForCase(shop, item =>
            quotes.Accept(item.Id, id, DateTime.UtcNow) == null ? Missing() : NoContent());

    /// <summary>
    /// Only an accepted, unpaid quote that is not superseded can be paid, and only over HTTPS with
    /// the gateway ready.
    /// </summary>
    [HttpPost("{shop}/quotes/{id}/pay")]
    public async Task<IActionResult> PayQuote(
        string shop, string id, [FromServices] OnboardingQuotes quotes,
        [FromServices] IPaymentGateway gateway, [FromServices] IOptionsMonitor<PaymentOptions> options,
        CancellationToken ct) {
        if (!OnPlatformHost || !Request.IsHttps) return Missing();
        if (!onboarding.Ready || !options.CurrentValue.GatewayReady) return Unavailable();
        string? account = Account();
        if (account == null) return SignedOut();
        OnboardingCase? item = onboarding.Find(account, shop);
        OnboardingQuote? quote = item?.Quotes.SingleOrDefault(q =>
            q.Id == id && !q.Superseded && q.AcceptedUtc.HasValue && !q.PaidUtc.HasValue);
        if (quote == null) return Missing();
        // A quote whose prerequisites no longer hold gets 409 instead of 404.
        if (!quotes.Payable(item!, quote))
            return Problem(409, "پیش‌نیاز یکی از ردیف‌ها تغییر کرده است.");
        PaymentOptions payment = options.CurrentValue;
        // A quote that already has an authority reuses it, so repeated calls return the same URL
        // without a new gateway request.
        if (quote.Authority != null)
            return Ok(new { url = QuotePaymentUrl(payment, quote.Authority) });
        // With a relay, a quote "q1" calls back to relay + "back/quote/q1/". Without one, the
        // callback is this host's quote-callback route over https.
        string callback = payment.Relay is { } relay
            ? relay + "back/quote/" + quote.Id + "/"
            : "https://" + Request.Host.Host + "/api/platform/account/onboarding/quote-callback/" + quote.Id;
        GatewayStart start = await gateway.RequestAsync(
            quote.AmountRial, callback, "خدمات راه‌اندازی فروش‌آرا", ct);
        if (!start.Ok) return Unavailable();
        // AttachPayment may reject the authority with a validation error (400). A null result or a
        // missing authority gives 404.
        try {
            OnboardingQuote? attached = quotes.AttachPayment(item!.Id, quote.Id, start.Authority);
            return attached?.Authority is { } authority
                ? Ok(new { url = QuotePaymentUrl(payment, authority) })
                : Missing();
        } catch (ElsaNix.Web.Domain.Exceptions.DomainValidationException ex) {
            return Problem(400, ex.Message);
        }
    }

    /// <summary>
    /// No account check here: the quote is found only by id and authority among payable quotes
    /// across all cases. The authority must be 1 to 100 characters and the status "OK".
    /// </summary>
    [HttpGet("quote-callback/{id}")]
    public async Task<IActionResult> QuoteCallback(
        string id, [FromQuery(Name = "Authority")] string? authority,
        [FromQuery(Name = "Status")] string? status, [FromServices] PlatformData data,
        [FromServices] OnboardingQuotes quotes, [FromServices] IPaymentGateway gateway,
        [FromServices] IOptionsMonitor<PlatformOptions> options, CancellationToken ct) {
        if (!OnPlatformHost || !Request.IsHttps) return Missing();
        OnboardingQuote? quote = authority?.Length is > 0 and <= 100 && status == "OK"
            ? data.Onboarding().SelectMany(item => item.Quotes.Where(q => quotes.Payable(item, q)))
                .SingleOrDefault(q => q.Id == id && q.Authority == authority)
            : null;
        if (quote != null) {
            // The quote's own stored amount is verified. Confirmation happens only when the
            // gateway reports Ok with a non-empty RefId.
            GatewayVerify verified = await gateway.VerifyAsync(quote.AmountRial, authority!, ct);
            if (verified is { Ok: true, RefId.Length: > 0 })
                quotes.Confirm(quote.Id, authority!, verified.RefId!, DateTime.UtcNow);
        }
        // Every outcome, including a failed verification, redirects to the account page.
        return Redirect(options.CurrentValue.Site + "/account/");
    }

    /// <summary>
    /// A relay gets the authority as an escaped "a" query value. Otherwise the configured BaseUrl,
    /// without its trailing slash, is used, or the sandbox or production gateway host when it is
    /// blank. Example: BaseUrl "x/" and authority "A1" give "x/pg/StartPay/A1".
    /// </summary>
    private static string QuotePaymentUrl(PaymentOptions settings, string authority) =>
        settings.Relay is { } relay
            ? relay + "?a=" + Uri.EscapeDataString(authority)
            : (string.IsNullOrWhiteSpace(settings.Zarinpal.BaseUrl)
                  ? "https://" + (settings.Zarinpal.Sandbox ? "sandbox" : "payment") + ".zarinpal.com"
                  : settings.Zarinpal.BaseUrl.TrimEnd('/')) +
              "/pg/StartPay/" + Uri.EscapeDataString(authority);

    [HttpGet]
    public IActionResult Shops() => ForAccount(account => Ok(onboarding.Shops(account)));

    [HttpGet("{shop}")]
    public IActionResult Get(string shop) => ForAccount(account => {
        // Ownership is checked before the case lookup. An owned shop with no case returns null
        // request and storefront, but still returns the seller terms.
        if (!onboarding.Owns(account, shop)) return Missing();
        OnboardingCase? item = onboarding.Find(account, shop);
        return Ok(new { request = item == null ? null : onboarding.PublicView(item, DateTime.UtcNow),
            storefront = Storefront(shop, item?.Id), sellerTerms = onboarding.SellerTerms });
    });

    [HttpPut("{shop}")]
    public IActionResult Save(string shop, OnboardingRequest input) => ForAccount(account => {
        DateTime now = DateTime.UtcNow;
        // The same timestamp is used for saving and for the returned view. A null result from Save
        // gives 404.
        OnboardingCase? item = onboarding.Save(account, shop, input, now);
        return item == null ? Missing() : Ok(onboarding.PublicView(item, now));
    });

    [HttpPost("{shop}/seen")]
    public IActionResult Seen(string shop) => ForCase(
        shop, item => { onboarding.Seen(item.Id, DateTime.UtcNow); return NoContent(); });

    /// <summary>
    /// The body is a bare JSON string holding the terms version. Non-HTTPS requests and a false
    /// result both give 404.
    /// </summary>
    [HttpPost("{shop}/seller-terms")]
    public IActionResult AcceptSellerTerms(string shop, [FromBody] string version) =>
        ForCase(shop, item => Request.IsHttps &&
            onboarding.AcceptSellerTerms(item.Id, version, DateTime.UtcNow) ? NoContent() : Missing());

    [HttpPost("{shop}/tickets/{service}")]
    public IActionResult Ticket(string shop, string service, TicketInput input) =>
        ForCase(shop, item => {
            SupportMessage message = onboarding.Send(item, service, input.Text, DateTime.UtcNow);
            return Ok(new { message.Id });
        });

    /// <summary>
    /// The whole request may be 16,384 bytes larger than the 2,097,152-byte multipart body limit.
    /// </summary>
    [HttpPost("{shop}/documents/{service}")]
    [RequestSizeLimit(2_113_536)]
    [RequestFormLimits(
        MultipartBodyLengthLimit = 2_097_152,
        MemoryBufferThreshold = 2_097_152)]
    public async Task<IActionResult> Upload(string shop, string service, [FromForm] IFormFile file, CancellationToken ct) {
        if (!OnPlatformHost) return Missing();
        if (!onboarding.Ready) return Unavailable();
        string? account = Account();
        if (account == null) return SignedOut();
        OnboardingCase? item = onboarding.Find(account, shop);
        if (item == null) return Missing();
        // The size is checked against DocumentLimit before any bytes are buffered. The buffer is
        // pre-sized to the file length.
        if (file.Length > PlatformOnboarding.DocumentLimit) return Problem(400, "حجم فایل حداکثر ۲ مگابایت باشد");
        using MemoryStream buffer = new((int)file.Length);
        await file.CopyToAsync(buffer, ct);
        // Validation errors from Upload become 400, and a null result becomes 404.
        return Validate(() => onboarding.Upload(item.Id, service, buffer.ToArray(), DateTime.UtcNow) is { } saved
            ? Ok(saved) : Missing());
    }

    [HttpGet("{shop}/documents/{documentId}")]
    public IActionResult Download(string shop, string documentId) =>
        ForCase(shop, item => onboarding.Download(item.Id, documentId, "owner", DateTime.UtcNow) is { } document
            ? File(document.Item1, "application/octet-stream", document.Item2) : Missing());

    /// <summary>
    /// Checks run in order: host marker, then readiness, then account. Only the action itself is
    /// wrapped by Validate.
    /// </summary>
    private IActionResult ForAccount(Func<string, IActionResult> action) {
        if (!OnPlatformHost) return Missing();
        if (!onboarding.Ready) return Unavailable();
        string? account = Account();
        return account == null ? SignedOut() : Validate(() => action(account));
    }

    /// <summary>
    /// Without the ElsaNix.PlatformRequest item, every action returns 404.
    /// </summary>
    private bool OnPlatformHost => HttpContext.Items.ContainsKey("ElsaNix.PlatformRequest");

    /// <summary>
    /// Returns null when there is no case or no site. A QR image is made for the live URL, or for
    /// an unpublished site's preview when order pilot is enabled. It goes into qrPng when live and
    /// into pilotQrPng otherwise.
    /// </summary>
    private object? Storefront(string shop, string? caseId) {
        StorefrontSite? site = caseId == null ? null : storefront.Find(shop, caseId);
        if (site == null) return null;
        bool live = storefront.Public(site);
        // The preview URL is exposed only when the stored preview key passes IsPreviewKey.
        string? preview = StorefrontSettings.IsPreviewKey(site.PreviewKey)
            ? site.PreviewUrl : null;
        string? privatePreview = !site.Published && storefront.OrderPilotEnabled(shop) ? preview : null;
        string? address = live ? site.Url : privatePreview;
        using QRCodeData? data = address == null ? null : QRCodeGenerator.GenerateQrCode(address, QRCodeGenerator.ECCLevel.M);
        using PngByteQRCode? png = data == null ? null : new(data);
        // Renders a PNG at 6 pixels per module with quiet zones, encoded as Base64 for the JSON
        // response.
        string? image = png == null ? null : Convert.ToBase64String(png.GetGraphic(6, drawQuietZones: true));
        return new { url = live ? site.Url : null, qrPng = live ? image : null, pilotQrPng = live ? null : image, previewUrl = preview };
    }

    /// <summary>
    /// If the account has no case for the shop, the result is 404 after the account checks pass.
    /// </summary>
    private IActionResult ForCase(string shop, Func<OnboardingCase, IActionResult> action) =>
        ForAccount(account => onboarding.Find(account, shop) is { } item
            ? action(item) : Missing());

    /// <summary>
    /// Uses only the first value of the account header. A null result leads callers to return 401.
    /// </summary>
    private string? Account() => accounts.EmailOf(Request.Headers["X-ElsaNix-Account"].FirstOrDefault(), DateTime.UtcNow);

    private IActionResult Validate(Func<IActionResult> action) {
        try { return action(); }
        catch (ElsaNix.Web.Domain.Exceptions.DomainValidationException ex) { return Problem(400, ex.Message); }
    }

    private ObjectResult Missing() => Problem(404, "پرونده یا مدرک پیدا نشد");
    private ObjectResult SignedOut() => Problem(401, "دوباره وارد حساب شوید");
    private ObjectResult Unavailable() =>
        Problem(503, "ثبت و پیگیری راه‌اندازی اکنون در دسترس نیست");
    /// <summary>
    /// All errors are built as problem results through ApiProblem with the given status and
    /// message.
    /// </summary>
    private ObjectResult Problem(int status, string message) =>
        ApiProblem.Result(HttpContext, status, message);
}
