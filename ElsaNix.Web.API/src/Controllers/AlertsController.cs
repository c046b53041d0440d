/*
 * Serves the current user's alerts, lets the user mark alerts as seen, and reads or saves alert
 * settings, each by forwarding to an alert facade. Every action takes its identity from the
 * request's claims: the numeric user id from the name-identifier claim, a scope from ScopeHelper,
 * and, for the alert list, an access level resolved through the authorization service. Results
 * come back in a 200 ApiResponse envelope built by Wrap.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Alerts;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// Every action needs the Notifications feature and the BranchScoped policy. SaveSettings
    /// also requires RequireAdmin.
    /// </summary>
    [Route("api/Alerts")]
    [ApiController]
    [RequiresFeature(Feature.Notifications)]
    [Authorize(Policy = "BranchScoped")]
    public class AlertsController : ControllerBase
    {
        private readonly IAlertFacade _facade;
        private readonly IAuthorizationService _authorization;

        public AlertsController(IAlertFacade facade, IAuthorizationService authorization)
        {
            _facade = facade;
            _authorization = authorization;
        }

        [HttpGet]
        [SwaggerOperation(Summary = "هشدارهای کاربر: چک دریافتنی/پرداختنی سررسید نزدیک یا گذشته، کالای زیر حداقل موجودی، بکاپ خودکار ناموفق یا انجام‌نشده (فقط ادمین)")]
        public async Task<IActionResult> Get(CancellationToken ct)
        {
            // The access level is resolved for each request from the caller's claims and policies,
            // then passed to GetAsync along with the user id and the scope.
            var access = await AlertAccessResolver.ResolveAsync(_authorization, User);
            var result = await _facade.GetAsync(UserId(), access, ScopeHelper.BuildScope(User), ct);
            return Ok(Wrap(result, PublicMethods.GetResponseMessage(result)));
        }

        [HttpPost("seen")]
        [SwaggerOperation(Summary = "«دیدم»: این هشدارها برای همین کاربر دیگر در شمارش نمی‌آیند تا وضعیتشان عوض شود")]
        public async Task<IActionResult> MarkSeen([FromBody] AlertSeenRequestDto dto, CancellationToken ct)
        {
            // Seen marks are keyed by user id and the request body only, with no scope. The facade
            // returns nothing here, so the response is always true with "OK".
            await _facade.MarkSeenAsync(UserId(), dto, ct);
            return Ok(Wrap(true, "OK"));
        }

        [HttpGet("settings")]
        [SwaggerOperation(Summary = "تنظیمات هشدار فروشنده‌ی کاربر (ادمین: فروشنده‌ی خودش)")]
        public async Task<IActionResult> GetSettings(CancellationToken ct)
        {
            var result = await _facade.GetSettingsAsync(ScopeHelper.BuildScope(User), ct);
            return Ok(Wrap(result, PublicMethods.GetResponseMessage(result)));
        }

        [HttpPut("settings")]
        [Authorize(Policy = "RequireAdmin")]
        [SwaggerOperation(Summary = "روشن/خاموش هر نوع هشدار و تعداد روزهای یادآوری چک (ادمین)")]
        public async Task<IActionResult> SaveSettings([FromBody] AlertSettingsDto dto, CancellationToken ct)
        {
            // UserName and IP come from HttpContext.Items. If either is missing, the ?. gives a
            // null property instead of throwing.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
               .ForContext("IP", HttpContext.Items["IP"]?.ToString())
               .ForContext("MessageType", "Request")
               .Information("[Alerts/SaveSettings] Input: {@Settings}", dto);

            var result = await _facade.SaveSettingsAsync(dto, ScopeHelper.BuildScope(User), ct);
            return Ok(Wrap(result, "تنظیمات هشدار ذخیره شد"));
        }

        /// <summary>
        /// A missing or non-numeric name-identifier claim throws UnauthorizedAccessException
        /// instead of falling back to a default id. For example, "42" gives 42 and "abc" throws.
        /// </summary>
        private int UserId() => int.TryParse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var id)
            ? id
            : throw new UnauthorizedAccessException("Invalid user id claim");

        /// <summary>
        /// Code is always the shared 200 code. The caller chooses the message:
        /// GetResponseMessage(result) for reads, or a fixed text for saves.
        /// </summary>
        private static ApiResponse<T> Wrap<T>(T result, string message) => new()
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = message,
            Result = result
        };
    }
}
