/*
 * Serves read-only finance figures for the caller's scope: a daily report, a monthly report and
 * the current stock value. Each action builds a scope from the caller's claims with ScopeHelper
 * and asks the injected report facade for the data. It returns the data in an ApiResponse with a
 * 200 code and the standard report message. The daily action defaults its date to the business
 * clock's today. The monthly action checks the year and month against the calendar the caller
 * names before any data is fetched.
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
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// گزارش‌های مالی ساده‌ی روزانه/ماهانه (برای تشخیص روند فروش یا ضررها).
    /// دسترسی: فروشنده‌ی نصب (SellerScoped — همه‌ی شعبه‌ها: ادمین فروشنده و شعبه) + مجوز ViewSalesReports.
    /// </summary>
    [Route("api/finance")]
    [ApiController]
    [RequiresFeature(Feature.AdvancedReports)]
    [Authorize(Policy = "SellerScoped")]
    [Authorize(Policy = "ViewSalesReports")]
    public class FinanceReportsController : ControllerBase
    {
        private readonly IFinanceReportFacade _facade;

        public FinanceReportsController(IFinanceReportFacade facade, IHttpContextAccessor http)
        {
            _facade = facade;
        }

        [HttpGet("daily")]
        [SwaggerOperation(Summary = "گزارش مالی روزانه (date محلی، پیش\u200Cفرض امروز)")]
        public async Task<IActionResult> GetDaily([FromQuery] DateTime? date, CancellationToken ct)
        {
            // These values are read once and reused for both the input log entry and the output
            // log entry.
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
               .Information("[GetDailyFinanceReport] Called");

            var scope = ScopeHelper.BuildScope(User);
            // Without a date, BusinessClock.Today is used. Calling .Date drops any time of day, so
            // the facade always receives midnight of the requested day.
            var result = await _facade.GetDailyReportAsync((date ?? BusinessClock.Today).Date, scope, ct);

            var response = new ApiResponse<FinanceReportResponseDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetReportMessage(StatusCodes.Status200OK),
                Result = result
            };

            // {@Response} logs the whole envelope as structured data, including the report
            // payload.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
               .Information("[GetDailyFinanceReport] Output: {@Response}", response);

            return Ok(response);
        }

        [HttpGet("monthly")]
        [SwaggerOperation(Summary = "گزارش مالی ماهانه")]
        public async Task<IActionResult> GetMonthly(
            [FromQuery] DateTime month,
            [FromQuery] string calendar,
            CancellationToken ct)
        {
            // Any calendar value other than persian, in any letter case, and a missing value all
            // set persian to false.
            var persian = string.Equals(calendar, "persian", StringComparison.OrdinalIgnoreCase);

            // Only the Year and Month of the bound DateTime are checked, and an invalid pair
            // throws DomainValidationException before the facade is called. A missing month binds
            // as the default DateTime (year 1, month 1) and goes through the same check.
            if (!BusinessClock.IsValidMonth(month.Year, month.Month, persian))
                throw new DomainValidationException("سال یا ماه نامعتبر است");

            var scope = ScopeHelper.BuildScope(User);
            // The full DateTime and the calendar flag are passed on, and the day and time parts
            // are not checked here.
            var result = await _facade.GetMonthlyReportAsync(month, scope, ct, persian);

            return Ok(new ApiResponse<FinanceReportResponseDto>
            {
                Code = StatusCodes.Status200OK,
                Message = PublicMethods.GetReportMessage(StatusCodes.Status200OK),
                Result = result
            });
        }

        [HttpGet("stockvalue")]
        [SwaggerOperation(Summary = "ارزش فعلی موجودی انبار")]
        public async Task<IActionResult> GetStockValue(CancellationToken ct)
        {
            // There is no date input here, so the result depends only on the caller's scope.
            var scope = ScopeHelper.BuildScope(User);
            var result = await _facade.GetCurrentStockValueAsync(scope, ct);

            return Ok(new ApiResponse<decimal>
            {
                Code = StatusCodes.Status200OK,
                Message = PublicMethods.GetReportMessage(StatusCodes.Status200OK),
                Result = result
            });
        }
    }
}
