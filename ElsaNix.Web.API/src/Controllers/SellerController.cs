/*
 * Serves admin endpoints that list sellers, add one, switch one active or inactive, and save its
 * sale settings, each by awaiting a single ISellerFacade call. Every action first reads the
 * caller's user name and IP from HttpContext.Items and writes a Serilog entry tagged MessageType
 * Request with its input. It then wraps the facade result in an ApiResponse whose Code comes from
 * GetResponseCode200 and returns it with Ok.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// مدیریت فروشنده‌های فروشگاه — مختص ادمین.
    /// همه اکشن‌ها به Settings وابسته‌اند (کلاس + RequiresFeature).
    /// </summary>
    [Route("api/Org/Seller")]
    [ApiController]
    [RequiresFeature(Feature.Settings)]
    [Authorize(Policy = "RequireAdmin")]
    public class SellerController : ControllerBase
    {
        /// <summary>
        /// The class attributes make every action need Settings and the RequireAdmin policy. Only
        /// Add also needs MultiBranch, so status and sale-settings changes work without it.
        /// </summary>
        private readonly ISellerFacade sellerFacade;

        public SellerController(ISellerFacade facade, IHttpContextAccessor http)
        {
            sellerFacade = facade;
        }

        /// <summary>
        /// لیست فروشنده‌های فروشگاه.
        /// </summary>
        [HttpGet("all")]
        [SwaggerOperation(Summary = "لیست فروشنده‌ها")]
        public async Task<IActionResult> GetAll(CancellationToken ct)
        {
            // Both values go through ?.ToString(), so a null item becomes a null log property
            // rather than an exception.
            var userName = HttpContext.Items["UserName"]?.ToString();
            var calledIP = HttpContext.Items["IP"]?.ToString();

            // ForContext attaches UserName, IP and MessageType to this one event only. MessageType
            // Request marks the input side, and the Info entry written after the facade call pairs
            // with it.
            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Request")
                .Information("[Seller.GetAll] Called");

            // برای طراحی فعلی، فقط ادمین این مسیر را صدا می‌زند
            var items = await sellerFacade.GetListAsync(ct);

            // Message and Result are both derived from items by PublicMethods helpers, so Result
            // holds whatever GetSafeResult returns for the list rather than the list itself.
            var response = new ApiResponse<List<SellerResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(items),
                Result = PublicMethods.GetSafeResult(items)
            };

            // The @ operator makes Serilog destructure the whole response, so every returned
            // seller DTO is written into this log entry.
            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Info")
                .Information("[Seller.GetAll] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// افزودن فروشنده.
        /// </summary>
        [HttpPost("add")]
        [RequiresFeature(Feature.MultiBranch)]
        [SwaggerOperation(Summary = "افزودن فروشنده")]
        public async Task<IActionResult> Add([FromBody] SellerRequestDto dto, CancellationToken ct)
        {
            var userName = HttpContext.Items["UserName"]?.ToString();
            var calledIP = HttpContext.Items["IP"]?.ToString();

            // {@Dto} destructures the request body, so each property of the new seller is logged
            // as sent.
            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Request")
                .Information("[Seller.Add] Input: {@Dto}", dto);

            // An exception from CreateAsync propagates out of the action, so a failed create
            // produces no Output entry and no OK response.
            var createdId = await sellerFacade.CreateAsync(dto, ct);

            // The created id is both the Result and the value passed in to pick the Message.
            var response = new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(createdId),
                Result = createdId
            };

            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Info")
                .Information("[Seller.Add] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// فعال‌سازی/غیرفعال‌سازی یک فروشنده.
        /// </summary>
        [HttpPatch("{id:int}/status")]
        [SwaggerOperation(Summary = "تغییر وضعیت فروشنده")]
        public async Task<IActionResult> UpdateStatus([FromRoute] int id, [FromQuery] bool isActive, CancellationToken ct)
        {
            var userName = HttpContext.Items["UserName"]?.ToString();
            var calledIP = HttpContext.Items["IP"]?.ToString();

            // Only the route id and the query flag are logged, because there is no body. For
            // example, PATCH api/Org/Seller/7/status?isActive=false logs id 7 and isActive false,
            // and a non-integer id segment does not match this route.
            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Request")
                .Information("[Seller.UpdateStatus] id={Id}, isActive={IsActive}", id, isActive);

            await sellerFacade.UpdateStatusAsync(id, isActive, ct);

            // UpdateStatusAsync returns nothing, so a fixed "OK" string is used both for the
            // Message lookup and as the Result.
            var response = new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage("OK"),
                Result = "OK"
            };

            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Info")
                .Information("[Seller.UpdateStatus] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// تنظیمات فروش فروشنده: نرخ مالیات و عوارض و سقف تخفیف
        /// صندوق‌دار (درصد).
        /// </summary>
        [HttpPut("{id:int}/sale-settings")]
        [SwaggerOperation(Summary = "تنظیمات فروش فروشنده: نرخ مالیات و عوارض، سقف تخفیف صندوق‌دار (درصد)")]
        public async Task<IActionResult> UpdateSaleSettings(
            [FromRoute] int id, [FromBody] SellerSaleSettingsRequestDto dto, CancellationToken ct)
        {
            var userName = HttpContext.Items["UserName"]?.ToString();
            var calledIP = HttpContext.Items["IP"]?.ToString();

            // Unlike the other actions, this one writes only the Request entry, and nothing is
            // logged after the save.
            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Request")
                .Information("[Seller.UpdateSaleSettings] id={Id} Input: {@Dto}", id, dto);

            await sellerFacade.UpdateSaleSettingsAsync(id, dto, ct);

            // Message is a fixed Persian confirmation here instead of a GetResponseMessage result,
            // and Result is the literal OK.
            return Ok(new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "تنظیمات فروش ذخیره شد",
                Result = "OK"
            });
        }
    }
}
