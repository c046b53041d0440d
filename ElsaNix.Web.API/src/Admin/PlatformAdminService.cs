using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Licensing.Sales;

namespace ElsaNix.Web.API.Admin;

/// <summary>The online signing key of the purchase system — Ed25519, with its private half kept under the
/// operating system's protection (LocalMachine). This class creates it on request, loads it back and signs licences
/// with it.</summary>
public sealed class OnlineSigningKey
{
    public const string Kind = "elsanix-online-signing-key";

    /// <summary>
    /// Unprotect must be given these same bytes. Changing them makes every existing key file
    /// unreadable.
    /// </summary>
    static readonly byte[] Entropy = "elsanix-online-signing-key"u8.ToArray();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string PublicKey { get; init; } = string.Empty;
    public string KeyId { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public string Protected { get; init; } = string.Empty;

    /// <summary>Creates the online signing key. Refuses to replace one that exists: a new key would mean every
    /// licence it signed no longer verifies.</summary>
    public static OnlineSigningKey Create(string path)
    {
        if (File.Exists(path))
            throw new ToolException($"کلید آنلاین از قبل هست: {path}. کلید تازه یعنی لایسنس‌های قبلی این کلید در نسخه‌ی بعد اعتبار ندارند؛ اگر واقعاً لازم است، اول فایل را جابه‌جا کنید.");

        var (signing, publicKey) = Ed25519Keys.Generate();
        var key = new OnlineSigningKey
        {
            PublicKey = Convert.ToBase64String(publicKey),
            KeyId = Ed25519Keys.KeyId(publicKey),
            CreatedUtc = DateTime.UtcNow,
            Protected = Convert.ToBase64String(
                ProtectedData.Protect(signing, Entropy, DataProtectionScope.LocalMachine))
        };
        // Once the private key is protected, the plain copy is wiped. The protected blob is the
        // only form that remains.
        CryptographicOperations.ZeroMemory(signing);

        // GetFullPath is needed for a bare file name. GetDirectoryName("key.json") alone returns
        // an empty string, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The Web defaults write camelCase names (kind, keyId, publicKey, createdUtc, protected).
        // These are exactly the names Load reads back.
        File.WriteAllText(path, JsonSerializer.Serialize(
            new { kind = Kind, key.KeyId, key.PublicKey, key.CreatedUtc, key.Protected }, Json));
        return key;
    }

    /// <summary>The key stored in a file, or null when no file is configured or it is missing; throws when the file
    /// is not one. Only the protected part is read back — the private key itself stays under the operating
    /// system's protection.</summary>
    public static OnlineSigningKey? Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        // GetProperty throws when a property is missing, so an incomplete file fails here and no
        // half-filled key is returned.
        if (root.GetProperty("kind").GetString() != Kind)
            throw new InvalidOperationException($"Not an online signing key: {path}");

        return new OnlineSigningKey
        {
            PublicKey = root.GetProperty("publicKey").GetString()!,
            KeyId = root.GetProperty("keyId").GetString()!,
            CreatedUtc = root.GetProperty("createdUtc").GetDateTime(),
            Protected = root.GetProperty("protected").GetString()!
        };
    }

    public byte[] PublicKeyBytes => Convert.FromBase64String(PublicKey);

    /// <summary>Signs a payload into the licence-file format (the text a person copies to a customer).</summary>
    public string Sign(LicensePayload payload)
    {
        // LocalMachine scope: the blob can only be decrypted on the machine that protected it. A
        // copied file signs nothing elsewhere.
        var signing = ProtectedData.Unprotect(Convert.FromBase64String(Protected), Entropy, DataProtectionScope.LocalMachine);
        try
        {
            // Before signing, the decrypted key is checked against the stored public key. This way
            // no licence is issued that the published key fails to verify.
            if (!Ed25519Keys.PublicOf(signing).SequenceEqual(PublicKeyBytes))
                throw new ToolException("کلید آنلاین خراب شده است.");
            return LicenseFile.Create(payload, signing);
        }
        finally
        {
            // Runs even when the check or the signing throws, so the plain key never outlives this
            // call.
            CryptographicOperations.ZeroMemory(signing);
        }
    }
}

