/*
 * Every action follows the same path. It takes the request, logs it with the user name and IP held
 * in HttpContext.Items, builds a scope from the caller's claims, and hands the DTO and that scope
 * to one of three injected facades. The facades do the stock changes: single and bulk adjustments,
 * purchase by barcode, and branch-to-branch transfers. When the facade call completes, the action
 * wraps a fixed result in an ApiResponse with the 200 code and the inventory message. The
 * controller keeps no state of its own between requests.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// Every action needs the Inventory feature and must pass both BranchScoped and
    /// ManageInventory. The transfer actions also declare MultiBranch.
    /// </summary>
    [Route("api/Inventory")]
    [ApiController]
    [RequiresFeature(Feature.Inventory)]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ManageInventory")]
    public class InventoryController : ControllerBase
    {
        /// <summary>
        /// Facade used by Adjust and AdjustBulk.
        /// </summary>
        private readonly IInventoryFacade _facade;
        /// <summary>
        /// Facade used only by PurchaseByBarcodes.
        /// </summary>
        private readonly IInventoryPurchaseFacade _purchaseFacade;
        /// <summary>
        /// Facade used by Transfer and TransferBranches, the two actions that also declare
        /// MultiBranch.
        /// </summary>
        private readonly IStockTransferFacade _transferFacade;

        public InventoryController(IInventoryFacade facade, IInventoryPurchaseFacade purchaseFacade,
                                   IStockTransferFacade transferFacade,
                                   Microsoft.AspNetCore.Http.IHttpContextAccessor http)
        {
            _facade = facade;
            _purchaseFacade = purchaseFacade;
            _transferFacade = transferFacade;
        }

        /// <summary>
        /// The dto has no [FromBody], but [ApiController] infers body binding for a complex
        /// parameter type, so it is read from the JSON body.
        /// </summary>
        [HttpPost("adjust")]
        [SwaggerOperation(Summary = "تنظیم موجودی (ورود/خروج دستی یا خرید)")]
        public async Task<IActionResult> Adjust(InventoryAdjustRequestDto dto, CancellationToken ct)
        {
            // Each value is read once and reused in both log entries. It is null when the
            // middleware did not set that Items key.
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();

            // {@Dto} destructures the whole request into structured log properties rather than
            // logging its ToString.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
               .Information("[InventoryAdjust] Input: {@Dto}", dto);

            // The scope comes from the caller's claims on each call and is not taken from the
            // body, so the facade receives the branch limits the token grants.
            var scope = ScopeHelper.BuildScope(User);
            // Nothing returned by the facade is checked. The fixed "OK" response goes out whenever
            // the call completes without throwing.
            await _facade.AdjustAsync(dto, scope, ct);

            // The Result is always the literal "OK"; the facade's work is not echoed back to the
            // client.
            var response = new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetInventoryMessage(StatusCodes.Status200OK),
                Result = "OK"
            };

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
               .Information("[InventoryAdjust] Output: {@Response}", response);

            return Ok(response);
        }

        [HttpPost("adjust/bulk")]
        [SwaggerOperation(Summary = "تنظیم گروهی موجودی (همه\u200Cی قلم\u200Cها در یک تراکنش؛ یک قلم ناموفق → هیچ\u200Cکدام ثبت نمی\u200Cشود)")]
        public async Task<IActionResult> AdjustBulk(InventoryAdjustBulkRequestDto dto, CancellationToken ct)
        {
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();

            // Only the item count is logged, not the items. dto.Items must be non-null here,
            // because .Count is read before the facade is called.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
               .Information("[InventoryAdjustBulk] Input: {Count} items", dto.Items.Count);

            // The scope is built the same way as in Adjust and applies to every item in the batch.
            var scope = ScopeHelper.BuildScope(User);
            // This follows the same success path as Adjust: "OK" is returned only when the whole
            // batch call completes without an exception.
            await _facade.AdjustBulkAsync(dto, scope, ct);

            // The response has the same shape as Adjust, so clients can handle single and bulk
            // adjustments alike.
            var response = new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetInventoryMessage(StatusCodes.Status200OK),
                Result = "OK"
            };

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
               .Information("[InventoryAdjustBulk] Output: {@Response}", response);

            return Ok(response);
        }

        [HttpPost("purchase/barcodes")]
        [SwaggerOperation(Summary = "ورود موجودی (خرید) با بارکد\u200Cها")]
        public async Task<IActionResult> PurchaseByBarcodes(PurchaseByBarcodeRequestDto dto, CancellationToken ct)
        {
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();

            // The full request, barcodes included, is logged.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
               .Information("[Inventory.PurchaseByBarcodes] Input: {@Dto}", dto);

            // Barcode purchases use the scope in the same way, but they go through the purchase
            // facade rather than _facade.
            var scope = ScopeHelper.BuildScope(User);
            await _purchaseFacade.AdjustByBarcodesAsync(dto, scope, ct);

            var response = new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetInventoryMessage(StatusCodes.Status200OK),
                Result = "OK"
            };

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
               .Information("[Inventory.PurchaseByBarcodes] Output: {@Response}", response);

            return Ok(response);
        }

        [HttpPost("transfer")]
        [RequiresFeature(Feature.MultiBranch)]
        [SwaggerOperation(Summary = "انتقال موجودی از یک شعبه به شعبه\u200Cی دیگر همان فروشنده (کاربر شعبه: فقط از شعبه\u200Cی خودش؛ ادمین: fromBranchId یا شعبه\u200Cی خودش)")]
        public async Task<IActionResult> Transfer(StockTransferRequestDto dto, CancellationToken ct)
        {
            // The user name and IP are captured once for the request and response log entries of
            // the transfer.
            string user = HttpContext.Items["UserName"]?.ToString();
            string ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
               .Information("[Inventory.Transfer] Input: {@Dto}", dto);

            // The source branch is limited by this claims-based scope, not by the body alone.
            var scope = ScopeHelper.BuildScope(User);
            // Any rejected source branch or failed move surfaces as an exception from the facade,
            // so the "OK" response below is never built.
            await _transferFacade.TransferAsync(dto, scope, ct);

            var response = new ApiResponse<string>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetInventoryMessage(StatusCodes.Status200OK),
                Result = "OK"
            };

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
               .Information("[Inventory.Transfer] Output: {@Response}", response);

            return Ok(response);
        }

        [HttpGet("transfer/branches")]
        [RequiresFeature(Feature.MultiBranch)]
        [SwaggerOperation(Summary = "شعبه\u200Cهای فروشنده\u200Cی کاربر برای انتخاب مبدأ/مقصد انتقال موجودی")]
        public async Task<IActionResult> TransferBranches(CancellationToken ct)
        {
            // Unlike the other actions, this read-only listing writes no request or response log
            // entries.
            var scope = ScopeHelper.BuildScope(User);
            // The branch list is limited by the caller's scope, so only branches that scope allows
            // can be offered as transfer source or destination.
            var branches = await _transferFacade.GetBranchesAsync(scope, ct);

            // The Result carries the branch DTOs returned by the facade, unlike the fixed "OK" of
            // the write actions.
            var response = new ApiResponse<List<BranchResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetInventoryMessage(StatusCodes.Status200OK),
                Result = branches
            };

            return Ok(response);
        }
    }
}
