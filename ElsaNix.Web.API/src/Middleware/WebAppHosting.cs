/*
 * Serves a built single-page front end from a directory on disk next to the API. FindDirectory
 * picks the directory and returns null when it holds no index.html, so a caller can skip
 * UseWebApp. UseWebApp splits off GET and HEAD requests outside the API, swagger, health and store
 * paths. In that branch a request may be redirected to HTTPS, gets a Content-Security-Policy, gzip
 * compression and static files with cache headers. Extensionless paths fall back to index.html so
 * client-side routes still load the app.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ElsaNix.Web.API.Platform;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Middleware;

/// <summary>
/// سرو برنامهٔ Vue از <see cref="WebAppOptions.Directory"/>.
/// مسیرهای API دست‌نخورده می‌مانند و سایر آدرس‌ها به فرانت بازمی‌گردند.
/// </summary>
public sealed class WebAppOptions
{
    public const string SectionName = "WebApp";
    public string? Directory { get; set; }
}

public static partial class WebAppHosting
{
    public const string ContentSecurityPolicy =
        "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; " +
        "font-src 'self' data:; connect-src 'self'; worker-src 'self'; manifest-src 'self'; frame-src 'self' blob:; " +
        "object-src 'none'; base-uri 'self'; form-action 'self'; frame-ancestors 'none'";

    // JS/CSS بازسازی‌شده هر بار نام جدید می‌گیرند؛ پس قابل کش‌کردن سخت‌گیرانه‌اند.
    private const string Immutable = "public, max-age=31536000, immutable";

    /// <summary>
    /// A name such as "app-AB12CD34.js" matches and is cached for a year as immutable; "index.html"
    /// or "app.js" get no-cache.
    /// </summary>
    [GeneratedRegex(@"-[A-Z0-9]{8}\.(js|css|woff2?|ttf)$")]
    private static partial Regex HashedFileName();

    public static bool IsAppRequest(HttpRequest request)
    {
        // Any other method, such as POST, returns false here and stays in the main pipeline.
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)) return false;
        return !StorefrontSettings.IsStorePath(request.Path)
            && !request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
            && !request.Path.StartsWithSegments("/swagger", StringComparison.OrdinalIgnoreCase)
            && !request.Path.StartsWithSegments("/health", StringComparison.OrdinalIgnoreCase);
    }

    public static string? FindDirectory(WebAppOptions options, string contentRoot)
    {
        // A relative Directory is resolved against the content root: "../dist" with root
        // "/srv/app" becomes "/srv/dist".
        var directory = string.IsNullOrWhiteSpace(options.Directory)
            ? Path.Combine(contentRoot, "webapp")
            : Path.GetFullPath(options.Directory, contentRoot);
        return File.Exists(Path.Combine(directory, "index.html")) ? directory : null;
    }

    public static void UseWebApp(this WebApplication app, string directory, bool enforceHttps, bool allowLocalNetworkHttp)
    {
        var files = new PhysicalFileProvider(directory);
        // This compression provider is built here rather than taken from registered options, so
        // its gzip settings and the three added MIME types apply only inside this branch.
        var compression = new ResponseCompressionProvider(app.Services, Options.Create(new ResponseCompressionOptions
        {
            EnableForHttps = true,
            // فقط جایی که همان فایل‌های جاوااسکریپت ساخت فرانت تحویل می‌شوند؛ سایر مسیرهای API تغییر نمی‌کنند.
            Providers = { new GzipCompressionProvider(Options.Create(new GzipCompressionProviderOptions
            {
                Level = System.IO.Compression.CompressionLevel.Fastest
            })) },
            MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(["text/javascript", "application/manifest+json", "image/svg+xml"])
        }));
        // MapWhen does not rejoin the main pipeline, so a request matched here never reaches API
        // endpoints.
        app.MapWhen(ctx => IsAppRequest(ctx.Request), branch =>
        {
            branch.Use((context, next) =>
            {
                if (enforceHttps && !context.Request.IsHttps &&
                    !(allowLocalNetworkHttp && HttpsRequiredMiddleware.IsLocalNetwork(context.Connection.RemoteIpAddress)))
                {
                    var request = context.Request;
                    // The target uses the host name without its port, so the redirect lands on the
                    // default HTTPS port. Because it is permanent (301), browsers may cache it.
                    context.Response.Redirect($"https://{request.Host.Host}{request.PathBase}{request.Path}{request.QueryString}", permanent: true);
                    return Task.CompletedTask;
                }
                context.Response.OnStarting(() =>
                {
                    // Setting the header in OnStarting puts it on every response from this branch,
                    // including 404s and the index.html fallback.
                    context.Response.Headers.ContentSecurityPolicy = ContentSecurityPolicy;
                    return Task.CompletedTask;
                });
                return next();
            });
            // Compression is registered before static files so the files they write pass through
            // it.
            branch.UseMiddleware<ResponseCompressionMiddleware>(compression);
            branch.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
                OnPrepareResponse = c => c.Context.Response.Headers.CacheControl =
                    HashedFileName().IsMatch(c.File.Name) ? Immutable : "no-cache"
            });
            // SPA fall-back: پس از شکست تمام مسیرهای ایستا.
            branch.Run(async context =>
            {
                // A missing asset such as "/assets/x.js" gets a plain 404 instead of the HTML
                // page, so a browser never receives HTML where it expects a script or style.
                if (Path.HasExtension(context.Request.Path.Value))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                var index = files.GetFileInfo("index.html");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.Headers.CacheControl = "no-cache";
                // The length comes from the file on disk, so a HEAD request gets the same headers
                // as GET and then returns without a body.
                context.Response.ContentLength = index.Length;
                if (HttpMethods.IsHead(context.Request.Method)) return;
                await context.Response.SendFileAsync(index, context.RequestAborted);
            });
        });
    }
}
