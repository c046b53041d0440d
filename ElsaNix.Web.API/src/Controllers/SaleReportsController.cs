/*
 * Serves the sales report endpoints under api/Reports/Sale, all asking ISaleReportFacade for data
 * scoped by the signed-in User. Daily, Monthly and TopProducts share one path: log the request
 * with user and IP from HttpContext.Items, build the scope, query, wrap the result through
 * PublicMethods helpers, log the wrapped response and return 200. ByDay and ProductProfit log only
 * the request and return the facade data directly, with a message built from status 200. The
 * endpoints taking a year and month validate them first and throw before any logging or querying.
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
    /// <summary>
    /// Every action here needs the feature check and both policies; routes join this prefix, so
    /// Daily is GET api/Reports/Sale/sales/daily while ProductProfit is GET
    /// api/Reports/Sale/product-profit.
    /// </summary>
    [Route("api/Reports/Sale")]
    [ApiController]
    [RequiresFeature(Feature.AdvancedReports)]
    [Authorize(Policy = "SellerScoped")]
    [Authorize(Policy = "ViewSalesReports")]
    public class SaleReportsController : ControllerBase
    {
        /// <summary>
        /// Single shared dependency; every action routes its query through it together with the
        /// request's cancellation token.
        /// </summary>
        private readonly ISaleReportFacade _facade;

        public SaleReportsController(ISaleReportFacade facade, IHttpContextAccessor http)
        {
            _facade = facade;
        }

        /// <summary>گزارش فروش روز مشخص</summary>
        [HttpGet("sales/daily")]
        [SwaggerOperation(Summary = "گزارش فروش روز", Description = "خلاصه فروش برای تاریخ مشخص")]
        public async Task<IActionResult> Daily([FromQuery] DateTime? date, CancellationToken ct)
        {
            // With no date, the current business day from BusinessClock is used; a supplied date
            // keeps only its day and drops the time.
            var day = (date ?? BusinessClock.Today).Date;
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[Reports.Daily] day={Day}", day);
            // The scope is built from the signed-in User rather than from any query value, then
            // passed to every facade call.
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetDailyAsync(day, scope, ct);
            // Message and Result are both derived from the facade result by PublicMethods helpers,
            // while Code is fixed.
            var response = new ApiResponse<SalesSummaryDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = PublicMethods.GetSafeResult(result)
            };
            // The @ in {@Response} makes Serilog capture the whole response as structured data.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[Reports.Daily] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>گزارش فروش ماه — سال و ماه از UI (تقویم شمسی با calendar=persian)</summary>
        [HttpGet("sales/monthly")]
        [SwaggerOperation(Summary = "گزارش فروش ماه", Description = "خلاصه فروش برای یک ماه")]
        public async Task<IActionResult> Monthly([FromQuery] int year, [FromQuery] int month,
            [FromQuery] string calendar, CancellationToken ct)
        {
            // Any casing of "persian" sets the flag; null or any other value leaves it false.
            bool persian = string.Equals(calendar, "persian", StringComparison.OrdinalIgnoreCase);
            // This check runs before logging, so an invalid month raises DomainValidationException
            // with no Request entry and no facade call.
            if (!BusinessClock.IsValidMonth(year, month, persian))
                throw new DomainValidationException("سال یا ماه نامعتبر است");
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[Reports.Monthly] year={Year}, month={Month}", year, month);
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetMonthlyAsync(year, month, scope, ct, persian);
            var response = new ApiResponse<SalesSummaryDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = PublicMethods.GetSafeResult(result)
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[Reports.Monthly] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>کالاهای پرفروش در یک بازه زمانی</summary>
        [HttpGet("sales/top-products")]
        [SwaggerOperation(Summary = "کالاهای پرفروش", Description = "لیست کالاهای پرفروش در بازه زمانی")]
        public async Task<IActionResult> TopProducts([FromQuery] DateTime from, [FromQuery] DateTime to, [FromQuery] int take = 10, CancellationToken ct = default)
        {
            // from and to are passed through untouched, with no date truncation, and take defaults
            // to 10.
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[Reports.TopProducts] from={From}, to={To}, take={Take}", from, to, take);
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetTopProductsAsync(from, to, scope, take, ct);
            var response = new ApiResponse<List<TopSaleProductDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = PublicMethods.GetSafeResult(result)
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[Reports.TopProducts] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>فروش روزبه\u200Cروز یک ماه</summary>
        [HttpGet("sales/by-day")]
        [SwaggerOperation(Summary = "فروش و سود روزبه\u200Cروز یک ماه",
            Description = "هر روز ماه یک ردیف (روزهای بدون فروش صفر)؛ calendar=persian یعنی سال/ماه شمسی")]
        public async Task<IActionResult> ByDay([FromQuery] int year, [FromQuery] int month,
            [FromQuery] string calendar, CancellationToken ct)
        {
            // Same calendar rule and validation order as Monthly.
            bool persian = string.Equals(calendar, "persian", StringComparison.OrdinalIgnoreCase);
            if (!BusinessClock.IsValidMonth(year, month, persian))
                throw new DomainValidationException("سال یا ماه نامعتبر است");
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[Reports.ByDay] year={Year}, month={Month}, persian={Persian}", year, month, persian);
            var scope = ScopeHelper.BuildScope(User);
            // Year, month, scope and token are passed with the persian flag last, matching
            // GetMonthlyAsync.
            var rows = await _facade.GetDailyBreakdownAsync(year, month, scope, ct, persian);
            // Rows go into Result exactly as returned, the message is taken from status 200
            // instead of from the result, and no Output log is written for this list.
            return Ok(new ApiResponse<List<DailySalesRowDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetReportMessage(StatusCodes.Status200OK),
                Result = rows
            });
        }

        /// <summary>سود هر کالا در بازه</summary>
        [HttpGet("product-profit")]
        [RequiresFeature(Feature.AdvancedReports)]
        [SwaggerOperation(Summary = "سود هر کالا در بازه",
            Description = "from/to تاریخ محلی، to انحصاری؛ sort = profit|sales|qty|margin|loss؛ برگشتی\u200Cهای بازه کم می\u200Cشوند؛ تخفیف کل فاکتور جدا (invoiceDiscount)")]
        public async Task<IActionResult> ProductProfit(
            [FromQuery] DateTime from, [FromQuery] DateTime to,
            [FromQuery] string sort, [FromQuery] int take = 0,
            CancellationToken ct = default)
        {
            // from, to, sort and take are logged and passed on as received; take defaults to 0
            // here, and interpreting sort and take is left to the facade.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[Reports.ProductProfit] from={From}, to={To}, sort={Sort}, take={Take}",
                    from, to, sort, take);
            var scope = ScopeHelper.BuildScope(User);
            // Note that sort and take come before scope in this call, unlike TopProducts.
            var result = await _facade.GetProductProfitAsync(from, to, sort, take, scope, ct);
            // As with ByDay, the facade result goes straight into Result and the message is fixed
            // to status 200.
            return Ok(new ApiResponse<ProductProfitReportDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetReportMessage(StatusCodes.Status200OK),
                Result = result
            });
        }
    }
}
