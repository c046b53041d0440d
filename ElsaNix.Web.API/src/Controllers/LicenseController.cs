/*
 * Serves the admin-only license endpoints: reading the current license status, importing a license
 * file, fetching a license with an activation code, and refreshing. Every action delegates to the
 * license facade and wraps the facade's result with Wrap, so the response code always comes from
 * GetResponseCode200 and only the message differs. Import and Activate both derive an optional
 * numeric user id from the NameIdentifier claim, pass it to the facade, and log the resulting
 * license id and plan.
 */
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Licensing;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// AlwaysAvailable and RequireAdmin apply to every action, so no action here carries its own
    /// policy.
    /// </summary>
    [Route("api/License")]
    [ApiController]
    // همیشه در دسترس: در حالت فقط‌خواندنی (لایسنس قفل) باید بتوان فایل جدید وارد کرد.
    [AlwaysAvailable]
    [Authorize(Policy = "RequireAdmin")]
    public class LicenseController : ControllerBase
    {
        private readonly ILicenseFacade _facade;

        public LicenseController(ILicenseFacade facade) { _facade = facade; }

        /// <summary>شناسه‌ی سرور و لایسنس فعلی (ادمین)</summary>
        [HttpGet]
        [SwaggerOperation(Summary = "شناسه\u200Cی سرور و لایسنس فعلی (ادمین)")]
        public IActionResult Get()
        {
            // پاسخ هرگز کش نشود تا وضعیت قدیمی لایسنس برگردانده نشود
            Response.Headers.CacheControl = "no-store";
            // GetStatus is synchronous, so this action does not await anything.
            return Ok(Wrap(_facade.GetStatus(), "OK"));
        }

        /// <summary>
        /// وارد کردن فایل لایسنس امضاشده (ادمین)؛ لایسنس نامعتبر، دستکاری‌شده،
        /// تمام‌شده یا برای سرور دیگر رد می‌شود
        /// </summary>
        [HttpPost]
        [SwaggerOperation(Summary = "وارد کردن فایل لایسنس امضاشده (ادمین)؛ لایسنس نامعتبر، دستکاری\u200Cشده، تمام\u200Cشده یا برای سرور دیگر رد می\u200Cشود")]
        public async Task<IActionResult> Import(
            [FromBody] LicenseImportRequestDto dto, CancellationToken ct)
        {
            // TryParse fails on a missing claim (null value) or a non-numeric one, and userId is
            // then null. For example, "42" gives 42 and "abc" gives null.
            int? userId = int.TryParse(
                User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value,
                out var uid) ? uid : null;
            // Any rejection of the license happens in the facade, since the controller returns
            // success whenever ImportAsync completes.
            var result = await _facade.ImportAsync(dto, userId, ct);
            // License may be null on the result, in which case the id and plan are logged as null.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[License/Import] License {LicenseId} imported, plan {Plan}",
                    result.License?.LicenseId, result.License?.Plan);
            return Ok(Wrap(result, "لایسنس وارد شد"));
        }

        /// <summary>
        /// گرفتن لایسنس از سایت ixveno با کد فعال‌سازی (ادمین، فقط نصب محلی)
        /// </summary>
        [HttpPost("activate")]
        [SwaggerOperation(Summary = "P-08: گرفتن لایسنس از سایت فروش\u200Cآرا با کد فعال\u200Cسازی (ادمین، فقط نصب محلی)")]
        public async Task<IActionResult> Activate(
            [FromBody] LicenseActivateRequestDto dto, CancellationToken ct)
        {
            // The user id is parsed the same way as in Import, so a missing or non-numeric claim
            // yields null.
            int? userId = int.TryParse(
                User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value,
                out var uid) ? uid : null;
            var result = await _facade.ActivateAsync(dto, userId, ct);
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[License/Activate] License {LicenseId} fetched with an activation code, plan {Plan}",
                    result.License?.LicenseId, result.License?.Plan);
            return Ok(Wrap(result, "لایسنس گرفته شد"));
        }

        /// <summary>
        /// بررسی الان: لایسنس تازه‌ی کد فعال‌سازی از سایت ixveno (ادمین)
        /// </summary>
        [HttpPost("refresh")]
        [SwaggerOperation(Summary = "P-08: بررسی الان: لایسنس تازه\u200Cی کد فعال\u200Cسازی از سایت فروش\u200Cآرا (ادمین)")]
        public async Task<IActionResult> Refresh(CancellationToken ct)
        {
            // Refresh returns freshly fetched license state, so it disables caching just as Get
            // does.
            Response.Headers.CacheControl = "no-store";
            return Ok(Wrap(await _facade.RefreshAsync(ct), "OK"));
        }

        /// <summary>
        /// Wrap is shared by every action. It fixes the code to GetResponseCode200 and carries only
        /// the message and result that the caller supplies.
        /// </summary>
        private static ApiResponse<T> Wrap<T>(T result, string message) => new()
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = message,
            Result = result
        };
    }
}
