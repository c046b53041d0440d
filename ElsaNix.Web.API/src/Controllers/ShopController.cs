/*
 * Lets a seller-scoped user read their own shop's name and logo, and lets an admin change them.
 * Both actions go through ISellerFacade with a scope built from the caller's claims by
 * ScopeHelper.BuildScope(User). The Settings feature gates the whole class, while each action
 * carries its own authorization policy.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Org;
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
    /// مشخصات ظاهری فروشگاه — نام و لوگو. هر کاربر نام/لوگوی
    /// فروشگاه خودش را می‌خواند؛ تغییر فقط مدیر.
    /// </summary>
    [Route("api/Shop")]
    [ApiController]
    [RequiresFeature(Feature.Settings)]
    public class ShopController : ControllerBase
    {
        private readonly ISellerFacade sellerFacade;

        /// <summary>سقف حجم درخواست تغییر لوگو.</summary>
        private const long MaxRequestBytes = 512L * 1024;

        public ShopController(ISellerFacade facade)
        {
            sellerFacade = facade;
        }

        [HttpGet("profile")]
        [Authorize(Policy = "SellerScoped")] // هر کاربر: نام و لوگوی فروشگاه خودش
        [SwaggerOperation(Summary = "نام و لوگوی فروشگاه کاربر")]
        public async Task<IActionResult> GetProfile(CancellationToken ct)
        {
            // No shop id comes from the request; the scope built from the user is what decides
            // which shop's profile is read.
            var result = await sellerFacade.GetProfileAsync(ScopeHelper.BuildScope(User), ct);
            return Ok(new ApiResponse<ShopProfileResponseDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "OK",
                Result = result
            });
        }

        /// <summary>
        /// RequestSizeLimit caps the body at 512 × 1024 = 524,288 bytes, so ASP.NET Core refuses a
        /// larger logo data URL before this action runs.
        /// </summary>
        [HttpPut("profile")]
        [Authorize(Policy = "RequireAdmin")] // فقط مدیر: تغییر نام/لوگو
        [RequestSizeLimit(MaxRequestBytes)]
        [SwaggerOperation(Summary = "تغییر نام و لوگوی فروشگاه (ادمین). logo: null = بدون تغییر، \"\" = حذف، data URL تصویر PNG/JPG/WebP = لوگوی جدید")]
        public async Task<IActionResult> UpdateProfile([FromBody] ShopProfileRequestDto dto, CancellationToken ct)
        {
            var userName = HttpContext.Items["UserName"]?.ToString();
            var calledIP = HttpContext.Items["IP"]?.ToString();

            // The logo is summarized rather than logged: null logs keep, an empty string logs
            // remove, and a 30,000-character data URL logs 30000 chars.
            Log.ForContext("UserName", userName)
                .ForContext("IP", calledIP)
                .ForContext("MessageType", "Request")
                .Information("[Shop.UpdateProfile] name={Name}, logo={Logo}", dto.Name,
                    dto.Logo == null ? "keep" : dto.Logo.Length == 0 ? "remove" : $"{dto.Logo.Length} chars");

            // The profile returned by UpdateProfileAsync becomes the Result, and the same
            // user-derived scope picks the shop.
            var result = await sellerFacade.UpdateProfileAsync(ScopeHelper.BuildScope(User), dto, ct);
            return Ok(new ApiResponse<ShopProfileResponseDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "مشخصات فروشگاه ذخیره شد",
                Result = result
            });
        }
    }
}
