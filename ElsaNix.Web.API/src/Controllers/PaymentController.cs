/*
 * Handles admin renewal of the subscription through a web payment gateway or through Cafe Bazaar
 * or Myket, passing each request to the payment facade. Most results come back wrapped in an
 * ApiResponse with a 200 code and "OK". In the gateway flow, Start gives the facade a callback URL
 * that points at this controller's anonymous Callback. The gateway then sends the customer there,
 * and Callback completes the payment and redirects the browser to the settings page. The store
 * flow is StartStore followed by CompleteStore.
 */
using System.Security.Claims;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Payments;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

/// <summary>
/// تمدید اشتراک در فضای فروشگاه ابری.
/// </summary>
[Route("api/Payment")]
[ApiController]
[AlwaysAvailable]
[Authorize(Policy = "RequireAdmin")]
public class PaymentController(IPaymentFacade facade) : ControllerBase
{
    /// <summary>
    /// Callback appends the outcome status and then "#license" to this prefix, e.g. status X gives
    /// "/settings?tab=more&amp;payment=X#license".
    /// </summary>
    public const string ResultPage = "/settings?tab=more&payment=";

    [HttpGet]
    [SwaggerOperation(Summary = "قیمت‌های تمدید، اشتراک فعلی و پرداخت‌های اخیر (ادمین، فقط فروشگاه ابری)")]
    public IActionResult Get()
    {
        Response.Headers.CacheControl = "no-store";
        return Ok(Wrap(facade.GetOverview(), "OK"));
    }

    [HttpPost]
    [SwaggerOperation(Summary = "شروع پرداخت تمدید (ادمین)؛ نشانی صفحه‌ی درگاه را برمی‌گرداند")]
    public async Task<IActionResult> Start([FromBody] PaymentStartRequestDto dto, CancellationToken ct)
    {
        // A missing or non-numeric NameIdentifier claim becomes a null user id instead of an
        // error.
        var id = int.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var v)
            ? v
            : (int?)null;
        var userName = HttpContext.Items["UserName"]?.ToString();
        // Built from the incoming request's scheme, host and path base, so the gateway returns the
        // customer to the same host the admin used.
        var callback = $"{Request.Scheme}://{Request.Host}{Request.PathBase}/api/Payment/callback";
        var result = await facade.StartAsync(dto, callback, id, userName, ct);
        // This runs only after StartAsync returns, so a start that throws is not logged here.
        Log.ForContext("UserName", userName)
            .ForContext("IP", HttpContext.Items["IP"]?.ToString())
            .ForContext("MessageType", "Request")
            .Information("[Payment/Start] {Plan} {Months} months", dto.Plan, dto.Months);
        return Ok(Wrap(result, "OK"));
    }

    /// <summary>
    /// بازگشت مشتری از درگاه؛ عمومی اما محدود می‌شود و فعال‌سازی را سرور انجام می‌دهد.
    /// </summary>
    [HttpGet("callback")]
    [AllowAnonymous]
    [EnableRateLimiting("Refresh")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public async Task<IActionResult> Callback(
        [FromQuery(Name = "Authority")] string authority,
        [FromQuery(Name = "Status")] string status,
        CancellationToken ct)
    {
        // Authority and Status come straight from the query string. The facade decides the
        // outcome, and the caller only gets the redirect.
        var outcome = await facade.CompleteAsync(authority, status, ct);
        Response.Headers.CacheControl = "no-store";
        // PathBase keeps the redirect inside the app's base path.
        return Redirect($"{Request.PathBase}{ResultPage}{outcome.Status}#license");
    }

    // ---------- کافه‌بازار و مایکت ----------

    /// <summary>
    /// شروع خرید تمدید در کافه‌بازار یا مایکت؛ شناسهٔ محصول و پرداخت را برمی‌گرداند.
    /// </summary>
    [HttpPost("store")]
    [SwaggerOperation(Summary = "شروع خرید تمدید در کافه‌بازار یا مایکت (ادمین)؛ شناسه‌ی محصول و پرداخت را برمی‌گرداند")]
    public IActionResult StartStore([FromBody] StorePaymentStartRequestDto dto)
    {
        var id = int.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var v)
            ? v
            : (int?)null;
        var userName = HttpContext.Items["UserName"]?.ToString();
        var result = facade.StartStore(dto, id, userName);
        // Runs after StartStore so the log can include the returned PaymentId.
        Log.ForContext("UserName", userName)
            .ForContext("IP", HttpContext.Items["IP"]?.ToString())
            .ForContext("MessageType", "Request")
            .Information(
                "[Payment/StartStore] {Store} {Plan} {Months} months, {PaymentId}",
                dto.Store,
                dto.Plan,
                dto.Months,
                result.PaymentId);
        return Ok(Wrap(result, "OK"));
    }

    [HttpPost("store/complete")]
    [SwaggerOperation(Summary = "تأیید خرید کافه‌بازار یا مایکت با امضای فروشگاه و تمدید همان لحظه (ادمین)")]
    public IActionResult CompleteStore(
        [FromBody] StorePaymentCompleteRequestDto dto)
    {
        Response.Headers.CacheControl = "no-store";
        return Ok(Wrap(facade.CompleteStore(dto), "OK"));
    }

    private static ApiResponse<T> Wrap<T>(T result, string message) => new()
    {
        Code = PublicMethods.GetResponseCode200(),
        Message = message,
        Result = result
    };
}
