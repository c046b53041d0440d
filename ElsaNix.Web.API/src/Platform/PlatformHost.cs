/*
 * Puts the platform and storefront services into dependency injection, binds their option
 * sections, and registers the outbound HTTP clients. It also adds three named rate-limit policies
 * that endpoints refer to by the constants declared here. IsPlatformRequest tells platform calls
 * from tenant calls by requiring both the API path prefix and the platform's own API host, each
 * compared without regard to case.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Platform;

/// <summary>Registers the platform's services and tells its requests apart from a tenant's.</summary>
public static class PlatformHost
{
    /// <summary>
    /// Matched as whole path segments, so a path that only shares its first letters with this
    /// prefix does not count as a platform request.
    /// </summary>
    public const string ApiPrefix = "/api/platform";
    public const string SignupRateLimitPolicy = "PlatformSignup";
    public const string ActivationRateLimitPolicy = "PlatformActivation";
    public const string OrderPilotRateLimitPolicy = "StorefrontOrderPilot";
    public const string RequestItem = "ElsaNix.PlatformRequest";

    public static void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<PlatformOptions>(configuration.GetSection("Platform"));
        services.AddSingleton<PlatformData>();
        services.AddSingleton<PlatformWake>();
        services.AddScoped<PlatformSales>();
        services.AddSingleton<CustomerAccounts>();
        services.AddSingleton<PlatformActivations>();
        services.AddSingleton<PlatformSupport>();
        services.AddSingleton<PlatformOnboarding>();
        services.AddSingleton<OnboardingQuotes>();

        services.Configure<StorefrontOptions>(configuration.GetSection("Storefront"));
        services.AddSingleton<StorefrontSettings>();
        services.AddScoped<OnlineOrderWorkflow>();
        services.AddSingleton<StorefrontGateway>();
        services.AddSingleton<StorefrontDelivery>();
        services.AddHttpClient<TapinShipping>(client =>
            {
                // A base address from configuration takes precedence over the built-in one; the
                // trailing slash makes relative request paths append to it rather than replace its
                // last segment.
                client.BaseAddress = new Uri(configuration["Storefront:TapinBase"] ?? "https://api.tapin.ir/api/v2/public/order/post/");
                client.Timeout = TimeSpan.FromSeconds(20);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddHttpClient("StorefrontGateway", client => client.Timeout = TimeSpan.FromSeconds(15));
        // The antiforgery cookie is always marked Secure, so browsers send it only over HTTPS.
        services.AddAntiforgery(options => options.Cookie.SecurePolicy = CookieSecurePolicy.Always);
        // This is one fixed window shared by every caller, not split by client: the 61st request
        // within a minute is refused until the window resets.
        services.Configure<RateLimiterOptions>(options =>
            options.AddFixedWindowLimiter(OrderPilotRateLimitPolicy, limiter =>
            {
                limiter.PermitLimit = 60;
                limiter.Window = TimeSpan.FromMinutes(1);
            }));

        services.AddSingleton<PlatformMarketers>();
        services.AddHttpClient(PlatformWake.ClientName, c => c.Timeout = TimeSpan.FromSeconds(5));

        services.Configure<RateLimiterOptions>(o => o.AddPolicy(SignupRateLimitPolicy, context =>
        {
            // The limit is three times the configured PerHour, with a floor of three: PerHour 0 or
            // below gives 3, and PerHour 5 gives 15.
            var perHour = context.RequestServices
                .GetRequiredService<IOptionsMonitor<PlatformOptions>>().CurrentValue.Signup.PerHour;
            // Each remote IP gets its own hourly window, and requests with no known address all
            // share the single "unknown" bucket. With QueueLimit 0, a request over the limit is
            // rejected at once rather than made to wait.
            return RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = Math.Max(1, perHour) * 3,
                    Window = TimeSpan.FromHours(1),
                    QueueLimit = 0,
                });
        }));

        // Activation allows a fixed 120 requests per IP per hour, set here rather than read from
        // configuration.
        services.Configure<RateLimiterOptions>(o => o.AddPolicy(ActivationRateLimitPolicy, context =>
            RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 120,
                    Window = TimeSpan.FromHours(1),
                    QueueLimit = 0,
                })));
    }

    /// <summary>Whether the request is for the platform's own API, on the platform's own host.</summary>
    public static bool IsPlatformRequest(HttpContext context, string baseDomain) =>
        context.Request.Path.StartsWithSegments(ApiPrefix, StringComparison.OrdinalIgnoreCase)
        && string.Equals(context.Request.Host.Host, PlatformOptions.ApiHost(baseDomain), StringComparison.OrdinalIgnoreCase);
}
