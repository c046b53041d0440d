/*
 * Provides HTTP endpoints for a signed-in user's own email address and notification choices,
 * admin-only SMTP settings and test sends, and an unsubscribe flow that needs no sign-in. Every
 * action passes its inputs to the injected email facade. Apart from unsubscribe, each action wraps
 * the facade's result in an ApiResponse with a 200 code and a fixed message. User-facing actions
 * get the user from the NameIdentifier claim, while admin actions build a scope from the caller's
 * claims through ScopeHelper. Unsubscribe is a pair of calls: GET only checks the link and renders
 * a page given the current URL, and POST repeats the same call with apply set to true.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Email;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.RateLimiting;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// ایمیل کاربر + تنظیمات SMTP / خلاصه / بکاپ.
    /// لغو عضویت همیشه در دسترس است تا کاربر بتواند خودش را از لیست خارج کند.
    /// </summary>
    [Route("api/Email")]
    [ApiController]
    [RequiresFeature(Feature.Notifications)]
    [Authorize(Policy = "BranchScoped")]
    public class EmailController : ControllerBase
    {
        /// <summary>
        /// The only collaborator. This controller holds no state of its own between requests.
        /// </summary>
        private readonly IEmailFacade _facade;

        public EmailController(IEmailFacade facade)
        {
            _facade = facade;
        }

        [HttpGet("me")]
        [SwaggerOperation(Summary = "ایمیل من: نشانی تأییدشده یا در انتظار کد، و ایمیل\u200Cهایی که می\u200Cگیرم")]
        public async Task<IActionResult> GetMine(CancellationToken ct)
        {
            // The caller id comes from UserId, which throws before the facade is reached if the
            // claim is missing or not an integer.
            var result = await _facade.GetMineAsync(UserId(), ct);
            return Ok(Wrap(result, "OK"));
        }

        [HttpPost("me/code")]
        [SwaggerOperation(Summary = "ارسال کد یک\u200Cباره به نشانی تازه (۱۵ دقیقه اعتبار، هر ۶۰ ثانیه یک بار)")]
        public async Task<IActionResult> SendCode([FromBody] EmailCodeRequestDto dto, CancellationToken ct)
        {
            // The log entry records only that a code was requested, with no address or code in the
            // template.
            Info("[Email/SendCode] Input: confirmation code requested");
            var result = await _facade.SendCodeAsync(UserId(), dto, ct);
            return Ok(Wrap(result, "کد تأیید به ایمیل شما فرستاده شد"));
        }

        [HttpPost("me/confirm")]
        [SwaggerOperation(Summary = "تأیید نشانی با کد (حداکثر ۵ تلاش)")]
        public async Task<IActionResult> Confirm([FromBody] EmailConfirmRequestDto dto, CancellationToken ct)
        {
            Info("[Email/Confirm] Input: confirmation code entered");
            var result = await _facade.ConfirmAsync(UserId(), dto, ct);
            return Ok(Wrap(result, "ایمیل شما تأیید شد"));
        }

        [HttpPut("me/preferences")]
        [SwaggerOperation(Summary = "روشن/خاموش خلاصه\u200Cی روزانه و (فقط ادمین) ایمیل بکاپ ناموفق")]
        public async Task<IActionResult> SavePreferences([FromBody] EmailPreferencesDto dto, CancellationToken ct)
        {
            // Only the two boolean flags from the body are logged.
            Info("[Email/SavePreferences] Input: digest={Digest}, backup={Backup}", dto.DigestEnabled, dto.BackupEnabled);
            var result = await _facade.SavePreferencesAsync(UserId(), dto, ct);
            return Ok(Wrap(result, "ذخیره شد"));
        }

        [HttpDelete("me")]
        [SwaggerOperation(Summary = "حذف ایمیل من")]
        public async Task<IActionResult> Remove(CancellationToken ct)
        {
            Info("[Email/Remove] Input: email removed");
            var result = await _facade.RemoveAsync(UserId(), ct);
            return Ok(Wrap(result, "ایمیل شما حذف شد"));
        }

        [HttpGet("settings")]
        [Authorize(Policy = "RequireAdmin")]
        [SwaggerOperation(Summary = "تنظیمات SMTP (ادمین)؛ رمز هرگز برگردانده نمی\u200Cشود، فقط اینکه تنظیم شده یا نه")]
        public async Task<IActionResult> GetSettings(CancellationToken ct)
        {
            // The scope is built from the caller's claims, not from any request input.
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetSettingsAsync(scope, ct);
            return Ok(Wrap(result, "OK"));
        }

        [HttpPut("settings")]
        [Authorize(Policy = "RequireAdmin")]
        [SwaggerOperation(Summary = "ذخیره\u200Cی تنظیمات SMTP (ادمین)؛ رمز فقط در متغیر محیطی Email__SmtpPassword")]
        public async Task<IActionResult> SaveSettings([FromBody] EmailSettingsDto dto, CancellationToken ct)
        {
            // Only the connection fields are passed to the log, and no credential value appears in
            // the template.
            Info("[Email/SaveSettings] Input: enabled={Enabled}, host={Host}, port={Port}, ssl={Ssl}, hour={Hour}",
                dto.Enabled, dto.SmtpHost, dto.SmtpPort, dto.SmtpSsl, dto.DigestHour);
            // This is the base URL as the client reached this API: scheme, host with any port, and
            // the app's path base, without the current route. The facade receives it together with
            // the settings.
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.SaveSettingsAsync(dto, scope, baseUrl, ct);
            return Ok(Wrap(result, "تنظیمات ایمیل ذخیره شد"));
        }

        [HttpPost("test")]
        [Authorize(Policy = "RequireAdmin")]
        [SwaggerOperation(Summary = "ایمیل آزمایشی با تنظیمات ذخیره\u200Cشده (ادمین)؛ بدون گیرنده → ایمیل تأییدشده\u200Cی خود ادمین")]
        public async Task<IActionResult> Test([FromBody] EmailTestRequestDto dto, CancellationToken ct)
        {
            Info("[Email/Test] Input: test email requested");
            var scope = ScopeHelper.BuildScope(User);
            // The test call gets both the caller's own id and the claims-based scope.
            var result = await _facade.SendTestAsync(UserId(), dto, scope, ct);
            return Ok(Wrap(result, "ایمیل آزمایشی فرستاده شد"));
        }

        // ── لغو عضویت بدون ورود و صفحهٔ ساده ──

        [HttpGet("unsubscribe")]
        [AlwaysAvailable]
        [AllowAnonymous]
        [EnableRateLimiting("Refresh")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> UnsubscribePage(
            [FromQuery] int u, [FromQuery] string t, CancellationToken ct)
        {
            // With apply set to false, this is a check-only call, and the returned flag becomes
            // the page's valid state. A missing t is passed as an empty string instead of null,
            // and a missing u binds as 0.
            var changed = await _facade.UnsubscribeAsync(u, t ?? "", apply: false, ct);
            // The page is given the full request URL (path base, path and query string), so the u
            // and t values of this link are kept for it.
            return Html(EmailPlan.UnsubscribePage($"{Request.PathBase}{Request.Path}{Request.QueryString}",
                done: false, valid: changed));
        }

        [HttpPost("unsubscribe")]
        [AlwaysAvailable]
        [AllowAnonymous]
        [EnableRateLimiting("Refresh")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> Unsubscribe(
            [FromQuery] int u, [FromQuery] string t, CancellationToken ct)
        {
            // This uses the same u and t as the GET, but apply set to true makes the change. The
            // page is rendered as done and is given no URL.
            var changed = await _facade.UnsubscribeAsync(u, t ?? "", apply: true, ct);
            return Html(EmailPlan.UnsubscribePage(null, done: true, valid: changed));
        }

        // CSP سخت؛ فقط روی این صفحه (بقیهٔ API بدون تغییر).
        public const string UnsubscribePagePolicy =
            "default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; "
            + "frame-ancestors 'none'; base-uri 'none'";

        /// <summary>content-type + status explicit.</summary>
        private ContentResult Html(string html)
        {
            // The header is set only in this helper, so only the two unsubscribe responses carry
            // this policy. It allows no scripts or external resources and only inline styles, lets
            // forms post only to the same origin, and forbids framing.
            Response.Headers.ContentSecurityPolicy = UnsubscribePagePolicy;
            // A ContentResult is used instead of Ok so that the body goes out as raw HTML with an
            // explicit UTF-8 charset, not as a JSON envelope.
            return new ContentResult
            {
                Content = html,
                ContentType = "text/html; charset=utf-8",
                StatusCode = (int)HttpStatusCode.OK
            };
        }

        private void Info(string template, params object[] values)
        {
            // UserName and IP are read from HttpContext.Items for this request. Entries that are
            // absent are logged as null instead of throwing.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information(template, values);
        }

        private int UserId()
        {
            // int.TryParse fails on a null claim as well as on non-numeric text, so both cases end
            // in UnauthorizedAccessException, never in a user id of 0.
            var claim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (!int.TryParse(claim, out var id))
                throw new UnauthorizedAccessException("Invalid user id claim");
            return id;
        }

        /// <summary>
        /// This is the shared envelope for the authenticated actions: the status code comes from
        /// PublicMethods, and each action supplies its own message.
        /// </summary>
        private static ApiResponse<T> Wrap<T>(T result, string message) => new ApiResponse<T>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = message,
            Result = result
        };
    }
}
