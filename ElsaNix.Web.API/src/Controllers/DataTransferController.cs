/*
 * Serves spreadsheet transfer endpoints for products, customers and suppliers. Each entity
 * supports export to an xlsx workbook, an empty template workbook, and import from an uploaded
 * workbook. Every export and import action first logs the request, then hands the work to the data
 * transfer facade. Workbook bytes from the facade are returned as file downloads through Xlsx. For
 * imports, the upload is copied into a size-checked in-memory stream and passed to the facade with
 * the commit flag. The facade's result is then wrapped by ImportResponse.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Import;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

/// <summary>انتقال اطلاعات با فایل اکسل: خروجی/ورودی/فایل نمونه کالا و مشتری</summary>
[Route("api/Excel")]
[ApiController]
[RequiresFeature(Feature.Excel)]
[Authorize(Policy = "SellerScoped")]
public class DataTransferController : ControllerBase
{
    private readonly IDataTransferFacade _facade;
    /// <summary>
    /// Used for both the request size limit and the multipart body limit on every import action. 5
    /// × 1024 × 1024 = 5,242,880 plus 64 × 1024 = 65,536 gives 5,308,416 bytes. That headroom lets
    /// a full 5 MB file fit alongside the multipart boundaries and headers. ReadUploadAsync
    /// separately rejects files over exactly 5,242,880 bytes.
    /// </summary>
    private const long MaxRequestBytes = 5L * 1024 * 1024 + 64 * 1024; // 5 MB file + headroom

    public DataTransferController(IDataTransferFacade facade)
    {
        _facade = facade;
    }

    [HttpGet("products")]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "خروجی اکسل کالاها (موجودی = شعبه‌ی کاربر، ادمین با branchId)")]
    public async Task<IActionResult> ExportProducts([FromQuery] int? branchId, CancellationToken ct)
    {
        LogRequest(nameof(ExportProducts));
        // The scope built from the signed-in user goes to the facade together with the optional
        // branchId. The facade decides how the two combine.
        var content = await _facade.ExportProductsAsync(ScopeHelper.BuildScope(User), branchId, ct);
        return Xlsx(content, "products.xlsx");
    }

    [HttpGet("products/template")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "فایل نمونه‌ی خالی برای ورود کالاها")]
    public IActionResult ProductTemplate() => Xlsx(_facade.ProductTemplate(), "products-template.xlsx");

    [HttpPost("products/import")]
    [Authorize(Policy = "BranchScoped")]
    [Authorize(Policy = "ManageCatalog")]
    [RequestSizeLimit(MaxRequestBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxRequestBytes)]
    [SwaggerOperation(Summary = "ورود کالاها از اکسل: بارکد موجود ویرایش، بارکد جدید ساخته می‌شود؛ commit=false فقط پیش‌نمایش")]
    public async Task<IActionResult> ImportProducts(IFormFile file, [FromQuery] bool commit, CancellationToken ct)
    {
        LogRequest(nameof(ImportProducts), commit);
        // If the file is missing, empty or too large, ReadUploadAsync throws before the facade is
        // called. Otherwise await using disposes the buffered stream once the facade has finished
        // with it.
        await using var stream = await ReadUploadAsync(file, ct);
        // Only product import passes a user scope. The customer and supplier imports call the
        // facade without one.
        var result = await _facade.ImportProductsAsync(stream, commit, ScopeHelper.BuildScope(User), ct);
        return ImportResponse(result);
    }

    [HttpGet("customers")]
    [Authorize(Policy = "ManageCustomerAccounts")]
    [SwaggerOperation(Summary = "خروجی اکسل مشتری‌ها با مانده‌ی حساب")]
    public async Task<IActionResult> ExportCustomers(CancellationToken ct)
    {
        LogRequest(nameof(ExportCustomers));
        var content = await _facade.ExportCustomersAsync(ct);
        return Xlsx(content, "customers.xlsx");
    }

    [HttpGet("customers/template")]
    [Authorize(Policy = "ManageCustomerAccounts")]
    [SwaggerOperation(Summary = "فایل نمونه‌ی خالی برای ورود مشتری‌ها")]
    public IActionResult CustomerTemplate() => Xlsx(_facade.CustomerTemplate(), "customers-template.xlsx");

    [HttpPost("customers/import")]
    [Authorize(Policy = "ManageCustomerAccounts")]
    [RequestSizeLimit(MaxRequestBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxRequestBytes)]
    [SwaggerOperation(Summary = "ورود مشتری‌ها از اکسل: با کد یا موبایل پیدا و ویرایش، وگرنه ساخته می‌شود؛ commit=false فقط پیش‌نمایش")]
    public async Task<IActionResult> ImportCustomers(IFormFile file, [FromQuery] bool commit, CancellationToken ct)
    {
        LogRequest(nameof(ImportCustomers), commit);
        await using var stream = await ReadUploadAsync(file, ct);
        var result = await _facade.ImportCustomersAsync(stream, commit, ct);
        return ImportResponse(result);
    }

    [HttpGet("suppliers")]
    [Authorize(Policy = "ViewSuppliers")]
    [SwaggerOperation(Summary = "خروجی اکسل تأمین‌کننده‌ها با مانده‌ی حساب")]
    public async Task<IActionResult> ExportSuppliers(CancellationToken ct)
    {
        LogRequest(nameof(ExportSuppliers));
        var content = await _facade.ExportSuppliersAsync(ct);
        return Xlsx(content, "suppliers.xlsx");
    }

    [HttpGet("suppliers/template")]
    [Authorize(Policy = "ManageInventory")]
    [SwaggerOperation(Summary = "فایل نمونه‌ی خالی برای ورود تأمین‌کننده‌ها")]
    public IActionResult SupplierTemplate() => Xlsx(_facade.SupplierTemplate(), "suppliers-template.xlsx");

    [HttpPost("suppliers/import")]
    [Authorize(Policy = "ManageInventory")]
    [RequestSizeLimit(MaxRequestBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxRequestBytes)]
    [SwaggerOperation(Summary = "ورود تأمین‌کننده‌ها از اکسل: با کد یا نام پیدا و ویرایش، وگرنه ساخته می‌شود؛ commit=false فقط پیش‌نمایش")]
    public async Task<IActionResult> ImportSuppliers(IFormFile file, [FromQuery] bool commit, CancellationToken ct)
    {
        LogRequest(nameof(ImportSuppliers), commit);
        await using var stream = await ReadUploadAsync(file, ct);
        var result = await _facade.ImportSuppliersAsync(stream, commit, ct);
        return ImportResponse(result);
    }

    /// <summary>
    /// Passing a file name makes the response an attachment that the browser downloads under that
    /// name.
    /// </summary>
    private FileContentResult Xlsx(byte[] content, string fileName) =>
        File(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);

    /// <summary>
    /// UserName and IP are read from HttpContext.Items. If an item is absent, the null-conditional
    /// ToString logs null rather than throwing. Export actions omit commit, so their log line shows
    /// Commit as null.
    /// </summary>
    private void LogRequest(string action, bool? commit = null) => Serilog.Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
        .ForContext("IP", HttpContext.Items["IP"]?.ToString())
        .ForContext("MessageType", "Request")
        .Information("[{Action}] Commit={Commit}", action, commit);

    private static async Task<MemoryStream> ReadUploadAsync(IFormFile file, CancellationToken ct)
    {
        // A null file covers a request that has no matching form file.
        if (file is null || file.Length == 0)
            throw new DomainValidationException("فایل اکسل را انتخاب کنید");
        if (file.Length > 5L * 1024 * 1024)
            throw new DomainValidationException("حجم فایل حداکثر 5 مگابایت است");

        // The int cast cannot overflow because the check above caps the length at 5,242,880 bytes.
        // Presizing the buffer to the file length avoids reallocations while copying.
        var stream = new MemoryStream((int)file.Length);
        await file.CopyToAsync(stream, ct);
        // Rewinding is required because CopyToAsync leaves the position at the end. Without it,
        // the facade would read from the end and see no data.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The HTTP status is always 200, so clients must inspect Result to tell a failed preview from
    /// a successful one. Saved takes precedence in choosing the message. Otherwise, three errors
    /// produce a message starting "3", saying nothing was saved. With no errors, the message says
    /// the preview is ready.
    /// </summary>
    private OkObjectResult ImportResponse(ImportResultDto result) => Ok(new ApiResponse<ImportResultDto>
    {
        Code = PublicMethods.GetResponseCode200(),
        Message = result.Saved
            ? "اطلاعات فایل ثبت شد"
            : result.Errors.Count > 0 ? $"{result.Errors.Count} خطا در فایل پیدا شد؛ چیزی ثبت نشد" : "پیش‌نمایش آماده است؛ هنوز چیزی ثبت نشده",
        Result = result
    });
}
