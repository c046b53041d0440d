/*
 * Serves the product catalog under api/Product: paged listing, barcode lookup for the till,
 * detail, create, update, single-field patches, delete, image upload and A4 barcode-label PDFs.
 * Each action forwards to IProductFacade, ICatalogImageFacade or a BarcodeLabelService taken from
 * DI, usually with a scope built from the caller's claims, and wraps the result in ApiResponse
 * with code 200. The class needs the Catalog feature attribute and the BranchScoped policy. Write
 * actions also need ManageCatalog, and Delete needs RequireAdmin. Most actions log a Request event
 * tagged with UserName and IP from HttpContext.Items, and several also log the response.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Reporting;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers;

[Route("api/Product")]
[ApiController]
[RequiresFeature(Feature.Catalog)]
[Authorize(Policy = "BranchScoped")]
public class ProductController(ILogger<ProductController> logger, IProductFacade facade, ICatalogImageFacade images,
                               IHttpContextAccessor httpContextAccessor) : ControllerBase
{
    /// <summary>
    /// Product operations facade, taken from the primary constructor.
    /// </summary>
    IProductFacade _facade = facade;
    /// <summary>
    /// Every image call in this controller passes CatalogImageOwner.Product together with the
    /// product id to address the stored picture.
    /// </summary>
    ICatalogImageFacade _images = images;

    // تصویر کالا: PNG/JPEG/WebP ذخیره شده
    [HttpGet("{id:int}/image")]
    [SwaggerOperation(Summary = "تصویر کالا")]
    public async Task<IActionResult> GetImage(int id, CancellationToken ct)
        => CatalogImageResults.File(this, await _images.GetAsync(CatalogImageOwner.Product, id, ct));

    /// <summary>
    /// The request body is capped at CatalogImageResults.MaxRequestBytes. The reply message treats
    /// a null or empty Image as a removal and any other value as a save. For example, "" gives the
    /// removal text and a data URL gives the saved text.
    /// </summary>
    [HttpPut("{id:int}/image")]
    [Authorize(Policy = "ManageCatalog")]
    [RequestSizeLimit(CatalogImageResults.MaxRequestBytes)]
    [SwaggerOperation(Summary = "تصویر کالا: data URL تصویر PNG/JPG/WebP (حداکثر ۳۰۰ کیلوبایت)، \"\" = حذف")]
    public async Task<IActionResult> SetImage(int id, [FromBody] ImageRequestDto dto, CancellationToken ct)
    {
        // Logs only the length of the data URL, never its content. A null Image is logged as 0
        // chars.
        Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
           .ForContext("IP", HttpContext.Items["IP"]?.ToString())
           .ForContext("MessageType", "Request")
           .Information("[Product.SetImage] id={Id} image={Length} chars", id, (dto.Image ?? "").Length);

        // An exception from the image facade skips the success response below.
        await _images.SetAsync(CatalogImageOwner.Product, id, dto, ct);

        return Ok(new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = string.IsNullOrEmpty(dto.Image) ? "تصویر کالا حذف شد" : "تصویر کالا ذخیره شد",
            Result = id
        });
    }

    /// <summary>
    /// Paging and search run in the facade. page and pageSize default to 1 and 20 and are forwarded
    /// as given. The optional branchId travels next to the scope.
    /// </summary>
    [HttpGet("all")]
    [SwaggerOperation(Summary = "لیست کالاها (صفحه\u200Cبندی و جستجو سمت سرور؛ موجودی = موجودی شعبه\u200Cی کاربر، ادمین با branchId)")]
    public async Task<IActionResult> GetAll([FromQuery] int page = 1,
                                            [FromQuery] int pageSize = 20,
                                            [FromQuery] string? search = null,
                                            [FromQuery] int? branchId = null,
                                            CancellationToken cancellationToken = default)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[GetAllProducts] Input: Page={Page} PageSize={PageSize} Search={Search}",
                                                     page, pageSize, search);

        // The scope comes from User, so the same query can return different stock for callers in
        // different branches.
        var entity = await _facade.GetPagedAsync(search, page, pageSize, ScopeHelper.BuildScope(User), branchId, cancellationToken);

        // An empty page, such as page 5 of a 3-page result, gets the generic
        // GetResponseMessage(null) text instead of the product success message, but the code is
        // still 200. The output log below records only paging figures and the item count, not the
        // items.
        var resp = new ApiResponse<PagedResultDto<ProductResponseDto>>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = entity.Items.Count > 0 ? PublicMethods.GetProductMessage(StatusCodes.Status200OK) : PublicMethods.GetResponseMessage(null),
            Result = entity
        };

        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                        .Information("[GetAllProducts] Output: Page={Page} PageSize={PageSize} Total={Total} Count={Count}",
                                                     entity.Page, entity.PageSize, entity.Total, entity.Items.Count);

        return Ok(resp);
    }

    // PDF برچسب بارکد A4 با چینش fixed: کالاهای انتخاب شده یا کل یک دسته
    [HttpPost("barcode-labels")]
    [RequestSizeLimit(16 * 1024)]
    [SwaggerOperation(Summary = "دانلود PDF برچسب بارکد A4 برای کالاهای انتخابی یا یک دسته")]
    [ProducesResponseType(typeof(FileResult), StatusCodes.Status200OK, "application/pdf")]
    public async Task<IActionResult> PrintBarcodeLabels(BarcodeLabelsRequestDto request, [FromServices] BarcodeLabelService labels, CancellationToken ct)
    {
        // The label service is resolved per call through FromServices, not through the
        // constructor. The body is capped at 16 * 1024 = 16,384 bytes, and this action writes no
        // log entries.
        var pdf = await labels.GenerateAsync(request, ct);
        // Streams the PDF bytes as a download under a fixed file name, so every request gets the
        // same name whatever products were chosen.
        return File(pdf, "application/pdf", "elsanix-barcode-labels-a4.pdf");
    }

    /// <summary>
    /// The literal barcode segment keeps this route apart from the {id:int} routes. The barcode
    /// value is an unconstrained string.
    /// </summary>
    [HttpGet("barcode/{barcode}")]
    [SwaggerOperation(Summary = "دریافت کالا با بارکد (قیمت فروش از سرور، برای صندوق)")]
    public async Task<IActionResult> GetByBarcode(string barcode, [FromQuery] int? branchId, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[GetProductByBarcode] Input: {Barcode}", barcode);

        // branchId is optional and is passed with the scope. Whatever the facade returns is sent
        // back with the product success message.
        var entity = await _facade.GetByBarcodeAsync(barcode, ScopeHelper.BuildScope(User), branchId, cancellationToken);
        var resp = new ApiResponse<ProductResponseDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetProductMessage(StatusCodes.Status200OK),
            Result = entity
        };
        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                        .Information("[GetProductByBarcode] Output: {@Response}",
                                                     resp);

        return Ok(resp);
    }

    /// <summary>
    /// Requires ManageCatalog in addition to the class-level BranchScoped policy. The whole DTO is
    /// destructured into the input log.
    /// </summary>
    [HttpPost("add")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "افزودن محصول جدید")]
    public async Task<IActionResult> Add(ProductRequestDto dto, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[CreateProduct] Input: {@Dto}", dto);

        // The id the facade returns for the new product becomes Result and is logged in the Info
        // event.
        var id = await _facade.CreateAsync(dto, ScopeHelper.BuildScope(User), cancellationToken);
        var resp = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetProductMessage(StatusCodes.Status200OK),
            Result = id
        };
        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                        .Information("[CreateProduct] Output: {@Response}",
                                                     resp);

        return Ok(resp);
    }

    /// <summary>
    /// Unlike the list and barcode reads, this read requires ManageCatalog and hands the facade
    /// only the id and the token. Only the input is logged.
    /// </summary>
    [HttpGet("{id:int}")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "جزئیات کالا برای فرم ویرایش (با قیمت خرید، دسته و توضیحات)")]
    public async Task<IActionResult> GetDetail(int id, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[GetProductDetail] Id={Id}", id);

        var resp = new ApiResponse<ProductDetailDto>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetProductMessage(StatusCodes.Status200OK),
            Result = await _facade.GetDetailAsync(id, cancellationToken)
        };
        return Ok(resp);
    }

    /// <summary>
    /// The route id and the body arrive separately. The facade gets both plus the scope, and the
    /// reply carries a fixed message and echoes the route id.
    /// </summary>
    [HttpPut("{id:int}")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "ویرایش کالا (همه\u200Cی فیلدهای افزودن جز موجودی؛ تغییر قیمت فروش فقط مدیر/ادمین؛ فاکتورهای قبلی تغییر نمی\u200Cکنند)")]
    public async Task<IActionResult> Update(int id, ProductUpdateDto dto, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[UpdateProduct] Id={Id} Input: {@Dto}", id, dto);

        await _facade.UpdateAsync(id, dto, ScopeHelper.BuildScope(User), cancellationToken);
        return Ok(new ApiResponse<int> { Code = PublicMethods.GetResponseCode200(), Message = "کالا ویرایش شد", Result = id });
    }

    // معافیت/مشمولیت کالا از مالیات و عوارض: فقط فروش های بعدی
    [HttpPatch("{id:int}/tax-exempt")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "معاف/مشمول کردن کالا از مالیات و عوارض (فقط فروش\u200Cهای بعدی)")]
    public async Task<IActionResult> SetTaxExempt(int id, [FromQuery] bool taxExempt, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[SetProductTaxExempt] Id={Id} TaxExempt={TaxExempt}", id, taxExempt);

        // Only the id and the query flag reach the facade; no scope is built for this call.
        await _facade.SetTaxExemptAsync(id, taxExempt, cancellationToken);
        return Ok(new ApiResponse<int> { Code = PublicMethods.GetResponseCode200(), Message = PublicMethods.GetProductMessage(StatusCodes.Status200OK), Result = id });
    }

    /// <summary>
    /// minStock is nullable. Leaving it out of the query forwards null, which the summary describes
    /// as falling back to the report default.
    /// </summary>
    [HttpPatch("{id:int}/min-stock")]
    [Authorize(Policy = "ManageCatalog")]
    [SwaggerOperation(Summary = "حداقل موجودی کالا برای گزارش کم\u200Cموجودی (خالی = پیش\u200Cفرض گزارش)")]
    public async Task<IActionResult> SetMinStock(int id, [FromQuery] int? minStock, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[SetProductMinStock] Id={Id} MinStock={MinStock}", id, minStock);

        await _facade.SetMinStockAsync(id, minStock, cancellationToken);
        return Ok(new ApiResponse<int> { Code = PublicMethods.GetResponseCode200(), Message = PublicMethods.GetProductMessage(StatusCodes.Status200OK), Result = id });
    }

    /// <summary>
    /// Adds RequireAdmin on top of the class policies. The facade decides whether the delete goes
    /// ahead, and the Info event is logged only after it returns without throwing.
    /// </summary>
    [HttpDelete("{id:int}")]
    [Authorize(Policy = "RequireAdmin")]
    [SwaggerOperation(Summary = "حذف کالا (حذف نرم؛ فاکتورها و گزارش\u200Cهای قبلی آن را نشان می\u200Cدهند، فقط ادمین، فقط با موجودی صفر)")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        //Get User and IP
        string? user = HttpContext.Items["UserName"]?.ToString();
        string? ip = HttpContext.Items["IP"]?.ToString();
        //Loging Input
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Request")
                                        .Information("[DeleteProduct] Input: {Id}", id);
        await _facade.DeleteAsync(id, cancellationToken);
        var resp = new ApiResponse<int>
        {
            Code = PublicMethods.GetResponseCode200(),
            Message = PublicMethods.GetProductMessage(StatusCodes.Status200OK),
            Result = id
        };
        //Loging Output
        Log.ForContext("UserName", user).ForContext("IP", ip).ForContext("MessageType", "Info")
                                        .Information("[DeleteProduct] Output: {@Response}",
                                                     resp);

        return Ok(resp);
    }
}
