/*
 * Exposes the sales-invoice HTTP endpoints: creating an invoice, fetching one by id or number,
 * returns and voids, a daily list, the last sale day, and a PDF receipt. Each action builds a
 * scope from the caller's claims principal and passes it, with the cancellation token, to the
 * invoice facade. The facade's result is wrapped in an ApiResponse whose code comes from
 * GetResponseCode200. Most actions log their input and output through Serilog, tagged with
 * UserName and IP taken from HttpContext.Items. Return and Void first ask the online-order
 * workflow whether it manages the invoice, and refuse to continue if it does.
 */
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Reporting.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Time;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers
{
    /// <summary>
    /// The Sales feature gate and the BranchScoped policy apply to every action. An action's own
    /// Authorize policy adds a second policy, and both must pass.
    /// </summary>
    [Route("api/Invoice")]
    [ApiController]
    [RequiresFeature(Feature.Sales)]

    [Authorize(Policy = "BranchScoped")]
    public class InvoiceController : ControllerBase
    {
        /// <summary>
        /// The facade does the invoice reads and writes, the receipt service renders PDFs, and the
        /// online-order workflow only guards the refund paths.
        /// </summary>
        private readonly IInvoiceFacade _facade;
        private readonly IReceiptService _receipt;
        private readonly OnlineOrderWorkflow _onlineOrders;

        public InvoiceController(
            IInvoiceFacade facade,
            IReceiptService receipt,
            IHttpContextAccessor http,
            OnlineOrderWorkflow onlineOrders)
        {
            _facade = facade;
            _receipt = receipt;
            _onlineOrders = onlineOrders;
        }

        /// <summary>ثبت فاکتور فروش (سمت صندوق)</summary>
        [HttpPost("add")]
        [Authorize(Policy = "Sell")]
        [SwaggerOperation(Summary = "ثبت فاکتور فروش")]
        public async Task<IActionResult> Add(InvoiceCreateRequestDto dto, CancellationToken ct)
        {
            // Both values are null when the items are absent, and they are then logged as null
            // context properties rather than causing a failure.
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            // The @ in {@Dto} makes Serilog destructure the whole request object, so every field
            // of the incoming DTO lands in the log.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[CreateInvoice] Input: {@Dto}", dto);

            // The scope derived from the caller's principal goes into every facade call, so facade
            // results depend on who is calling.
            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            // The int the facade returns is sent back unchanged as Result.
            var id = await _facade.CreateAsync(dto, scope, ct);

            var response = new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetInvoiceMessage(StatusCodes.Status200OK),
                Result = id
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[CreateInvoice] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>دریافت فاکتور با جزئیات</summary>
        [HttpGet("{id:int}")]
        [Authorize(Policy = "ViewInvoices")]
        [SwaggerOperation(Summary = "دریافت فاکتور با جزئیات")]
        public async Task<IActionResult> GetById(int id, CancellationToken ct)
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[GetInvoiceById] Id={Id}", id);

            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            // A missing invoice still yields HTTP 200 here, with whatever GetResponseMessage and
            // GetSafeResult produce for a null dto, unlike DownloadReceipt, which answers 404.
            var dto = await _facade.GetAsync(id, scope, ct);

            var response = new ApiResponse<InvoiceResponseDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(dto),
                Result = PublicMethods.GetSafeResult(dto)
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[GetInvoiceById] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>یافتن فاکتور با شماره (برای برگشت از فروش)</summary>
        [HttpGet("by-no")]
        [Authorize(Policy = "ViewInvoices")]
        [SwaggerOperation(Summary = "یافتن فاکتور با شماره (برای برگشت از فروش)")]
        public async Task<IActionResult> GetByNo([FromQuery] string no, CancellationToken ct)
        {
            // The number is rejected before any lookup when it is null, empty, whitespace only, or
            // longer than 40 characters. For example, "   " fails, a 41-character string fails,
            // and 40 characters pass.
            if (string.IsNullOrWhiteSpace(no) || no.Length > 40)
                throw new DomainValidationException("شماره فاکتور نامعتبر است");
            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            var dto = await _facade.FindByNoAsync(no, scope, ct);
            // The dto goes out as Result directly, without GetSafeResult, so a null lookup result
            // is returned as null.
            return Ok(new ApiResponse<InvoiceResponseDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(dto),
                Result = dto
            });
        }

        /// <summary>
        /// برگشت از فروش (همه یا بخشی از اقلام فاکتور)
        /// </summary>
        [HttpPost("{id:int}/return")]
        [RequiresFeature(Feature.Returns)]
        [Authorize(Policy = "ReturnSales")]
        [SwaggerOperation(Summary = "برگشت از فروش (همه یا بخشی از اقلام فاکتور)")]
        public async Task<IActionResult> Return(int id, SaleReturnRequestDto dto, CancellationToken ct)
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[SaleReturn] Invoice={Id} Input: {@Dto}", id, dto);

            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            // This check comes before ReturnAsync, so a return against an invoice the online-order
            // workflow manages is refused before the facade runs. The message directs the user to
            // record the refund from the online orders page instead.
            if (await _onlineOrders.ManagesInvoice(id, scope, ct))
                throw new DomainValidationException(
                    "بازپرداخت این فاکتور را از صفحهٔ سفارش\u200Cهای آنلاین ثبت کنید.");
            // The facade applies the returned lines from dto to invoice id, and its int result is
            // echoed back as Result.
            var invoiceId = await _facade.ReturnAsync(id, dto, scope, ct);
            return Ok(new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "برگشت از فروش ثبت شد",
                Result = invoiceId
            });
        }

        /// <summary>
        /// ابطال فاکتور (برگشت همه‌ی اقلام باقی‌مانده)
        /// </summary>
        [HttpPost("{id:int}/void")]
        [RequiresFeature(Feature.Returns)]
        [Authorize(Policy = "ReturnSales")]
        [SwaggerOperation(Summary = "ابطال فاکتور (برگشت همه\u200Cی اقلام باقی\u200Cمانده)")]
        public async Task<IActionResult> Void(int id, InvoiceVoidRequestDto dto, CancellationToken ct)
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[VoidInvoice] Invoice={Id} Input: {@Dto}", id, dto);

            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            // This is the same online-order guard as in Return, again placed before the facade
            // call.
            if (await _onlineOrders.ManagesInvoice(id, scope, ct))
                throw new DomainValidationException(
                    "بازپرداخت این فاکتور را از صفحهٔ سفارش\u200Cهای آنلاین ثبت کنید.");
            var invoiceId = await _facade.VoidAsync(id, dto, scope, ct);
            return Ok(new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "فاکتور باطل شد",
                Result = invoiceId
            });
        }

        /// <summary>فهرست فاکتورهای یک روز (date محلی، پیش‌فرض امروز)</summary>
        [HttpGet("daily")]
        [Authorize(Policy = "ViewInvoices")]
        [SwaggerOperation(Summary = "فهرست فاکتورهای یک روز (date محلی، پیش\u200Cفرض امروز)")]
        public async Task<IActionResult> GetDaily([FromQuery] System.DateTime? date, CancellationToken ct)
        {
            // A missing date falls back to the business clock's today, and .Date drops the time.
            // For example, a query value at 15:30 becomes midnight of that same day.
            var day = (date ?? BusinessClock.Today).Date;
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            // Only the call itself is logged, not the resolved day.
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[GetDailyInvoices] Called");

            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            var dto = await _facade.GetDailyAsync(day, scope, ct);

            var response = new ApiResponse<System.Collections.Generic.List<InvoiceResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetResponseMessage(dto),
                Result = PublicMethods.GetSafeResult(dto)
            };
            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[GetDailyInvoices] Output: {@Response}", response);
            return Ok(response);
        }

        /// <summary>
        /// آخرین روز دارای فروش باطل‌نشده قبل از روز before (محلی، پیش‌فرض امروز)؛
        /// null یعنی فروشی نیست
        /// </summary>
        [HttpGet("last-sale-day")]
        [Authorize(Policy = "ViewInvoices")]
        [SwaggerOperation(Summary = "آخرین روز دارای فروش باطل\u200Cنشده قبل از روز before (محلی، پیش\u200Cفرض امروز)؛ null یعنی فروشی نیست")]
        public async Task<IActionResult> GetLastSaleDay([FromQuery] System.DateTime? before, CancellationToken ct)
        {
            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            // The cutoff defaults to today and is truncated to midnight. A null result means no
            // matching sale was found: the Message changes to say so, while the HTTP status stays
            // 200.
            var day = await _facade.GetLastSaleDayAsync(
                (before ?? BusinessClock.Today).Date, scope, ct);
            return Ok(new ApiResponse<string?>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = day == null ? "فروشی پیدا نشد" : "OK",
                Result = day
            });
        }

        /// <summary>دانلود رسید PDF فاکتور</summary>
        [HttpGet("{id:int}/receipt.pdf")]
        [Authorize(Policy = "ViewInvoices")]
        [SwaggerOperation(Summary = "دانلود رسید PDF فاکتور")]
        public async Task<IActionResult> DownloadReceipt(int id, CancellationToken ct)
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                .Information("[GetInvoiceReceiptPdf] Id={Id}", id);

            var scope = ElsaNix.Web.Domain.Models.Common.ScopeHelper.BuildScope(User);
            // This is the same scoped lookup GetById uses, so the receipt is limited to what that
            // lookup returns for this caller.
            var dto = await _facade.GetAsync(id, scope, ct);
            // A missing invoice returns HTTP 404 with an ApiResponse body, rather than an empty
            // file.
            if (dto == null)
            {
                var notFoundResponse = new ApiResponse<string>
                {
                    Code = PublicMethods.GetResponseCode404(),
                    Message = PublicMethods.GetInvoiceMessage(StatusCodes.Status404NotFound),
                    Result = "Invoice not found"
                };
                Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                    .Information("[GetInvoiceReceiptPdf] Output: {@Response}", notFoundResponse);
                return NotFound(notFoundResponse);
            }

            // The whole PDF is produced in memory as a byte array before anything is sent.
            var bytes = await _receipt.GenerateAsync(dto, ct);
            // The download name embeds the invoice number, not the numeric id.
            var fileName = $"Invoice_{dto.InvoiceNo}.pdf";

            Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                .Information("[GetInvoiceReceiptPdf] Output: {Size} bytes", bytes?.Length ?? 0);

            return File(bytes!, "application/pdf", fileName);
        }
    }
}
