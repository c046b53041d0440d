/*
 * Gives administrators a paged, filtered read of recorded user activity, gated by the
 * AdvancedReports feature. Its single action logs the incoming query, asks the facade for one
 * page, logs that page's size figures, and returns the page in a 200 envelope.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Audit;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// لاگ فعالیت کاربران: فقط مدیر.
    /// </summary>
    [Route("api/AuditLog")]
    [ApiController]
    [RequiresFeature(Feature.AdvancedReports)]
    [Authorize(Policy = "RequireAdmin")]
    public class AuditLogController : ControllerBase
    {
        private readonly IAuditLogFacade _facade;

        public AuditLogController(IAuditLogFacade facade)
        {
            _facade = facade;
        }

        /// <summary>
        /// همه‌ی فعالیت‌های ثبت‌شده، جدیدترین اول.
        /// فیلتر با کاربر، نوع فعالیت، نوع و شناسه‌ی موضوع، بازه‌ی زمانی (UTC) و جستجو در نام کاربر یا موضوع.
        /// </summary>
        [HttpGet]
        [SwaggerOperation(
            Summary = "لاگ فعالیت کاربران (جدیدترین اول)",
            Description = "فیلتر با کاربر، نوع فعالیت، نوع و شناسه‌ی موضوع، بازه‌ی زمانی (UTC) و جستجو در نام کاربر یا موضوع"
        )]
        public async Task<IActionResult> GetAll([FromQuery] AuditLogQueryDto query, CancellationToken ct)
        {
            // These are read once and reused, so the input and output log entries carry the same
            // user and IP context.
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user)
               .ForContext("IP", ip)
               .ForContext("MessageType", "Request")
               .Information("[AuditLog/GetAll] Input: {@Query}", query);

            var result = await _facade.GetPagedAsync(query, ct);

            // Only counts are logged (page, page size, total and item count), not the items
            // themselves. result.Items has to be non-null here, because Count is read on it.
            Log.ForContext("UserName", user)
               .ForContext("IP", ip)
               .ForContext("MessageType", "Info")
               .Information("[AuditLog/GetAll] Output: Page={Page} PageSize={PageSize} Total={Total} Count={Count}",
                   result.Page, result.PageSize, result.Total, result.Items.Count);

            // The message is derived from the items alone, while Result carries the whole paged
            // object, including page and total.
            return Ok(new ApiResponse<object>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result.Items),
                Result = result
            });
        }
    }
}
