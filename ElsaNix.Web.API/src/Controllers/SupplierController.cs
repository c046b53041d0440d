/*
 * Serves supplier endpoints for listing suppliers with balances, adding, editing and deleting
 * them, reading one supplier's account, and recording payments to or receipts from a supplier.
 * Each action awaits one ISupplierFacade call and returns its outcome in an ApiResponse with Code
 * from GetResponseCode200. The Purchases feature and SellerScoped policy apply to the class, and
 * each action adds its own policy on top. Only Pay and Receive also require BranchScoped and pass
 * a scope built from User to the facade. The write actions log a Request entry, while GetAll and
 * GetAccount log nothing.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Purchasing;
using ElsaNix.Web.Application.Dtos.Sales;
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
    /// تأمین‌کنندگان و صورت‌حساب آن‌ها، پرداخت و دریافت از تأمین‌کننده.
    /// خواندن با ViewSuppliers، ثبت/ویرایش با ManageInventory، حذف فقط ادمین،
    /// پرداخت و دریافت با ManageSupplierAccounts (پلن Purchases).
    /// </summary>
    [Route("api/Supplier")]
    [ApiController]
    [RequiresFeature(Feature.Purchases)]
    [Authorize(Policy = "SellerScoped")]
    public class SupplierController : ControllerBase
    {
        private readonly ISupplierFacade supplierFacade;

        public SupplierController(ISupplierFacade facade)
        {
            supplierFacade = facade;
        }

        /// <summary>
        /// لیست تأمین‌کنندگان با مانده‌ی حساب: مثبت ⇒ تأمین‌کننده بستانکار (طلب تأمین‌کننده)،
        /// منفی ⇒ بدهکار.
        /// </summary>
        [HttpGet("all")]
        [Authorize(Policy = "ViewSuppliers")]
        [SwaggerOperation(Summary = "لیست تأمین‌کنندگان با مانده‌ی حساب (مثبت = بستانکار/طلب تأمین‌کننده، منفی = بدهکار)")]
        public async Task<IActionResult> GetAll(CancellationToken ct)
        {
            // GetAll passes no scope or filter, so which suppliers are listed is left to the
            // facade.
            var result = await supplierFacade.GetListAsync(ct);
            return Ok(new ApiResponse<List<SupplierResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = result
            });
        }

        /// <summary>
        /// افزودن تأمین‌کننده.
        /// </summary>
        [HttpPost("add")]
        [Authorize(Policy = "ManageInventory")]
        [SwaggerOperation(Summary = "افزودن تأمین‌کننده")]
        public async Task<IActionResult> Add(SupplierRequestDto dto, CancellationToken ct)
        {
            // Only the supplier name is logged; the other DTO fields are not written to this
            // entry.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[CreateSupplier] Name={Name}", dto.Name);

            // CreateAsync returns the new supplier's id, which becomes the Result.
            var id = await supplierFacade.CreateAsync(dto, ct);

            // Message is fixed Persian text here, unlike GetAll, which derives it from the result.
            return Ok(new ApiResponse<int>
            {
                Code = ElsaNix.Web.Common.Public.PublicMethods.GetResponseCode200(),
                Message = "تأمین‌کننده ثبت شد",
                Result = id
            });
        }

        /// <summary>
        /// ویرایش تأمین‌کننده (نام، تماس و فعال/غیرفعال بودن).
        /// </summary>
        [HttpPut("{id:int}")]
        [Authorize(Policy = "ManageInventory")]
        [SwaggerOperation(Summary = "ویرایش تأمین‌کننده (نام، تماس، فعال/غیرفعال)")]
        public async Task<IActionResult> Update(int id, SupplierRequestDto dto, CancellationToken ct)
        {
            // As in Add, dto has no [FromBody], but [ApiController] binds a complex parameter from
            // the body by default, and id comes from the {id:int} route segment.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[UpdateSupplier] Id={Id} Name={Name}", id, dto.Name);

            // UpdateAsync returns nothing, so the route id is echoed as the Result; a request for
            // id 12 returns Result 12.
            await supplierFacade.UpdateAsync(id, dto, ct);

            return Ok(new ApiResponse<int>
            {
                Code = ElsaNix.Web.Common.Public.PublicMethods.GetResponseCode200(),
                Message = "تأمین‌کننده ویرایش شد",
                Result = id
            });
        }

        /// <summary>
        /// حذف تأمین‌کننده (حذف نرم، فقط ادمین)؛ فقط با مانده‌ی صفر.
        /// </summary>
        [HttpDelete("{id:int}")]
        [Authorize(Policy = "RequireAdmin")]
        [SwaggerOperation(Summary = "حذف تأمین‌کننده (حذف نرم، فقط ادمین، فقط با مانده‌ی صفر)")]
        public async Task<IActionResult> Delete(int id, CancellationToken ct)
        {
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[DeleteSupplier] Id={Id}", id);

            // The OK response below is reached only if DeleteAsync completes without throwing. The
            // zero-balance condition in the summary is not checked in this controller.
            await supplierFacade.DeleteAsync(id, ct);

            return Ok(new ApiResponse<int>
            {
                Code = ElsaNix.Web.Common.Public.PublicMethods.GetResponseCode200(),
                Message = "تأمین‌کننده حذف شد",
                Result = id
            });
        }

        /// <summary>
        /// صورت‌حساب تأمین‌کننده: خرید نسیه، پرداخت، دریافت و چک برگشتی با مانده.
        /// </summary>
        [HttpGet("{id:int}/account")]
        [Authorize(Policy = "ViewSuppliers")]
        [SwaggerOperation(Summary = "صورت‌حساب تأمین‌کننده: خرید نسیه، پرداخت، دریافت و چک برگشتی با مانده")]
        public async Task<IActionResult> GetAccount(int id, CancellationToken ct)
        {
            // GetResponseMessage is given the account DTO, so the message depends on what the
            // facade returns.
            var result = await supplierFacade.GetAccountAsync(id, ct);
            return Ok(new ApiResponse<SupplierAccountDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(result),
                Result = result
            });
        }

        /// <summary>
        /// پرداخت به تأمین‌کننده (نقد، کارت یا چک)؛ بدهی ما کم می‌شود (بیشتر از آن = پیش‌پرداخت).
        /// </summary>
        [HttpPost("{id:int}/pay")]
        [Authorize(Policy = "BranchScoped")]
        [Authorize(Policy = "ManageSupplierAccounts")]
        [SwaggerOperation(Summary = "پرداخت به تأمین‌کننده (نقد، کارت یا چک)؛ بدهی ما کم می‌شود (بیشتر از آن = پیش‌پرداخت)")]
        public async Task<IActionResult> Pay(int id, CustomerTransactionRequestDto dto, CancellationToken ct)
        {
            // Pay and Receive reuse CustomerTransactionRequestDto from the Sales DTOs, and only
            // its Method and Amount are logged, together with the supplier id.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[SupplierPay] Supplier={Id} Method={Method} Amount={Amount}", id, dto.Method, dto.Amount);

            // Unlike the CRUD actions, this one passes the scope built from the caller's claims to
            // the facade, and the returned transaction id becomes the Result.
            var txId = await supplierFacade.PayAsync(id, dto, ScopeHelper.BuildScope(User), ct);
            return Ok(new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "پرداخت به تأمین‌کننده ثبت شد",
                Result = txId
            });
        }

        /// <summary>
        /// دریافت از تأمین‌کننده (نقد یا کارت) حداکثر تا بدهی او به ما.
        /// </summary>
        [HttpPost("{id:int}/receive")]
        [Authorize(Policy = "BranchScoped")]
        [Authorize(Policy = "ManageSupplierAccounts")]
        [SwaggerOperation(Summary = "دریافت از تأمین‌کننده (نقد یا کارت) حداکثر تا بدهی او به ما")]
        public async Task<IActionResult> Receive(int id, CustomerTransactionRequestDto dto, CancellationToken ct)
        {
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
                .ForContext("IP", HttpContext.Items["IP"]?.ToString())
                .ForContext("MessageType", "Request")
                .Information("[SupplierReceive] Supplier={Id} Method={Method} Amount={Amount}", id, dto.Method, dto.Amount);

            // Receive mirrors Pay: it uses the same DTO and the same user-built scope, and the
            // transaction id returned by ReceiveAsync is sent back as the Result.
            var txId = await supplierFacade.ReceiveAsync(id, dto, ScopeHelper.BuildScope(User), ct);
            return Ok(new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "دریافت از تأمین‌کننده ثبت شد",
                Result = txId
            });
        }
    }
}
