/*
 * Resolves the tenant for each request before the rest of the pipeline runs, and only in cloud
 * mode; otherwise requests pass straight through. Platform-host requests are flagged in
 * HttpContext.Items and continue without a tenant. Other requests map their host, or for
 * storefront paths the storefront's host mapping, to a tenant id. Unknown ids get 404, disabled
 * tenants 403, and tenants that cannot be found or made ready 503 with Retry-After. On success,
 * the rest of the pipeline runs with the tenant active and a "Tenant" log property set.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.Extensions.Options;
using Serilog.Context;

namespace ElsaNix.Web.API.Middleware;

public class TenantResolutionMiddleware(RequestDelegate next, ITenantAccessor tenants,
    TenantInitializer initializer, IOptionsMonitor<TenancyOptions> options)
{
    public const string NotFoundCode = "TENANT_NOT_FOUND";
    public const string DisabledCode = "TENANT_DISABLED";
    public const string UnavailableCode = "TENANT_UNAVAILABLE";

    public async Task InvokeAsync(HttpContext context)
    {
        if (!tenants.IsCloud)
        {
            await next(context);
            return;
        }
        if (Platform.PlatformHost.IsPlatformRequest(context, options.CurrentValue.BaseDomain))
        {
            context.Items["ElsaNix.PlatformRequest"] = true;
            await next(context);
            return;
        }
        var host = context.Request.Host.Host;
        var tenantId = TenantIds.FromHost(host, options.CurrentValue.BaseDomain);
        // On storefront paths the storefront mapping replaces the id derived from the host name,
        // and it may yield null, which ends in the 404 below.
        if (Platform.StorefrontSettings.IsStorePath(context.Request.Path))
            tenantId = context.RequestServices.GetRequiredService<Platform.StorefrontSettings>().ShopFor(host);
        var settings = tenantId is null ? null : tenants.Settings(tenantId);
        if (tenantId is null || settings is null)
        {
            await ApiProblem.WriteAsync(context, StatusCodes.Status404NotFound,
                "فروشگاهی با این آدرس پیدا نشد؛ آدرس سرور را بررسی کنید", NotFoundCode, context.RequestAborted);
            return;
        }
        if (settings.Disabled)
        {
            await ApiProblem.WriteAsync(context, StatusCodes.Status403Forbidden,
                "حساب این فروشگاه غیرفعال است؛ با پشتیبانی ElsaNix تماس بگیرید", DisabledCode, context.RequestAborted);
            return;
        }
        var tenant = tenants.Find(tenantId);
        // The 503 covers both a tenant that settings know about but Find cannot return and one
        // whose initializer reports it is not ready.
        if (tenant is null || !await initializer.EnsureReadyAsync(tenant))
        {
            context.Response.Headers.RetryAfter = "60";
            await ApiProblem.WriteAsync(context, StatusCodes.Status503ServiceUnavailable,
                "سرور این فروشگاه موقتاً در دسترس نیست؛ چند دقیقه بعد دوباره تلاش کنید", UnavailableCode,
                context.RequestAborted);
            return;
        }
        // Both scopes are disposed when the downstream pipeline returns, so the active tenant and
        // the log property cover exactly the downstream work.
        using (tenants.Use(tenant))
        using (LogContext.PushProperty("Tenant", tenant.Id))
            await next(context);
    }
}
