/*
 * Starts the process as one of several hosts chosen from the command line and layered
 * configuration: a Windows machine-setup command, an admin or tenant CLI command, the central
 * platform admin web host, or a tenant or single-shop web host. Main installs a console bootstrap
 * logger and hands off to RunAsync. RunAsync merges extra JSON settings files, checks tenancy,
 * admin, CORS, HTTPS and proxy settings (throwing InvalidOperationException at startup on bad
 * values), registers services, then builds the app. After the build, command arguments end in a
 * CLI run and exit code; otherwise either RunPlatformAdminAsync or the tenant pipeline is
 * assembled and run. Locals computed once during registration, such as platformAdmin, tenancy,
 * enforceHttps, knownProxies and swaggerEnabled, are captured by both pipelines, so service
 * registration and middleware follow the same decisions.
 */
using CorrelationId;

using CorrelationId.DependencyInjection;

using ElsaNix.Web.IocConfig;

using ElsaNix.Web.API.Admin;

using ElsaNix.Web.API.Filters;

using ElsaNix.Web.API.Logging;

using ElsaNix.Web.API.Middleware;

using ElsaNix.Web.API.Platform;

using ElsaNix.Web.API.Scheduling;

using ElsaNix.Web.API.Structure;

using ElsaNix.Web.API.Swagger;

using ElsaNix.Web.Application.Storage;

using ElsaNix.Web.Domain.Licensing;

using ElsaNix.Web.Domain.Models.Security;

using ElsaNix.Web.Domain.Payments;

using ElsaNix.Web.Domain.Services.Interfaces;

using ElsaNix.Web.Domain.Tenancy;

using ElsaNix.Web.Infrastructure.DbContexts;

using ElsaNix.Web.Infrastructure.Payments;

using ElsaNix.Web.Infrastructure.Persistence;

using Microsoft.AspNetCore.Authentication.JwtBearer;

using Microsoft.AspNetCore.Diagnostics;

using Microsoft.AspNetCore.Http.Features;

using Microsoft.AspNetCore.HttpOverrides;

using Microsoft.AspNetCore.ResponseCompression;

using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Hosting.WindowsServices;

using Microsoft.Extensions.Options;

using Microsoft.IdentityModel.Tokens;

using Microsoft.OpenApi.Models;

using Serilog;

using Serilog.AspNetCore;

using Swashbuckle.AspNetCore.SwaggerGen;

using System.Text;

using System.Net;

using ElsaNix.Web.API.Tenancy;

using ElsaNix.Web.Domain.Email;

using ElsaNix.Web.Infrastructure.Backup;

using System.Threading.RateLimiting;

using Microsoft.AspNetCore.RateLimiting;

/// <summary>
/// All members are static. State passes from service registration to the request pipeline through
/// RunAsync's locals rather than through fields.
/// </summary>
public class Program

{

    /// <summary>
    /// The same name is used when the policy is registered with AddCors and when it is applied with
    /// UseCors, so the two must stay identical.
    /// </summary>
    private const string FrontendCorsPolicy = "Frontend";



    private static async Task Main(string[] args)

    {

        // This console-only logger covers failures that happen before the host's own Serilog setup
        // is applied by UseSerilog later in RunAsync.
        Log.Logger = new LoggerConfiguration()

            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")

            .CreateLogger();

        try

        {

            // Machine setup is handled before any configuration or DI container exists, and only
            // on Windows; its return value becomes the process exit code.
            if (OperatingSystem.IsWindows() && ElsaNix.Web.API.Tenancy.MachineSetup.IsCommand(args))

            {

                Environment.ExitCode = await ElsaNix.Web.API.Tenancy.MachineSetup.RunAsync(args, TenantCommand.ConsoleOutput());

                return;

            }

            await RunAsync(args);

        }

        catch (Exception ex) when (ex is not HostAbortedException)

        {

            // HostAbortedException is raised when a built host is stopped on purpose, as
            // design-time tooling does, so it is let through without a fatal log entry.
            Log.Fatal(ex, "Application terminated unexpectedly during startup");

            // Rethrowing keeps the original stack and makes the process end with a failure instead
            // of exiting quietly.
            throw;

        }

        finally

        {

            // Because this runs in finally, buffered log events are flushed on every path out of
            // Main, including the early returns of command mode.
            await Log.CloseAndFlushAsync();

        }

    }



    private static async Task RunAsync(string[] args)

    {

        // An admin command is rewritten for the host by swapping its first argument, so ["admin",
        // "list"] is seen as ["tenant", "list"] before TenantCommand.HostArgs filters it. Later
        // checks still test the original args. A null ContentRootPath keeps the default content
        // root.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions

        {

            Args = TenantCommand.HostArgs(AdminCommand.IsCommand(args) ? ["tenant", ..args.Skip(1)] : args),

            // A Windows service runs from system32 by default, which makes the relative receipt

            // paths (and the default data folder) point at the wrong place.

            ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null

        });



        // Outside a Windows service this call leaves the host unchanged, so the same binary also
        // runs as a console app.
        builder.Host.UseWindowsService(o => o.ServiceName = "ElsaNix");



        // Install settings are written by the MSI next to the binaries (native host only).

        var installSettingsPath = builder.Configuration["Install:SettingsFile"];

        if (!string.IsNullOrWhiteSpace(installSettingsPath))

        {

            // Each JSON file added here is registered after the default sources, so its keys
            // override environment variables and command-line values. Path.GetFullPath resolves a
            // relative path against the process working directory, not the content root. This file
            // is required and read once: if the setting names a missing file, startup fails.
            builder.Configuration.AddJsonFile(Path.GetFullPath(installSettingsPath), optional: false, reloadOnChange: false);

        }



        // Tenant registry and plans written by MSI / IIS setup / the tenant CLI.

