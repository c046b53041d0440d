using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// گزارش‌های انبار. همه GET/فقط‌خواندنی و با
    /// Inventory.
    /// </summary>
    [Route("api/Reports/Stock")]
    [ApiController]
    [RequiresFeature(Feature.Inventory)]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ViewPurchaseReports")]
    public class StockReportsController : ControllerBase
    {
        /// <summary>
        /// The two Authorize attributes on the class combine, so a caller must satisfy both
        /// BranchScoped and ViewPurchaseReports, besides having the Inventory feature.
        /// </summary>
        private readonly IStockReportFacade stockReportFacade;

        public StockReportsController(IStockReportFacade facade)
        {
            stockReportFacade = facade;
        }

        /// <summary>
        /// کالاهای کم‌موجودی شعبه: فعال با Stock &lt;= حدآستانه‌ی خودشان؛ اگر آن را
        /// نداشته باشند threshold یا پیش‌فرض.
        /// </summary>
        [HttpGet("low-stock")]
        [SwaggerOperation(Summary = "کالاهای کم‌موجودی شعبه", Description = "کالاهای فعال با موجودی کمتر یا مساوی حداقل موجودی خودشان، وگرنه threshold (پیش‌فرض ۵)؛ ادمین با branchId (پیش‌فرض شعبه‌ی خودش)")]
        public async Task<IActionResult> LowStock(
            [FromQuery] int? threshold,
            [FromQuery] int? branchId,
            CancellationToken ct)
        {
            // Both query values are optional and may be logged as null.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[Reports.LowStock] threshold={Threshold}, branchId={BranchId}",
                    threshold, branchId);

            // No defaults are applied here. A null threshold or branchId goes to the facade
            // unchanged, along with the scope built from the caller's claims.
            var result = await stockReportFacade.GetLowStockAsync(
                threshold, branchId, ScopeHelper.BuildScope(User), ct);

            return Ok(new ElsaNix.Web.API.Structure.ApiResponse<ElsaNix.Web.Application.Dtos.Reports.LowStockReportDto>
            {
                Code = ElsaNix.Web.Common.Public.PublicMethods.GetResponseCode200(),
                Message = ElsaNix.Web.Common.Public.PublicMethods.GetReportMessage(StatusCodes.Status200OK),
                Result = result
            });
        }
    }
}
