/*
 * Turns a report's title, columns and rows, posted as JSON, into an xlsx file: the request size is
 * capped, the row and column counts are logged, IReportExportFacade builds the workbook bytes, and
 * those bytes are returned as a download.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>خروجی اکسل گزارش\u200Cهای جدولی — هر گزارش جدول را POST می\u200Cکند و فایل می\u200Cگیرد</summary>
    [Route("api/Reports/Excel")]
    [ApiController]
    [RequiresFeature(Feature.Excel)]
    [Authorize(Policy = "ViewPurchaseReports")]
    public class ReportExportController : ControllerBase
    {
        private readonly IReportExportFacade _facade;

        public ReportExportController(IReportExportFacade facade)
        {
            _facade = facade;
        }

        /// <summary>
        /// تولید فایل اکسل (xlsx) از عنوان + جدول.
        /// </summary>
        [HttpPost]
        [ReadsOnly]
        [RequestSizeLimit(10 * 1024 * 1024)]
        [SwaggerOperation(Summary = "خروجی اکسل جدول یک گزارش",
            Description = "عنوان، خلاصه، ستون\u200Cها (text|money|int|number) و ردیف\u200Cها (متن، عدد یا null)؛ حداکثر ۱۰٬۰۰۰ ردیف و ۳۰ ستون؛ مبلغ\u200Cها ریال")]
        public async Task<IActionResult> Export([FromBody] ReportExportRequestDto dto, CancellationToken ct)
        {
            // Requests larger than 10 * 1024 * 1024 = 10,485,760 bytes are rejected before this
            // runs; reading dto.Rows.Count and dto.Columns.Count assumes the body bound with both
            // lists present.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[Reports.Excel] rows={Rows}, columns={Columns}", dto.Rows.Count, dto.Columns.Count);
            var bytes = await _facade.ExportAsync(dto, ct);
            // File with a download name sets an attachment disposition, so browsers save the bytes
            // as report.xlsx under the spreadsheetml MIME type.
            return File(bytes,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "report.xlsx");
        }
    }
}