        var tenantsPath = builder.Configuration["Tenancy:TenantsFile"];

        if (!string.IsNullOrWhiteSpace(tenantsPath))

        {

            // The tenant registry is optional and reloads on change, which feeds
            // IOptionsMonitor<TenancyOptions> (used by the OnChange hook and the request
            // middleware below).
            builder.Configuration.AddJsonFile(Path.GetFullPath(tenantsPath), optional: true, reloadOnChange: true);

        }



        // Shop payment credentials written by MSI / the payment CLI (tenant hosts only).

        var paymentsPath = builder.Configuration["Payments:SettingsFile"];

        if (!string.IsNullOrWhiteSpace(paymentsPath))

        {

            // Optional and reloaded on change, like the tenant registry; when the setting is
            // empty, no file is added.
            builder.Configuration.AddJsonFile(Path.GetFullPath(paymentsPath), optional: true, reloadOnChange: true);

        }



        // The central platform's account, written by MSI / IIS setup / the platform CLI.

        var platformPath = builder.Configuration["Platform:SettingsFile"];

        if (!string.IsNullOrWhiteSpace(platformPath))

        {

            // Optional and reloaded on change; the setting only names the file, and its contents
            // arrive through configuration.
            builder.Configuration.AddJsonFile(Path.GetFullPath(platformPath), optional: true, reloadOnChange: true);

        }



        // The online storefront's domain, written by the MSI / the platform CLI (tenant hosts only).

        var storefrontPath = builder.Configuration["Storefront:SettingsFile"];

        if (!string.IsNullOrWhiteSpace(storefrontPath))

        {

            // Optional and reloaded on change; StorefrontSettings is resolved from DI later for
            // the host check in the request pipeline.
            builder.Configuration.AddJsonFile(Path.GetFullPath(storefrontPath), optional: true, reloadOnChange: true);

        }



        // This is a snapshot taken once at startup. Enabled and BaseDomain as used for CORS, the
        // background-service gate and the host-mode choice do not follow later reloads of the
        // tenants file.
        var tenancy = builder.Configuration.GetSection("Tenancy").Get<TenancyOptions>() ?? new TenancyOptions();

        // Validate returns null when the settings are acceptable and otherwise an error message,
        // which stops startup.
        var tenancyError = tenancy.Validate();

        if (tenancyError != null)

        {

            throw new InvalidOperationException(tenancyError);

        }



        // The central admin host (one per data folder) and the tenant hosts are mutually exclusive.

        var platformAdmin = PlatformAdminOptions.IsEnabled(builder.Configuration);

        // The admin services are needed both to serve the central host and to run the admin CLI,
        // so either condition enters this block.
        if (platformAdmin || AdminCommand.IsCommand(args))

        {

            var adminOptions = builder.Configuration.GetSection("PlatformAdmin").Get<PlatformAdminOptions>()

                               ?? new PlatformAdminOptions();

            // An admin CLI run on a host whose PlatformAdmin:Enabled is not true fails here with
            // guidance instead of running against an unprepared setup.
            var adminError = adminOptions.Enabled

                ? adminOptions.Validate(tenancy)

                : "PlatformAdmin:Enabled is not true (run admin.ps1 made by admin-iis-setup.ps1)";

            if (adminError != null)

            {

                throw new InvalidOperationException(adminError);

            }

            PlatformAdminHost.AddServices(builder.Services, builder.Configuration);

            // The worker runs only when serving: not for a CLI run, and not when the environment
            // name contains "Test", which also matches names like "Testing" or "IntegrationTest".
            if (platformAdmin && !AdminCommand.IsCommand(args)

                && !builder.Environment.EnvironmentName.Contains("Test"))

            {

                builder.Services.AddHostedService<PlatformWorker>();

            }

        }



        // Registered for every host mode, unlike the admin services above.
        PlatformHost.AddServices(builder.Services, builder.Configuration);



        // Background loops run once; a second tenant host would overlap them on the same shop data.

        bool runBackgroundServices = !builder.Environment.EnvironmentName.Contains("Test")

                                     && !platformAdmin;

        // Expiry of online orders runs only on a serving tenant host; the central host and test
        // environments skip it through runBackgroundServices.
        if (runBackgroundServices && tenancy.Enabled)

        {

            builder.Services.AddHostedService<OnlineOrderExpiryService>();

        }



        // Binding the section here, in addition to the snapshot above, gives IOptionsMonitor
        // consumers values that follow the reloadable tenants file.
        builder.Services.Configure<TenancyOptions>(builder.Configuration.GetSection("Tenancy"));

        builder.Services.AddSingleton<ITenantAccessor, TenantAccessor>();

        builder.Services.AddSingleton<TenantInitializer>();

        builder.Services.AddSingleton<TenantMaintenance>();

        builder.Services.AddSingleton<HealthEndpoint>();



        // Global filters with the same order run in the order they are added here.
        builder.Services.AddControllersWithViews(x =>

        {

            x.Filters.Add<ExceptionFilter>();

            x.Filters.Add<PasswordChangeRequiredFilter>();

            x.Filters.Add<FeatureGateFilter>();

            x.Filters.Add<RequestValidationFilter>();

            // Non-nullable reference properties are not treated as [Required] automatically, so
            // only explicit validation attributes reject missing values.
            x.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;

            // Replaces the framework's model-binding error texts with localized messages.
            InvalidModelStateResponse.UsePersianMessages(x.ModelBindingMessageProvider);

        }).AddJsonOptions(opts =>

        {

            // Null properties are written as null rather than omitted, so clients always receive
            // every property name.
            opts.JsonSerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never;

            // Deserializer exception text is kept out of model-state errors, so clients don't see
            // internal parser messages.
            opts.AllowInputFormatterExceptionMessages = false;

        }).ConfigureApiBehaviorOptions(opts =>

        {

            // Invalid model state is answered by this factory in the API's own error shape instead
            // of the default validation ProblemDetails.
            opts.InvalidModelStateResponseFactory = InvalidModelStateResponse.FromModelState;

            // MVC stops turning bare 4xx results such as NotFound() into ProblemDetails. Those
            // responses stay empty, and UseStatusCodePages then fills them through
            // WriteEmptyStatusCodeAsync.
            opts.SuppressMapClientErrors = true;

        }).ConfigureApplicationPartManager(parts =>

        {

            // Two closed UIs: the central host serves only the platform admin panel

            // (/api/admin/...), a tenant host only the shop panel (/api/shop/v1/...).

            PlatformAdminHost.SelectControllers(parts, platformAdmin);

        });