/// <summary>The admin panel's view of the sales book — pointed at the folder licences are issued to and the
/// trusted public keys, signing through the protected online key. No folder → not configured.</summary>
public sealed class LicenseDesk(
    IOptionsMonitor<PlatformAdminOptions> options,
    LicenseTrust trust)
{
    readonly object _gate = new();
    SalesBook? _book;
    OnlineSigningKey? _key;

    public bool Configured => !string.IsNullOrWhiteSpace(options.CurrentValue.LicenseFolder);

    /// <summary>The loaded key, loading it on first use. Null when no key file is configured or it is missing —
    /// the caller must treat that as "cannot issue".</summary>
    public OnlineSigningKey? Key
    {
        get
        {
            lock (_gate)
            {
                // Book loads the key as a side effect. The lock is reentrant, so taking it again
                // in Book is fine. Book throws when no licence folder is set, so this getter
                // throws in that case too.
                Book();
                return _key;
            }
        }
    }

    public IReadOnlyCollection<byte[]> TrustedKeys()
    {
        // Works on a copy so the trust's own list is not modified. Keys are compared by content,
        // because byte arrays otherwise compare by reference.
        var keys = trust.Keys.ToList();
        var issuer = Key;
        if (issuer is not null && !keys.Any(key => key.SequenceEqual(issuer.PublicKeyBytes)))
            keys.Add(issuer.PublicKeyBytes);
        return keys;
    }

    public SalesBook Book()
    {
        lock (_gate)
        {
            var o = options.CurrentValue;
            // The cached book is reused unless the key is still missing while its file now exists.
            // That way a key created after first use is picked up without a restart.
            if (_book is not null && (_key is not null || string.IsNullOrWhiteSpace(o.OnlineKeyFile) || !File.Exists(o.OnlineKeyFile)))
                return _book;

            if (string.IsNullOrWhiteSpace(o.LicenseFolder))
                throw new ToolException("پوشه‌ی لایسنس‌ها (PlatformAdmin:LicenseFolder) روی این سرور تنظیم نشده است.");

            // When the file exists but is not a key file, this throws and the previous book stays
            // cached.
            _key = OnlineSigningKey.Load(o.OnlineKeyFile);
            var keys = trust.Keys.ToList();
            if (_key is not null && !keys.Any(key => key.SequenceEqual(_key.PublicKeyBytes)))
                keys.Add(_key.PublicKeyBytes);

            // The delegate reads the _key field at signing time, so it signs with whichever key
            // was loaded last.
            _book = new SalesBook(o.LicenseFolder, keys, payload =>
                (_key ?? throw new ToolException("کلید امضای آنلاین هنوز ساخته نشده است؛ روی سرور: admin.ps1 license-key create")).Sign(payload));
            return _book;
        }
    }
}

/// <summary>The admin panel as part of the website: the guard every request goes under, its controllers and its
/// services, registered only on demand.</summary>
public static class PlatformAdminHost
{
    /// <summary>Where every JSON endpoint of the panel lives: the guard runs the API's safety checks on exactly this
    /// prefix.</summary>
    public const string ApiPrefix = "/api/admin";

    /// <summary>The rate-limit policy on the login: a small number of attempts per remote address, per window.
    /// Account lockout (AdminAccounts) is per account; this is per network address.</summary>
    public const string LoginRateLimitPolicy = "PlatformAdminLogin";

    /// <summary>The request header that marks a call as made by the admin UI itself. The page may set the header;
    /// a cross-site form or navigation cannot.</summary>
    public const string CsrfHeader = "X-ElsaNix-Admin";

    static readonly string ControllerNamespace = typeof(PlatformAdminHost).Namespace + ".Controllers";

