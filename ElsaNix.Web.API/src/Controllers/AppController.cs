using ElsaNix.Web.API.Middleware;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Licensing;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaNix.Web.API.Controllers
{
    [Route("api/App")]
    [ApiController]
    // نسخه، امکانات اشتراک و اطلاعات اتصال برنامه.
    [AlwaysAvailable]
    public class AppController : ControllerBase
    {
        [HttpGet("online-store-setup")]
        [Authorize(Policy = "RequireAdmin")]
        public IActionResult OnlineStoreSetup(
            [FromServices] ITenantAccessor tenants,
            [FromServices] PlatformOnboarding onboarding,
            [FromServices] IOptionsMonitor<PlatformOptions> options)
        {
            // The answer depends on tenant and live options, so it must not be cached.
            Response.Headers.CacheControl = "no-store";
            if (!tenants.IsCloud || !onboarding.HasOwner(tenants.CurrentId) ||
                !System.Uri.TryCreate(options.CurrentValue.Site, System.UriKind.Absolute, out var site) ||
                site.Scheme != System.Uri.UriSchemeHttps)
            {
                return NotFound();
            }
            return Ok(new { url = new System.Uri(site, "/account/").AbsoluteUri });
        }

        /// <summary>
        /// نسخه‌ی سرور و کمترین نسخه‌ای از اپ که با این سرور کار می‌کند. بدون ورود کاربر
        /// فراخوانی می‌شود: اپ باید پیش از نمایش صفحه‌ی ورود هم بتواند سازگاری را بسنجد.
        /// </summary>
        [HttpGet("version")]
        [AllowAnonymous]
        [SwaggerOperation(Summary = "نسخه‌ی سرور و کمترین نسخه‌ی اپ که با این سرور کار می‌کند (بدون ورود)")]
        public IActionResult GetVersion()
        {
            Response.Headers.CacheControl = "no-store";
            // The minimum client version is fixed here. Older apps are judged against this
            // constant.
            var result = new AppVersionDto(AppVersion.Server, AppVersion.MinClientVersion);
            return Ok(new ApiResponse<AppVersionDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "OK",
                Result = result
            });
        }

        [HttpGet("features")]
        [Authorize(Policy = "SellerScoped")]
        [SwaggerOperation(Summary = "اشتراک این نصب: بسته، امکانات، سقف‌ها و مصرف فعلی، انقضا (هر کاربر دارای نقش)")]
        public async Task<IActionResult> GetFeatures(
            [FromServices] ISubscriptionFacade subscription, CancellationToken ct)
        {
            // Usage figures and expiry change over time, so responses are never cached.
            Response.Headers.CacheControl = "no-store";
            var result = await subscription.GetAsync(ct);
            return Ok(new ApiResponse<SubscriptionResponseDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "OK",
                Result = result
            });
        }

        /// <summary>
        /// نشانی‌هایی که گوشی یا کامپیوتر دیگر با آن به این سرور وصل می‌شود. برنامه
        /// همین نشانی‌ها را درون QR اتصال می‌گذارد.
        /// ــ مستأجر ابری، نشانی ثابت زیردامنه؛
        /// ــ نصب شخصی، نشانی‌های شبکه‌ی محلی.
        /// </summary>
        [HttpGet("connect")]
        [Authorize(Policy = "SellerScoped")]
        [SwaggerOperation(Summary = "نشانی‌هایی که گوشی یا کامپیوتر دیگر با آن به این سرور وصل می‌شود (QR اتصال در تنظیمات)")]
        public IActionResult GetConnect(
            [FromServices] IOptionsMonitor<TenancyOptions> tenancy,
            [FromServices] IConfiguration config,
            [FromServices] IWebHostEnvironment env)
        {
            // No response from this action may be cached.
            Response.Headers.CacheControl = "no-store";

            // ابری: نشانی ثابت زیردامنه‌ای که همین درخواست به آن رسیده است.
            if (tenancy.CurrentValue.Enabled)
            {
                return Ok(new ApiResponse<ConnectDto>
                {
                    Code = PublicMethods.GetResponseCode200(),
                    Message = "OK",
                    Result = new ConnectDto(
                        Cloud: true,
                        Addresses: new List<string> { $"https://{Request.Host.Value}" },
                        LanHttp: false)
                });
            }

            // A missing Https section means default options.
            var https = config.GetSection("Https").Get<HttpsOptions>() ?? new HttpsOptions();
            // When Enforce is unset, HTTPS is enforced everywhere except Development. For example,
            // in Production with Enforce unset, LanHttp is true only if AllowLocalNetworkHttp is
            // set.
            var lanHttp = !(https.Enforce ?? !env.IsDevelopment()) || https.AllowLocalNetworkHttp;

            // The socket's local port is preferred, then the Host header port, then 80.
            var port = HttpContext.Connection.LocalPort > 0
                ? HttpContext.Connection.LocalPort
                : (Request.Host.Port ?? 80);
            var addresses = new List<string>();
            // LAN addresses are always http. LanHttp tells the app whether plain http is accepted.
            foreach (var ip in Structure.LanAddresses.IPv4())
            {
                addresses.Add(port == 80 ? $"http://{ip}" : $"http://{ip}:{port}");
            }

            return Ok(new ApiResponse<ConnectDto>
            {
                Code = PublicMethods.GetResponseCode200(),
                Message = "OK",
                Result = new ConnectDto(Cloud: false, Addresses: addresses, LanHttp: lanHttp)
            });
        }

        /// <summary>پاسخ نسخه: <c>ServerVersion</c> و <c>MinClientVersion</c>.</summary>
        /// <param name="ServerVersion">نسخه‌ی سرور (<see cref="AppVersion.Server"/>) که برنامه با آن سازگاری را می‌سنجد.</param>
        /// <param name="MinClientVersion">کمترین نسخه‌ی برنامه که با این سرور کار می‌کند.</param>
        public sealed record AppVersionDto(string ServerVersion, string MinClientVersion);

        /// <summary>
        /// نشانی‌هایی که رایانه و گوشی دیگر با آن به این نسخه وصل می‌شوند.
        /// <c>Cloud</c> مستأجر ابری است؛ <c>Addresses</c> نشانی‌های اتصال؛ <c>LanHttp</c> وقتی
        /// <c>true</c> است که اجبار HTTPS خاموش است یا http برای شبکه‌ی محلی مجاز شده است.
        /// </summary>
        /// <param name="Cloud">مستأجر ابری (نشانی ثابت زیردامنه).</param>
        /// <param name="Addresses">نشانی‌های اتصال به این سرور.</param>
        /// <param name="LanHttp">وقتی <c>true</c> که اجبار HTTPS خاموش است یا <c>http://</c> برای شبکه‌ی محلی مجاز است.</param>
        public sealed record ConnectDto(bool Cloud, List<string> Addresses, bool LanHttp);
    }
}