        // Registers IProblemDetailsService for components that write problem responses.
        builder.Services.AddProblemDetails();

        // ConfigureCorrelationId leaves the library's defaults in place.
        builder.Services.AddDefaultCorrelationId(ConfigureCorrelationId());



        // The folder is created so that static file serving and receipt storage have a real
        // wwwroot; CreateDirectory does nothing when it already exists.
        var webRootPath = Path.Combine(builder.Environment.ContentRootPath, "wwwroot");

        Directory.CreateDirectory(webRootPath);

        // Font and image folder names are relative to WebRootPath.
        builder.Services.Configure<ReceiptStorageOptions>(opt =>

        {

            opt.WebRootPath = webRootPath;

            opt.FontsFolder = "Fonts";

            opt.ImagesFolder = "Images";

        });



        // Application-wide services come from the IocConfig extension; its registrations are not
        // listed here.
        builder.Services.AddCustomServices(builder.Configuration);



        // Swagger is opt-in outside development: a release install runs without it unless configured.

        var swaggerEnabled = builder.Configuration.GetValue<bool?>("Swagger:Enabled")

                             ?? builder.Environment.IsDevelopment();

        // Registered whether or not Swagger is enabled; SetupSwagger uses it as a document filter.
        builder.Services.AddTransient<SwaggerHideDisabledActionsFilter>();



        var allowedOrigins = (builder.Configuration.GetSection("Cors:AllowedOrigins").Get<string[]>() ?? [])

            .Select(o => o.Trim().TrimEnd('/'))

            .Where(o => o.Length > 0)

            .Distinct(StringComparer.OrdinalIgnoreCase)

            .ToArray();



        // A tenant host may leave the list empty, because ConfigureCors also admits the base
        // domain and shop subdomains when tenancy is enabled.
        if (allowedOrigins.Length == 0 && !tenancy.Enabled)

        {

            throw new InvalidOperationException(

                "Cors:AllowedOrigins is empty. Configure at least one frontend origin.");

        }



        // A literal "*" entry is refused at startup instead of being matched as if it were an
        // origin string.
        if (allowedOrigins.Contains("*"))

        {

            throw new InvalidOperationException(

                "Cors:AllowedOrigins must not contain '*'. List explicit origins.");

        }



        // The tenancy snapshot is captured by the CORS predicate, so later tenants-file reloads do
        // not change which domains it admits.
        builder.Services.AddCors(options => options.AddPolicy(FrontendCorsPolicy, ConfigureCors(allowedOrigins, tenancy)));



        // Kestrel must not advertise its Server implementation/version on every response.

        builder.WebHost.ConfigureKestrel(o => o.AddServerHeader = false);



        // When the section is missing, a default HttpsOptions is used.
        var httpsOptions = builder.Configuration.GetSection("Https").Get<HttpsOptions>() ?? new HttpsOptions();

        // An explicit Https:Enforce wins; without it, HTTPS is enforced everywhere except
        // Development.
        var enforceHttps = httpsOptions.Enforce ?? !builder.Environment.IsDevelopment();

        if (enforceHttps)

        {

            builder.Services.AddHsts(o =>

            {

                // Math.Max keeps the HSTS max-age at one day or more, so HstsMaxAgeDays of 0 or a
                // negative value becomes 1 day.
                o.MaxAge = TimeSpan.FromDays(Math.Max(1, httpsOptions.HstsMaxAgeDays));

                o.IncludeSubDomains = false;

                o.Preload = false;

            });

        }



        // Honor X-Forwarded-* only when this host is behind a reverse proxy; leaving it off keeps
        // anyone from spoofing their client IP to bypass IP-based limits.
        var knownProxies = (builder.Configuration.GetSection("ForwardedHeaders:KnownProxies").Get<string[]>() ?? [])
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Select(p => IPAddress.TryParse(p, out var ip)
                ? ip
                : throw new InvalidOperationException($"ForwardedHeaders:KnownProxies contains an invalid IP address: '{p}'"))
            .ToArray();
        // With no proxies listed, forwarding options are never configured and UseForwardedHeaders
        // is not added, so the socket address stays the client IP.
        if (knownProxies.Length > 0)
        {
            builder.Services.Configure<ForwardedHeadersOptions>(o =>
            {
                // Only the client address and scheme are taken from forwarded headers; the Host
                // header of the request is left as received.
                o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                // The framework's default trusted loopback network and proxy are cleared, so only
                // the listed addresses are trusted to send forwarded headers.
                o.KnownNetworks.Clear();
                o.KnownProxies.Clear();
                foreach (var proxy in knownProxies)
                {
                    o.KnownProxies.Add(proxy);
                }
            });
        }

        // Account-lockout thresholds.
        builder.Services.Configure<LockoutOptions>(builder.Configuration.GetSection("Lockout"));

        // Token lifetimes share the JwtSettings section with the signing key, issuer and audience
        // read further down.
        builder.Services.Configure<TokenLifetimeOptions>(builder.Configuration.GetSection("JwtSettings"));

