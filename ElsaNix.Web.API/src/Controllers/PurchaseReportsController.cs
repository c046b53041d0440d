/*
 * Serves three GET purchase report endpoints under api/Reports/Purchase, all following one path:
 * log the request with user and IP taken from HttpContext.Items, build a scope from the signed-in
 * User, ask IPurchaseReportFacade for the data, wrap it in an ApiResponse, log that response and
 * return 200. Monthly checks its year and month before anything is logged or queried. The
 * class-level feature check and both authorization policies apply to every action, and both
 * policies must succeed.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Time;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers
{
    [Route("api/Reports/Purchase")]
    [ApiController]
    [RequiresFeature(Feature.AdvancedReports)]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ViewPurchaseReports")]
    public class PurchaseReportsController : ControllerBase
    {
        private readonly IPurchaseReportFacade _facade;

        public PurchaseReportsController(IPurchaseReportFacade facade, IHttpContextAccessor http)
        {
            _facade = facade;
        }

        /// <summary>گزارش خرید روز مشخص</summary>
        [HttpGet("daily")]
        [SwaggerOperation(Summary = "گزارش خرید روز")]
        public async Task<IActionResult> Daily([FromQuery] DateTime? date, CancellationToken ct)
        {
            // A missing date falls back to BusinessClock.Today, and .Date drops any time part, so
            // a request for 14:30 on some day reports that whole day from midnight.
            var day = (date ?? BusinessClock.Today).Date;
            // UserName and IP are read from HttpContext.Items, which something earlier in the
            // pipeline must fill; if either is absent, ?. leaves it null and the log entries carry
            // null.
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[PurchaseReports.Daily] day={Day}", day);
            // The scope is built from the signed-in User rather than from any query value, and is
            // handed to the facade along with the day.
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetDailyAsync(day, scope, ct);
            // Code is a fixed success code, while the message and the result both come from
            // PublicMethods helpers applied to the facade result.
            var response = new ApiResponse<PurchaseSummaryDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = PublicMethods.GetSafeResult(result)
            };
            // The @ operator makes Serilog log the whole response object as structured properties,
            // not just its ToString text.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[PurchaseReports.Daily] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>گزارش خرید ماه — سال و ماه از UI (تقویم شمسی با calendar=persian)</summary>
        [HttpGet("monthly")]
        [SwaggerOperation(Summary = "گزارش خرید ماه")]
        public async Task<IActionResult> Monthly([FromQuery] int year, [FromQuery] int month,
            [FromQuery] string calendar, CancellationToken ct)
        {
            // string.Equals with OrdinalIgnoreCase accepts "persian" in any casing; a missing or
            // null calendar simply gives false.
            bool persian = string.Equals(calendar, "persian", StringComparison.OrdinalIgnoreCase);
            // Validation runs before logging and scope building, so a bad year or month throws
            // DomainValidationException without a Request log entry or a facade call.
            if (!BusinessClock.IsValidMonth(year, month, persian))
                throw new DomainValidationException("سال یا ماه نامعتبر است");
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[PurchaseReports.Monthly] year={Year}, month={Month}", year, month);
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetMonthlyAsync(year, month, scope, ct, persian);
            var response = new ApiResponse<PurchaseSummaryDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = PublicMethods.GetSafeResult(result)
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[PurchaseReports.Monthly] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>کالاهای پرخرید در یک بازه زمانی</summary>
        [HttpGet("top-products")]
        [SwaggerOperation(Summary = "کالاهای پرخرید در بازه")]
        public async Task<IActionResult> TopProducts([FromQuery] DateTime from, [FromQuery] DateTime to, [FromQuery] int take = 10, CancellationToken ct = default)
        {
            // Unlike Daily, from and to are used exactly as given, with no defaulting or
            // truncation to dates, and take is 10 when omitted.
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[PurchaseReports.TopProducts] from={From}, to={To}, take={Take}", from, to, take);
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetTopProductsAsync(from, to, scope, take, ct);
            var response = new ApiResponse<List<TopPurchasedProductDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = PublicMethods.GetSafeResult(result)
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[PurchaseReports.TopProducts] Output: {@Response}", response);
            return Ok(response);
        }
    }
}