    /// <summary>In admin mode only the panel's controllers are served; otherwise every controller but them.</summary>
    public static void SelectControllers(ApplicationPartManager parts, bool adminMode)
    {
        // The default provider has to go. Otherwise it would still add every controller and the
        // filter below would decide nothing.
        foreach (var provider in parts.FeatureProviders.OfType<ControllerFeatureProvider>().ToList())
            parts.FeatureProviders.Remove(provider);
        parts.FeatureProviders.Add(new Controllers(adminMode));
    }

    sealed class Controllers(bool adminMode) : ControllerFeatureProvider
    {
        /// <summary>
        /// This reads as (Namespace == ControllerNamespace) == adminMode. Only that exact namespace
        /// counts as the panel's, not namespaces beneath it.
        /// </summary>
        protected override bool IsController(TypeInfo typeInfo) =>
            base.IsController(typeInfo) &&
            typeInfo.Namespace == ControllerNamespace == adminMode;
    }

    public static void AddServices(IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<PlatformAdminOptions>(configuration.GetSection(PlatformAdminOptions.SectionName));
        services.AddSingleton<AdminAccounts>();
        services.AddSingleton<AdminAudit>();
        services.AddSingleton<AdminSessions>();
        services.AddSingleton<AdminOverview>();
        services.AddSingleton<LicenseDesk>();
        services.AddSingleton<PlatformJobs>();
        services.AddSingleton<ISmsSender, KavenegarSmsSender>();
        // No default authentication scheme. The panel's own login sets the session cookie it validates.
        services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, AdminAuthHandler>(AdminAuthHandler.Scheme, null);
        // 10 attempts per address per 5 minutes. With QueueLimit 0 the 11th is rejected at once
        // instead of waiting. Requests with no remote address all share the "unknown" bucket.
        services.Configure<RateLimiterOptions>(o => o.AddPolicy(
            LoginRateLimitPolicy, context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(5), QueueLimit = 0 })));
    }

    /// <summary>Puts the panel under its guard: addresses outside the allow-list get 404, naming nothing; under /api
    /// only the panel's API is served and its state-changing calls need the panel's header; and the panel and its
    /// API are kept off the search engines.</summary>
    public static void UseGuard(this IApplicationBuilder app)
    {
        app.Use(async (context, next) =>
        {
            var options = context.RequestServices.GetRequiredService<IOptionsMonitor<PlatformAdminOptions>>().CurrentValue;
            // An empty list lets every address through. Refused callers get a bare 404, so the
            // panel's existence is not revealed.
            if (options.AllowedIps.Length > 0 && !IsAllowed(context.Connection.RemoteIpAddress, options.AllowedIps))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // Set before any other branch, so every response past the allow-list carries it,
            // robots.txt included.
            context.Response.Headers["X-Robots-Tag"] = "noindex, nofollow, noarchive";
            if (context.Request.Path.Equals("/robots.txt", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync("User-agent: *\nDisallow: /\n");
                return;
            }

            var httpRequest = context.Request;
            if (httpRequest.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
                context.Response.Headers.CacheControl = "no-store";
            // StartsWithSegments matches whole segments. "/api/adminx" is not under the prefix and
            // gets 404, while "/apix" is not under /api at all.
            if (httpRequest.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase) &&
                !httpRequest.Path.StartsWithSegments(PlatformAdminHost.ApiPrefix, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // CSRF defense: a state-changing call must carry the panel's own header, which a plain cross-site form
            // or navigation cannot set. The refusal is written as a problem response like every other API error.
            if (httpRequest.Path.StartsWithSegments(PlatformAdminHost.ApiPrefix, StringComparison.OrdinalIgnoreCase) &&
                !HttpMethods.IsGet(httpRequest.Method) &&
                !HttpMethods.IsHead(httpRequest.Method) &&
                httpRequest.Headers[PlatformAdminHost.CsrfHeader] != "1")
            {
                await ApiProblem.WriteAsync(context, StatusCodes.Status403Forbidden,
                    "درخواست از صفحه‌ی پنل نیامده است");
                return;
            }

            await next();
        });
    }

    public static bool IsAllowed(IPAddress? address, IEnumerable<string> allowed)
    {
        if (address is null) return false;
        // Dual-stack sockets report IPv4 clients as ::ffff:a.b.c.d. Mapping back lets them match
        // plain IPv4 entries.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        // Entries are compared as single addresses with no ranges. Entries that do not parse never
        // match.
        return allowed.Any(a => IPAddress.TryParse(a, out var ip) && ip.Equals(address));
    }

    /// <summary>Where the compiled interface lives — or null when no build is in the folder. One resolution for
    /// the shell and every handler that names files inside it, so they cannot look at different folders.</summary>
    public static string? WebAppDirectory(PlatformAdminOptions options, string contentRoot)
    {
        // A relative setting is resolved against the content root, not the process's current
        // directory.
        var directory = string.IsNullOrWhiteSpace(options.WebAppDirectory)
            ? Path.Combine(contentRoot, "adminapp")
            : Path.GetFullPath(options.WebAppDirectory, contentRoot);
        return File.Exists(Path.Combine(directory, "index.html")) ? directory : null;
    }
}

/// <summary>What the admin panel needs of the host. Enabled gates the panel; it is off by default.</summary>
public sealed class PlatformAdminOptions
{
    public const string SectionName = "PlatformAdmin";

    public bool Enabled { get; set; }

    /// <summary>The file of panel accounts (AdminAccounts).</summary>
    public string? AccountsFile { get; set; }

    /// <summary>Who did what in the panel.</summary>
    public string? AuditFile { get; set; }

    /// <summary>The folder the sales book works on.</summary>
    public string? LicenseFolder { get; set; }

    /// <summary>The file of the online Ed25519 signing key — the private half stays in the operating system's
    /// protection (ProtectedData.LocalMachine), so the plain file alone signs nothing. Created by:
    /// admin.ps1 license-key create.</summary>
    public string? OnlineKeyFile { get; set; }

    /// <summary>Where the compiled interface lives. Empty → the content root's adminapp folder.</summary>
    public string? WebAppDirectory { get; set; }

    /// <summary>Remote addresses allowed onto the panel and its API; empty disables the guard. Never use
    /// X-Forwarded-For here — the header can be forged by any client unless a proxy validates it.</summary>
    public string[] AllowedIps { get; set; } = [];

    /// <summary>A session goes idle after this long without use.</summary>
    public int IdleMinutes { get; set; } = 20;

    /// <summary>A session ends this long after it started, whatever it does.</summary>
    public int MaxSessionHours { get; set; } = 8;

    public int MaxFailures { get; set; } = 5;

    public int LockoutMinutes { get; set; } = 15;

    /// <summary>
    /// Read straight from configuration so the host can decide before any options are bound.
    /// </summary>
    public static bool IsEnabled(IConfiguration configuration) =>
        configuration.GetValue<bool>($"{SectionName}:Enabled");

    /// <summary>What cannot work, with reason in plain words; null when the host can start the panel.</summary>
    public string? Validate(ElsaNix.Web.Domain.Tenancy.TenancyOptions tenancy)
    {
        // A disabled panel is not validated at all.
        if (!Enabled) return null;
        if (!tenancy.Enabled)
            return "PlatformAdmin needs the cloud settings (Tenancy:Enabled=true and the same tenants file as the shop site)";
        if (string.IsNullOrWhiteSpace(AccountsFile)) return "PlatformAdmin:AccountsFile is not set";
        if (string.IsNullOrWhiteSpace(AuditFile)) return "PlatformAdmin:AuditFile is not set";
        if (AllowedIps.Any(ip => !IPAddress.TryParse(ip, out _))) return "PlatformAdmin:AllowedIps has an invalid address";
        // Bounds: idle 1–240 minutes, session 1–24 hours, failures 1–20, lockout 1–1440 minutes.
        if (IdleMinutes is < 1 or > 240 || MaxSessionHours is < 1 or > 24 || MaxFailures is < 1 or > 20 || LockoutMinutes is < 1 or > 1440)
            return "PlatformAdmin session or lockout settings are out of range";
        return null;
    }
}