        builder.Services.Configure<RefreshCookieOptions>(builder.Configuration.GetSection("RefreshCookie"));
        // A singleton, so one instance serves all requests.
        builder.Services.AddSingleton<RefreshTokenCookie>();

        // Per-IP fixed-window limits for the authentication endpoints (brute-force protection on top
        // of account lockout). Exceeding the limit returns 429 with a Retry-After header.
        var loginPermitLimit = builder.Configuration.GetValue("RateLimiting:Login:PermitLimit", 10);
        var loginWindowSeconds = builder.Configuration.GetValue("RateLimiting:Login:WindowSeconds", 60);
        var refreshPermitLimit = builder.Configuration.GetValue("RateLimiting:Refresh:PermitLimit", 60);
        var refreshWindowSeconds = builder.Configuration.GetValue("RateLimiting:Refresh:WindowSeconds", 60);

        builder.Services.AddRateLimiter(options =>
        {
            // Applies to both policies; OnRejected below writes the response body.
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // QueueLimit 0 rejects excess requests at once instead of delaying them. With the
            // defaults, an IP's 11th login inside one window gets 429.
            options.AddPolicy("Login", context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = loginPermitLimit,
                        Window = TimeSpan.FromSeconds(loginWindowSeconds),
                        QueueLimit = 0
                    }));
            // Same shape as the login policy, with its own counters and limits.
            options.AddPolicy("Refresh", context =>
                RateLimitPartition.GetFixedWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = refreshPermitLimit,
                        Window = TimeSpan.FromSeconds(refreshWindowSeconds),
                        QueueLimit = 0
                    }));
            // Math.Ceiling rounds up so clients never retry early: a lease reporting 12.3 seconds
            // yields Retry-After: 13.
            options.OnRejected = async (context, ct) =>
            {
                // Advertise the actual remaining window rather than a hardcoded value; when the lease
                // carries no RetryAfter, fall back to the configured window.
                var retryAfter = context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retry)
                    ? (int)Math.Ceiling(retry.TotalSeconds)
                    : loginWindowSeconds;
                // The header value is a count of seconds, which is a valid Retry-After form.
                context.HttpContext.Response.Headers.RetryAfter = retryAfter.ToString();
                // The body repeats the wait in its localized message and carries the
                // TOO_MANY_REQUESTS code for clients that branch on it.
                await ApiProblem.WriteAsync(context.HttpContext, StatusCodes.Status429TooManyRequests,
                    $"تعداد درخواست\u200Cها بیش از حد مجاز است؛ {retryAfter} ثانیه دیگر دوباره تلاش کنید",
                    "TOO_MANY_REQUESTS", ct);
            };
        });

        // Endpoint metadata for Swagger is registered even when Swagger itself is off.
        builder.Services.AddEndpointsApiExplorer();

        if (swaggerEnabled)

        {

            // Swagger generation is registered only when Swagger is enabled, matching the
            // middleware added later under the same flag.
            builder.Services.AddSwaggerGen(SetupSwagger());

        }



        // Large payloads travel compressed with gzip; Brotli stays off.

        builder.Services.Configure<GzipCompressionProviderOptions>(options =>

            options.Level = System.IO.Compression.CompressionLevel.Optimal);

        // With default options, responses sent over HTTPS are not compressed, because compression
        // over HTTPS is off unless enabled.
        builder.Services.AddResponseCompression(options => options.Providers.Add<GzipCompressionProvider>());



        // Policies come from AuthorizationPolicies.Configure; controllers refer to them by name.
        builder.Services.AddAuthorization(AuthorizationPolicies.Configure);



        // A local function defined at the end of RunAsync; it registers nothing when the
        // environment name contains "Test".
        AddDatabase();



        // Replaces the bootstrap console logger with the host's configured Serilog pipeline once
        // the host is built.
        builder.Host.UseSerilog(SerilogSetup.Configure);

        // Retention settings are bound on every host, even when the cleanup service below is not
        // started.
        builder.Services.Configure<LogRetentionOptions>(builder.Configuration.GetSection("LogRetention"));

        if (runBackgroundServices)

        {

            // Log cleanup runs only when background services are allowed.
            builder.Services.AddHostedService<LogRetentionService>();

        }



        builder.Services.Configure<BackupOptions>(builder.Configuration.GetSection("Backup"));

        if (runBackgroundServices)

        {

            // Scheduled backups follow the same gate, so the central host and test environments
            // never start them.
            builder.Services.AddHostedService<BackupSchedulerService>();

        }



        builder.Services.Configure<EmailOptions>(builder.Configuration.GetSection("Email"));

        if (runBackgroundServices)

        {

            // Scheduled email follows the same gate as the other background loops.
            builder.Services.AddHostedService<EmailSchedulerService>();

        }

        // ValidateOnStart checks licensing when the host starts, so a bad plan name stops the web
        // host. The CLI paths below return before app.RunAsync and are not checked.
        builder.Services.AddOptions<LicensingOptions>()

            .Bind(builder.Configuration.GetSection("Licensing"))

            .Validate(o => o.Validate() == null,

                "Licensing settings are invalid (Plan: Basic, Business, Chain, Unrestricted or empty; ExtraFeatures: Feature names)")

            .ValidateOnStart();

        // A development key needs both the Development environment and the LicenseKeys switch.
        var devKeyAllowed = builder.Environment.IsDevelopment() && LicenseKeys.DevelopmentKeyAllowed;

        builder.Services.AddSingleton<LicenseState>();

        // The trusted keys depend on whether the environment is Development.
        builder.Services.AddSingleton(new LicenseTrust(LicenseKeys.Trusted(builder.Environment.IsDevelopment()), devKeyAllowed));

        builder.Services.AddSingleton<IServerIdentity, ServerIdentity>();

        builder.Services.AddSingleton<ISubscriptionProvider, LicenseSubscriptionProvider>();

        if (runBackgroundServices)

        {

            // The licence clock runs only when background services are allowed.
            builder.Services.AddHostedService<LicenseClockService>();

        }



        // The activation server (installs without their own licence key); shop and central hosts never call it.
        builder.Services.Configure<ActivationOptions>(builder.Configuration.GetSection("Activation"));

        // Activation is wired only on a standalone install: neither a tenant host nor the central
        // host.
        if (!tenancy.Enabled && !platformAdmin)

        {

            builder.Services.AddHttpClient<ILicenseActivationClient, LicenseActivationClient>(c =>

                c.Timeout = TimeSpan.FromSeconds(20));

            var activation = builder.Configuration.GetSection("Activation").Get<ActivationOptions>()

                             ?? new ActivationOptions();

            // An explicit Activation:ClockMirror wins; when it is absent, the mirror is on outside
            // Development and Test environments.
            if (activation.ClockMirror ?? (!builder.Environment.IsDevelopment() &&

                !builder.Environment.EnvironmentName.Contains("Test")))

            {

                builder.Services.AddSingleton<IClockMirror, LocalClockMirror>();

            }

            if (runBackgroundServices)

            {

                // Licence refresh is also gated by runBackgroundServices, so test environments
                // never call the activation server.
                builder.Services.AddHostedService<LicenseRefreshService>();

            }

        }



        // Paid-subscription gateway: moves stores between plans, so unlike activation above it

        // also runs on shop hosts (tenancy enabled, one per SaaS shop).

        builder.Services.Configure<PaymentOptions>(builder.Configuration.GetSection("Payments"));

        // One PaymentStore singleton backs both registrations, so IPaidSubscriptions consumers see
        // the same state as direct PaymentStore users.
        builder.Services.AddSingleton<PaymentStore>();

        builder.Services.AddSingleton<IPaidSubscriptions>(sp => sp.GetRequiredService<PaymentStore>());

        // The typed gateway client gets a 20-second timeout.
        builder.Services.AddHttpClient<IPaymentGateway, ZarinpalGateway>(c =>

            c.Timeout = TimeSpan.FromSeconds(20));

        // The key is read once, so the signing key stays fixed for the lifetime of the process.
        var jwtKey = builder.Configuration["JwtSettings:Key"];

        // "Bearer" becomes the default authentication scheme for every controller.
        builder.Services.AddAuthentication("Bearer")

            .AddJwtBearer(options =>

            {

                // Issuer, audience, lifetime and signature are all checked. A ClockSkew of 30
                // seconds means a token that expires at 12:00:00 is still accepted until 12:00:30.
                options.TokenValidationParameters = new TokenValidationParameters

                {

                    ValidateIssuer = true,

                    ValidateAudience = true,

                    ValidateLifetime = true,

                    ValidateIssuerSigningKey = true,

                    ValidIssuer = builder.Configuration["JwtSettings:Issuer"],

                    ValidAudience = builder.Configuration["JwtSettings:Audience"],

                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),

                    ClockSkew = TimeSpan.FromSeconds(30)

                };

                // Revoke outstanding tokens the moment a user is deactivated or their password changes.

                options.Events = new JwtBearerEvents

                {

                    OnTokenValidated = async context =>

                    {

                        // This runs after signature and lifetime checks have passed, so it can
                        // only reject tokens that are otherwise valid.
                        var principal = context.Principal;

                        var validator = context.HttpContext.RequestServices

                            .GetRequiredService<ITokenVersionValidator>();



                        // On a cloud host, a token with no tenant claim also fails, because a null
                        // claim value never equals the current tenant id.
                        var accessor = context.HttpContext.RequestServices.GetRequiredService<ITenantAccessor>();

                        // A token minted for one shop carries that shop's id; on another host (or path)

                        // it must not authenticate, even though the shared JWT key validates it.

                        if (accessor.IsCloud && principal?.FindFirst("tenant")?.Value != accessor.CurrentId)

                        {

                            // Sets the same marker as the revocation branch below, so a token from
                            // another shop is reported like a revoked one.
                            context.HttpContext.Items["TokenRevoked"] = true;

                            context.Fail("Token of another shop");

                            return;

                        }

                        // Short-circuiting means a token without a numeric user id or "tv" claim
                        // fails without a validator call, and is treated as revoked.
                        var valid = int.TryParse(

                            principal?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value,

                            out var userId)

                            && int.TryParse(principal.FindFirst("tv")?.Value, out var tokenVersion)

                            && await validator.IsCurrentAsync(userId, tokenVersion,

                                context.HttpContext.RequestAborted);

                        if (!valid)

                        {

                            // The request is marked so that a revoked token is told apart from a failed sign-in.

                            context.HttpContext.Items["TokenRevoked"] = true;

                            context.Fail("Token revoked");

                        }

                    }

                };

            });



        // await using disposes the built app and its service provider on every path out of
        // RunAsync, including the command returns.
        await using var app = builder.Build();



        // The host is built but never started here, so hosted services do not run during a CLI
        // command; the admin check comes first so an admin command never reaches TenantCommand.
        if (AdminCommand.IsCommand(args))

        {

            Environment.ExitCode = AdminCommand.Run(app.Services, args, TenantCommand.ConsoleOutput());

            return;

        }



        if (TenantCommand.IsCommand(args))

        {

            // Tenant commands use the fully built service provider and return their result as the
            // exit code.
            Environment.ExitCode = await TenantCommand.RunAsync(app.Services, args, TenantCommand.ConsoleOutput());

            return;

        }



        // The central host gets its own reduced pipeline and never reaches the tenant middleware
        // below.
        if (platformAdmin)

        {

            await RunPlatformAdminAsync();

            return;

        }



        if (tenancy.Enabled)

        {

            // Warm-up finishes before the pipeline is built, so shops are prepared before the
            // first request.
            var initializer = app.Services.GetRequiredService<TenantInitializer>();

            await initializer.WarmUpAsync();

            // A shop deactivated since this host started is forgotten without a restart.

            app.Services.GetRequiredService<IOptionsMonitor<TenancyOptions>>()

                .OnChange(_ => initializer.ForgetInactive());

        }

        else

        {

            // A single-shop install prepares its database before serving.

            await InstallSetup.InitializeAsync(app.Services, app.Configuration, initialAdmin: true);

        }



        // Declare the proxy before any forwarded request is seen.

        if (knownProxies.Length > 0)

        {

            // Runs first so that every later middleware, including request logging and rate
            // limiting, sees the client IP and scheme from the proxy.
            app.UseForwardedHeaders();

        }



        // Added before the exception handler, so error responses also pass back through it.
        app.UseMiddleware<SecurityHeadersMiddleware>();

        app.UseCorrelationId();

        app.UseSerilogRequestLogging(SerilogSetup.ConfigureRequestLogging);

        // Exceptions from any later middleware or controller become a 500 response in the API's
        // error shape.
        app.UseExceptionHandler(ConfigureExceptionHandler());

        if (enforceHttps)

        {

            app.UseHsts();

        }

        // Registered early so it can fill empty error responses from anything later in the
        // pipeline, including the 404 written by the host check below.
        app.UseStatusCodePages(WriteEmptyStatusCodeAsync);

        // Both are resolved once and captured by the host check; tenancyOptions.CurrentValue still
        // reflects reloads of the tenants file.
        var storefront = app.Services.GetRequiredService<StorefrontSettings>();

        var tenancyOptions = app.Services.GetRequiredService<IOptionsMonitor<TenancyOptions>>();

        app.Use(async (context, next) =>

        {

            // Validate which shop a cloud request is for BEFORE anything touches a database (the

            // tenant middleware runs later, inside routing). An unknown or inactive subdomain must

            // fail fast instead of walking onto another shop's database.

            var host = context.Request.Host.Host;

            var isStorePage = StorefrontSettings.IsStorePath(context.Request.Path);

            if (!isStorePage && TenantIds.FromHost(host, tenancyOptions.CurrentValue.BaseDomain) == null

                && storefront.IsConfiguredHost(host))

            {

                // A client's own domain pointed at the server answers only on its storefront; the

                // admin panel and API stay on the tenant hosts. Its landing page is the storefront.

                if (context.Request.IsHttps && context.Request.Path == "/"

                    && (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)))

                {

                    // Only HTTPS GET or HEAD requests for "/" are redirected; other requests to
                    // the root fall through to the 404.
                    context.Response.Redirect("/store");

                    return;

                }

                // The body is left empty so UseStatusCodePages writes the standard not-found
                // error.
                context.Response.StatusCode = StatusCodes.Status404NotFound;

                return;

            }

            await next(context);

        });

        // Static files from wwwroot are skipped under store paths, so storefront pages are never
        // shadowed by a file of the same name.
        app.UseWhen(context => !StorefrontSettings.IsStorePath(context.Request.Path),

            branch => branch.UseStaticFiles());

        // When no web app directory is found, FindDirectory returns null and the host serves only
        // the API.
        var webApp = ElsaNix.Web.API.Middleware.WebAppHosting.FindDirectory(

            builder.Configuration.GetSection("WebApp").Get<ElsaNix.Web.API.Middleware.WebAppOptions>() ?? new(),

            builder.Environment.ContentRootPath);

        if (webApp != null)

        {

            // The HTTPS settings are passed through so the web app follows the same enforcement as
            // the API.
            ElsaNix.Web.API.Middleware.WebAppHosting.UseWebApp(app, webApp, enforceHttps, httpsOptions.AllowLocalNetworkHttp);

            Log.Information("Serving the web app from {WebAppDirectory}", webApp);

        }

        // Endpoint selection happens here, so the middleware between here and MapControllers can
        // read the chosen endpoint.
        app.UseRouting();



        // Available whenever Swagger is on, regardless of environment.

        if (swaggerEnabled)
        {
            // Swagger UI and JSON are added only when swaggerEnabled is true.
            AddSwagger(app);
            // Only requests for "/" that reach this point are redirected to the Swagger UI.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path == "/")
                {
                    context.Response.Redirect("/swagger");
                    return;
                }
                await next();
            });
        }

        // Compression is registered after routing, so only responses produced by later components
        // are compressed.
        app.UseResponseCompression();

        // Placed after UseRouting and before authentication, as CORS must be, so preflight
        // requests are answered before any auth check.
        app.UseCors(FrontendCorsPolicy);

        // Health probe, answered before the tenant is resolved.
        app.Map("/health", branch => branch.Run(HealthEndpoint.WriteAsync));

        // Resolves the requesting shop's database for every request.
        app.UseMiddleware<TenantResolutionMiddleware>();
        // Runs after tenant resolution, so it acts on a request whose shop is already known.
        app.UseMiddleware<RestoreGateMiddleware>();

        if (enforceHttps)
        {
            // The local-network flag is passed to the middleware as a constructor argument.
            app.UseMiddleware<HttpsRequiredMiddleware>(httpsOptions.AllowLocalNetworkHttp);
            // A proxy or allowed local HTTP counts as handling plain HTTP, which suppresses the
            // startup warning.
            WarnIfNoHttpsEndpoint(app, knownProxies.Length > 0 || httpsOptions.AllowLocalNetworkHttp);
        }

        // Throttle the authentication endpoints before they touch credentials or the database.
        app.UseRateLimiter();

        // Authentication runs after the rate limiter, so throttled login attempts never reach
        // token validation.
        app.UseAuthentication();

        // Sits between authentication and authorization, where the TokenRevoked marker set during
        // token validation is already present.
        app.UseMiddleware<AuthResultMiddleware>();

        app.UseAuthorization();

        // Runs after authorization, so it only sees requests that passed it.
        app.UseMiddleware<LogExceptionMiddleware>();

        app.UseMiddleware<ContextEnrichmentMiddleware>();

        // Only controllers selected for this host mode are mapped, as chosen by
        // ConfigureApplicationPartManager.
        app.MapControllers();



        // Blocks until the host shuts down.
        await app.RunAsync();



        // The central admin host serves only the platform admin panel and its API.

        async Task RunPlatformAdminAsync()

        {

            // Same proxy handling as the tenant pipeline, and for the same reason it comes first.
            if (knownProxies.Length > 0)

            {

                app.UseForwardedHeaders();

            }

            // Security headers, correlation, request logging, exception handling, HSTS and status
            // code pages match the tenant pipeline in the same order.
            app.UseMiddleware<SecurityHeadersMiddleware>();

            app.UseCorrelationId();

            app.UseSerilogRequestLogging(SerilogSetup.ConfigureRequestLogging);

            app.UseExceptionHandler(ConfigureExceptionHandler());

            if (enforceHttps)

            {

                app.UseHsts();

            }

            app.UseStatusCodePages(WriteEmptyStatusCodeAsync);

            // The guard runs before the admin panel files and the API, so it covers both.
            PlatformAdminHost.UseGuard(app);

            var adminOptions = app.Services.GetRequiredService<IOptions<PlatformAdminOptions>>().Value;

            // When no panel directory is found, the central host serves only its API.
            var adminPanel = PlatformAdminHost.WebAppDirectory(adminOptions, builder.Environment.ContentRootPath);

            if (adminPanel != null)

            {

                ElsaNix.Web.API.Middleware.WebAppHosting.UseWebApp(app, adminPanel, enforceHttps, httpsOptions.AllowLocalNetworkHttp);

                Log.Information("Serving the admin panel from {WebAppDirectory}", adminPanel);

            }

            // Unlike the tenant pipeline, this one adds no static files, Swagger, CORS,
            // compression, health endpoint, tenant resolution, restore gate or context enrichment.
            app.UseRouting();

            if (enforceHttps)

            {

                // HTTPS is still required here, but no missing-endpoint warning is registered for
                // this host.
                app.UseMiddleware<HttpsRequiredMiddleware>(httpsOptions.AllowLocalNetworkHttp);

            }

            // The Login and Refresh rate-limit policies apply on the central host as well.
            app.UseRateLimiter();

            app.UseAuthentication();

            app.UseMiddleware<AuthResultMiddleware>();

            app.UseAuthorization();

            app.UseMiddleware<LogExceptionMiddleware>();

            app.MapControllers();

            Log.Information("ElsaNix central admin panel (PlatformAdmin) started");

            // Blocks until shutdown, after which control returns to RunAsync's early return.
            await app.RunAsync();

        }



        // Each request's shop database comes from the resolved tenant's connection string.

        void AddDatabase()

        {

            // In test environments no ApplicationDbContext is registered here.
            if (builder.Environment.EnvironmentName.Contains("Test"))

            {

                return;

            }

            // AddDbContext builds options per scope, so this callback runs for each context and
            // binds it to whichever tenant is current then, normally once per request.
            builder.Services.AddDbContext<ApplicationDbContext>((sp, options) =>

            {

                // Migrations are looked up in a separate assembly rather than the one holding the
                // DbContext.
                options.UseSqlServer(sp.GetRequiredService<ITenantAccessor>().Current.ConnectionString,

                    sql => sql.MigrationsAssembly("ElsaNix.Web.Migrations"));

                // The three interceptors are resolved from DI and attached in the order listed.
                options.AddInterceptors(

                    sp.GetRequiredService<SoftDeleteInterceptor>(),

                    sp.GetRequiredService<AuditableEntityInterceptor>(),

                    sp.GetRequiredService<AuditLogInterceptor>());

            });

        }

    }



    /// <summary>
    /// Swagger generation settings, used only when Swagger is enabled.
    /// </summary>
    private static Action<SwaggerGenOptions> SetupSwagger()

    {

        return c =>

        {

            c.EnableAnnotations();

            // The "v1" document name must match the JSON path used in AddSwagger.
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "ElsaNix Web API", Version = "v1" });

            c.CustomSchemaIds((x) => (x.FullName ?? x.Name).Replace("ElsaNix", "ElsaNix"));

            c.OperationFilter<SwaggerDefaultValuesFilter>();

            c.DocumentFilter<SwaggerHideDisabledActionsFilter>();

            // File-upload parameters are described as binary strings, so Swagger UI shows a file
            // picker for them.
            c.MapType<IFormFile>(() => new OpenApiSchema { Type = "string", Format = "binary" });

            // Declared as an API key in the Authorization header, so the user types the full
            // "Bearer <token>" value.
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme()

            {

                Description = "Enter 'Bearer' [space] and then your token in the text input below.\\r\\n\\r\\nExample: 'Bearer 12345abcdef'",

                Name = "Authorization",

                In = ParameterLocation.Header,

                Type = SecuritySchemeType.ApiKey,

                Scheme = "Bearer",

            });

            // The requirement is added globally, so every operation is shown with the Bearer lock.
            c.AddSecurityRequirement(new OpenApiSecurityRequirement()

    {

        {

            new OpenApiSecurityScheme

            {

                Reference = new OpenApiReference

                {

                    Type = ReferenceType.SecurityScheme,

                    Id = "Bearer"

                },

                Scheme = "Bearer Token",

                Name = "Bearer",

                In = ParameterLocation.Header,

            },

            new List<string>()

        }

    });

        };

    }



    /// <summary>
    /// Serves the generated JSON and the UI; called only when Swagger is enabled.
    /// </summary>
    private static void AddSwagger(WebApplication app)

    {

        app.UseSwagger();

        app.UseSwaggerUI(c =>

        {

            // The path includes the "v1" document name registered in SetupSwagger.
            c.SwaggerEndpoint(

                "/swagger/v1/swagger.json",

                "ElsaNix Web API");

        });

    }



    private static Action<CorrelationId.CorrelationIdOptions> ConfigureCorrelationId()

    {

        // The empty options leave every library default unchanged.
        return options =>

        {

            // Whether or not a correlation header arrives, it is not logged: CorrelationId 3.0.1 logs
            // both at Information and has no option for their level, so SerilogSetup holds its
            // category back to Warning.

        };

    }



    private static Action<IApplicationBuilder> ConfigureExceptionHandler()

    {

        // Only the trace id is returned, with no exception details, so clients can report the
        // failure without seeing internals.
        return exceptionHandlerApp => exceptionHandlerApp.Run(async context =>

        {

            var traceId = ApiProblem.TraceId(context);

            await ApiProblem.WriteAsync(context, StatusCodes.Status500InternalServerError,

                "خطای داخلی سرور رخ داد. در صورت تکرار، شناسه پیگیری را به پشتیبانی اعلام کنید", traceId);

        });

    }



    /// <summary>
    /// Error status codes produced without a routable action (unknown routes, MVC ProblemDetails
    /// from model binding/filters) are re-emitted in the JSON error contract.
    /// </summary>
    private static Task WriteEmptyStatusCodeAsync(StatusCodeContext context)
    {
        // Reached only for error statuses whose body is still empty, such as unmatched routes or
        // bare NotFound() results.
        var httpContext = context.HttpContext;
        var statusCode = httpContext.Response.StatusCode;
        // Exact codes are matched first, then any 5xx, so 503 gets the server-error message.
        // Everything else, including 400, 401 and 403, gets the generic invalid-request message.
        var message = statusCode switch
        {
            StatusCodes.Status404NotFound => "آدرس درخواست\u200Cشده یافت نشد",
            StatusCodes.Status405MethodNotAllowed => "این نوع درخواست برای این آدرس مجاز نیست",
            StatusCodes.Status415UnsupportedMediaType => "نوع محتوای درخواست پشتیبانی نمی\u200Cشود",
            >= 500 => "خطای داخلی سرور رخ داد. در صورت تکرار، شناسه پیگیری را به پشتیبانی اعلام کنید",
            _ => "درخواست نامعتبر است"
        };
        // The original status code is kept; only the body is filled in, and writing stops if the
        // client disconnects.
        return ApiProblem.WriteAsync(httpContext, statusCode, message, ct: httpContext.RequestAborted);
    }

    /// <summary>
    /// When HTTPS is enforced but no HTTPS endpoint is configured, every plain-HTTP request is
    /// rejected. Warn once at startup instead of debugging that.
    /// </summary>

    private static void WarnIfNoHttpsEndpoint(WebApplication app, bool httpHandled)
    {
        // The check is deferred to ApplicationStarted because the bound addresses are known only
        // after the server starts listening.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            // When the server exposes no address feature, the list is empty and counts as having
            // no HTTPS endpoint.
            var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
                ?.Addresses ?? [];
            if (!httpHandled && !addresses.Any(a => a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                Log.Warning(
                    "HTTPS is enforced but the server listens only on {Addresses}; every request will be " +
                    "rejected with HTTPS_REQUIRED. Configure an https endpoint with a certificate, " +
                    "ForwardedHeaders:KnownProxies, or Https:AllowLocalNetworkHttp=true",
                    string.Join(", ", addresses));
            }
        });
    }

    /// <summary>
    /// Returns the policy builder, so origin checks run per request against the captured list and
    /// tenancy snapshot.
    /// </summary>
    private static Action<Microsoft.AspNetCore.Cors.Infrastructure.CorsPolicyBuilder> ConfigureCors(
        string[] allowedOrigins,
        TenancyOptions tenancy)
    {
        return policy =>
        {
            policy.SetIsOriginAllowed(origin =>
                {
                    // The incoming origin loses a trailing slash before matching, the same
                    // normalisation as the configured list.
                    if (allowedOrigins.Contains(origin.TrimEnd('/'), StringComparer.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // The platform's own site on the base domain (with or without www).
                    if (tenancy.Enabled
                        && (string.Equals(origin.TrimEnd('/'), "https://" + tenancy.BaseDomain,
                                StringComparison.OrdinalIgnoreCase)
                            || string.Equals(origin.TrimEnd('/'), "https://www." + tenancy.BaseDomain,
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }

                    // A shop's own subdomain, over HTTPS on the default port.
                    if (tenancy.Enabled && Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                        && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
                        && TenantIds.FromHost(uri.Host, tenancy.BaseDomain) != null)
                    {
                        return true;
                    }

                    // An unmatched origin gets no CORS headers, so browsers block the response.
                    return false;
                })
                .AllowAnyHeader()
                .AllowAnyMethod()
                // Browsers hide Content-Disposition from cross-origin scripts unless the server
                // explicitly exposes it; without this the suggested filename of a download is lost
                // for any frontend on another origin.
                .WithExposedHeaders("Content-Disposition")
                .AllowCredentials()
                .SetPreflightMaxAge(TimeSpan.FromMinutes(10));
        };
    }



}
