/*
 * Exposes HTTP endpoints for product categories: rename or move a category, read and replace its
 * image, list the whole tree, add a category, and delete one. Each action reads the caller's
 * UserName and IP from HttpContext.Items to enrich Serilog entries, then delegates the work to
 * ICategoryFacade or, for images, ICatalogImageFacade. The action wraps the outcome in an
 * ApiResponse whose Code comes from PublicMethods.GetResponseCode200. The actions share no state
 * beyond the two facades injected per request, so they can be called in any order.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;

namespace ElsaNix.Web.API.Controllers.Inventory
{
    /// <summary>
    /// Inventory and BranchScoped apply to every action. Action-level Authorize attributes add to
    /// them and do not replace them. Writes must also pass ManageCatalog, and Delete must pass both
    /// BranchScoped and RequireAdmin.
    /// </summary>
    [Route("api/Category")]
    [ApiController]
    [RequiresFeature(Feature.Inventory)]
    [Authorize(Policy = "BranchScoped")]
    public class CategoryController : ControllerBase
    {
        #region Private Field
        /// <summary>
        /// Handles category reads and writes for Update, GetTree, Add and Delete. It is assigned
        /// only in the constructor.
        /// </summary>
        private ICategoryFacade _facade;
        /// <summary>
        /// Image store shared with other catalog owners. Every call from this controller passes
        /// CatalogImageOwner.Category, so the id is always read as a category id.
        /// </summary>
        private ICatalogImageFacade _images;
        #endregion

        #region Constructor

        public CategoryController(ICategoryFacade facade, ICatalogImageFacade images, IHttpContextAccessor httpContextAccessor)
        {
            _facade = facade;
            _images = images;
        }

        #endregion

        /// <summary>
        /// The {id:int} constraint means a non-integer segment never matches this route. Unlike
        /// Add, a ParentId of 0 in the body is not rewritten to null before the facade sees it.
        /// </summary>
        [HttpPut("{id:int}")]
        [Authorize(Policy = "ManageCatalog")]
        [SwaggerOperation(Summary = "تغییر نام دسته‌بندی یا انتقال آن زیر دسته‌ی دیگر (parentId خالی = ریشه)")]
        public async Task<IActionResult> Update(int id, [FromBody] CategoryUpdateRequestDto dto, CancellationToken ct)
        {
            // The whole DTO is destructured with @, so every member of the update request appears
            // in the log.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
               .ForContext("IP", HttpContext.Items["IP"]?.ToString())
               .ForContext("MessageType", "Request")
               .Information("[UpdateCategory] id={Id} Input: {@Dto}", id, dto);

            // The facade's result is discarded. Any exception it throws leaves the action before
            // Ok is built.
            await _facade.UpdateAsync(id, dto, ct);

            // Result echoes the route id, not a value returned by the facade.
            return Ok(new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "دسته‌بندی ذخیره شد",
                Result = id
            });
        }

        /// <summary>
        /// Only the class-level policies apply here, so any caller passing BranchScoped can read an
        /// image.
        /// </summary>
        [HttpGet("{id:int}/image")]
        [SwaggerOperation(Summary = "تصویر دسته‌بندی")]
        public async Task<IActionResult> GetImage(int id, CancellationToken ct)
        {
            // Pass the fetched value as is to CatalogImageResults.File, which builds the HTTP
            // result from it.
            var image = await _images.GetAsync(CatalogImageOwner.Category, id, ct);
            return CatalogImageResults.File(this, image);
        }

        /// <summary>
        /// RequestSizeLimit makes the server reject larger bodies before model binding, so the
        /// action never runs for them.
        /// </summary>
        [HttpPut("{id:int}/image")]
        [Authorize(Policy = "ManageCatalog")]
        [RequestSizeLimit(CatalogImageResults.MaxRequestBytes)]
        [SwaggerOperation(Summary = "تصویر دسته‌بندی: data URL تصویر PNG/JPG/WebP (حداکثر ۳۰۰ کیلوبایت)، \"\" = حذف")]
        public async Task<IActionResult> SetImage(int id, [FromBody] ImageRequestDto dto, CancellationToken ct)
        {
            // Only the character count of the data URL is logged, never its content. A null Image
            // logs as 0.
            Log.ForContext("UserName", HttpContext.Items["UserName"]?.ToString())
               .ForContext("IP", HttpContext.Items["IP"]?.ToString())
               .ForContext("MessageType", "Request")
               .Information("[Category.SetImage] id={Id} image={Length} chars", id, dto.Image?.Length ?? 0);

            // The same DTO is used for both storing and clearing. The facade receives the
            // empty-string case unchanged.
            await _images.SetAsync(CatalogImageOwner.Category, id, dto, ct);

            // string.IsNullOrEmpty treats a null Image and "" alike, so both get the removal
            // message.
            return Ok(new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = string.IsNullOrEmpty(dto.Image) ? "تصویر دسته‌بندی حذف شد" : "تصویر دسته‌بندی ذخیره شد",
                Result = id
            });
        }

        /// <summary>
        /// GetTree takes no CancellationToken, so a client disconnect does not cancel the facade
        /// call.
        /// </summary>
        [HttpGet("tree")]
        [SwaggerOperation(Summary = "دریافت درخت دسته‌بندی‌ها")]
        public async Task<IActionResult> GetTree()
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user)
                .ForContext("IP", ip)
                .ForContext("MessageType", "Request")
                .Information("[GetCategoryTree] Called");

            // The facade returns the full tree in one list. There are no paging or branch
            // parameters here.
            var result = await _facade.GetTreeDtoAsync();

            // The message depends on whether the list has items. For example, an empty list sends
            // null to GetResponseMessage, while a list with one root uses the category success
            // message.
            var response = new ApiResponse<List<CategoryResponseDto>>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = result.Any() ? PublicMethods.GetCategoryMessage(StatusCodes.Status200OK) : PublicMethods.GetResponseMessage(null),
                Result = PublicMethods.GetSafeResult(result)
            };

            // The whole response, including the entire tree, is destructured into this log entry.
            Log.ForContext("UserName", user)
                .ForContext("IP", ip)
                .ForContext("MessageType", "Info")
                .Information("[GetCategoryTree] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// There is no [FromBody] here, but [ApiController] infers the body as the source for the
        /// complex DTO parameter.
        /// </summary>
        [HttpPost("add")]
        [Authorize(Policy = "ManageCatalog")]
        [SwaggerOperation(Summary = "افزودن دسته‌بندی جدید")]
        public async Task<IActionResult> Add(CategoryRequestDto dto, CancellationToken cancellationToken)
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user)
                .ForContext("IP", ip)
                .ForContext("MessageType", "Request")
                .Information("[CreateCategory] Input: {@Dto}", dto);

            // ParentId = 0 is the UI's "تبدیل به دسته‌ی ریشه" choice (the dropdown's no-selection
            // value) — treat it as root.
            if (dto.ParentId == 0)
                dto.ParentId = null;

            // The int the facade returns is sent back as Result.
            var result = await _facade.CreateAsync(dto, cancellationToken);

            var response = new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = PublicMethods.GetCategoryMessage(StatusCodes.Status200OK),
                Result = result
            };

            Log.ForContext("UserName", user)
                .ForContext("IP", ip)
                .ForContext("MessageType", "Info")
                .Information("[CreateCategory] Output: {@Response}", response);

            return Ok(response);
        }

        /// <summary>
        /// Together with the class-level BranchScoped policy, the caller must satisfy both
        /// policies. ManageCatalog is not required here.
        /// </summary>
        [HttpDelete("{id:int}")]
        [Authorize(Policy = "RequireAdmin")]
        [SwaggerOperation(Summary = "حذف دسته‌بندی (حذف نرم؛ فقط ادمین، فقط دسته‌ی بدون زیردسته و کالا)")]
        public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
        {
            var user = HttpContext.Items["UserName"]?.ToString();
            var ip = HttpContext.Items["IP"]?.ToString();

            Log.ForContext("UserName", user)
                .ForContext("IP", ip)
                .ForContext("MessageType", "Request")
                .Information("[DeleteCategory] Input: {Id}", id);

            // Any rule that blocks deletion is enforced inside the facade. This action only
            // reports success after the call returns.
            await _facade.DeleteAsync(id, cancellationToken);

            var response = new ApiResponse<int>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "دسته‌بندی حذف شد",
                Result = id
            };

            Log.ForContext("UserName", user)
                .ForContext("IP", ip)
                .ForContext("MessageType", "Info")
                .Information("[DeleteCategory] Output: {@Response}", response);

            return Ok(response);
        }

    }
}
