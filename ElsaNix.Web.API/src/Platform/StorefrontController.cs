/*
 * Serves a tenant's storefront under /store as server-rendered Persian HTML, together with the
 * catalog images, the installable-app files, a preview mode, a cookie-held cart, order submission
 * and order payment. Every action first resolves the tenant's StorefrontSite through a ladder of
 * checks. ConfiguredSite needs HTTPS, cloud tenancy and a matching host. Site then also needs
 * preview or public visibility, and OrderSite needs ordering to be allowed. The cart, the signed
 * quote, the order status key and the gateway callback binding all use protectors derived from one
 * purpose chain of shop id and CaseId, so none of them carries over between shops or cases. Orders
 * move through UpdateCart, Cart, SubmitOrder and OrderStatus, then through StartOrderPayment or
 * SimulatePayment, and a real gateway payment ends at OrderPaymentCallback.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Globalization;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.AspNetCore.Mvc;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using ElsaNix.Web.Domain.Services;
using System.Net;
using ElsaNix.Web.Domain.Payments;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Platform;
/// <summary>
/// Every action is anonymous and lives under the /store route, and responses are marked no-store,
/// so neither browsers nor proxies cache cart, preview or order pages.
/// </summary>
[AllowAnonymous, AlwaysAvailable, ApiExplorerSettings(IgnoreApi = true), Route("store")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class StorefrontController(StorefrontSettings settings, ElsaNix.Web.Domain.Tenancy.ITenantAccessor tenants, IServiceProvider services) : Controller {
    /// <summary>
    /// Catalog page length; the catalog query fetches one row more than this to learn whether a
    /// next page exists.
    /// </summary>
    const int PageSize = 24;
    /// <summary>
    /// Largest number of distinct products a cart may hold; UpdateCart refuses a new line once this
    /// count is reached.
    /// </summary>
    const int MaxLines = 20;
    /// <summary>
    /// Upper bound for one line's quantity, enforced in UpdateCart and echoed as the max attribute
    /// of the quantity inputs.
    /// </summary>
    const int MaxQuantity = 99;
    /// <summary>
    /// Fields copied from the primary constructor parameters; the rest of the class reads these
    /// rather than the parameters.
    /// </summary>
    StorefrontSettings settings = settings;
    ElsaNix.Web.Domain.Tenancy.ITenantAccessor tenants = tenants;
    IServiceProvider services = services;
    /// <summary>
    /// The database context is resolved from the provider each time it is used rather than held in
    /// a field.
    /// </summary>
    ApplicationDbContext Db => services.GetRequiredService<ApplicationDbContext>();
    /// <summary>
    /// Both cookie names use the __Secure- prefix, so browsers accept them only when they are set
    /// with Secure over HTTPS, which ReviewCookieOptions provides.
    /// </summary>
    const string PreviewCookie = "__Secure-ElsaNixStorePreview", CartCookie = "__Secure-ElsaNixStoreCart";
    /// <summary>
    /// The current tenant id; it keys the settings lookups, the image paths and the data protection
    /// purposes.
    /// </summary>
    string Shop => tenants.Current.Id;
    /// <summary>
    /// Returns the tenant's configured site only for an HTTPS request on a cloud tenant whose Host
    /// header equals the site's host, compared ignoring case; in every other case it returns null,
    /// and callers answer 404.
    /// </summary>
    StorefrontSite? ConfiguredSite() => Request.IsHttps && tenants.IsCloud && settings.Find(Shop) is { } site && string.Equals(Request.Host.Host, site.Host, StringComparison.OrdinalIgnoreCase) ? site : null;
    /// <summary>
    /// Preview is decided by StorefrontSettings.Preview from the site and the preview cookie sent
    /// with this request.
    /// </summary>
    bool IsPreview(StorefrontSite site) => StorefrontSettings.Preview(site, Request.Cookies[PreviewCookie]);
    /// <summary>
    /// A site becomes visible when it is public or when this browser holds a valid preview cookie;
    /// catalog, product and image actions use this.
    /// </summary>
    StorefrontSite? Site() => ConfiguredSite() is { } site && (IsPreview(site) || settings.Public(site)) ? site : null;
    /// <summary>
    /// Ignores preview, so the manifest, worker and worker registration exist only for public
    /// sites.
    /// </summary>
    StorefrontSite? PublicSite() => ConfiguredSite() is { } site && settings.Public(site) ? site : null;
    /// <summary>
    /// Builds a /store URL with encoded query parameters, drops parameters whose value is null and
    /// always appends ngsw-bypass=true at the end. For example, Link("", ("q", null), ("page",
    /// "2")) yields /store?page=2&amp;ngsw-bypass=true.
    /// </summary>
    string Link(string path, params (string, string?)[] parameters) => "/store" + path + QueryString.Create(parameters.Append(("ngsw-bypass", "true")).Where(x => x.Item2 is not null).Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2!)));

    /// <summary>
    /// Landing page for a preview link. It only loads review.js, which reads the key from the URL
    /// fragment, so the key never appears in a request line.
    /// </summary>
    [HttpGet("review")]
    public IActionResult Review() {
        // Exists only when the configured site has a preview key in the form that IsPreviewKey
        // accepts; otherwise the route answers 404.
        if (!StorefrontSettings.IsPreviewKey(ConfiguredSite()?.PreviewKey)) return NotFound();
        Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        // The CSP allows only same-origin scripts and same-origin fetches, which is what review.js
        // needs to POST the key back.
        Response.Headers.ContentSecurityPolicy = "default-src 'none'; script-src 'self'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'";
        return Content("<!doctype html><html lang=\"fa\" dir=\"rtl\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">\r\n<title>پیش‌نمایش ویترین</title><p id=\"status\" role=\"status\">در حال بررسی پیوند پیش‌نمایش…</p>\r\n<script src=\"/store/review.js\" defer></script><noscript>برای باز کردن پیش‌نمایش، جاوااسکریپت را فعال کنید.</noscript></html>", "text/html; charset=utf-8");
    }

    /// <summary>
    /// The script takes the key from location.hash and then strips the fragment from the address
    /// bar and history with replaceState. It checks that the key is 64 hexadecimal characters,
    /// sends it in the X-Store-Preview header of a POST to /store/review and, on success, replaces
    /// the page with the catalog. Any failure shows an error message in the status paragraph.
    /// </summary>
    [HttpGet("review.js")]
    public IActionResult ReviewScript() => !StorefrontSettings.IsPreviewKey(ConfiguredSite()?.PreviewKey) ? NotFound() : Content("""
        const key = location.hash.slice(1);
        history.replaceState(null, '', location.pathname + location.search);
        async function openPreview() {
            if (!/^[0-9a-f]{64}$/i.test(key)) throw new Error();
            const response = await fetch('/store/review', {method: 'POST', headers: {'X-Store-Preview': key}});
            if (!response.ok) throw new Error();
            location.replace('/store?ngsw-bypass');
        }
        openPreview().catch(() => document.getElementById('status').textContent = 'پیوند پیش‌نمایش معتبر نیست یا منقضی شده است.');
        """, "text/javascript");

    /// <summary>
    /// Turns a valid preview key from the header into the preview cookie, which then lets Site()
    /// expose an unpublished site.
    /// </summary>
    [HttpPost("review")]
    public IActionResult StartReview() {
        // The key comes only from the custom header, so a plain form or link cannot supply it.
        if (ConfiguredSite() is not { } site || !StorefrontSettings.Preview(site, Request.Headers["X-Store-Preview"].FirstOrDefault())) return NotFound();
        // The cookie holds the site's preview key itself, so IsPreview later checks it against the
        // same key; the cookie lasts 30 minutes.
        Response.Cookies.Append(PreviewCookie, site.PreviewKey!, ReviewCookieOptions());
        return NoContent();
    }

    /// <summary>
    /// Ends preview by clearing the preview cookie and the cart cookie.
    /// </summary>
    [HttpPost("review/exit")]
    public IActionResult ExitReview() {
        if (ConfiguredSite() is not { } site) return NotFound();
        // Deletion uses the same options as Append, in particular Path=/store, so the browser
        // matches and removes the same cookies.
        Response.Cookies.Delete(PreviewCookie, ReviewCookieOptions());
        Response.Cookies.Delete(CartCookie, ReviewCookieOptions());
        // A public site goes back to its catalog; a preview-only site would now answer 404, so the
        // user instead gets a small page linking to the platform account area.
        if (settings.Public(site)) return Redirect(Link(""));
        // The platform base address comes from the current PlatformOptions value, read at the time
        // of the request.
        var url = services.GetRequiredService<IOptionsMonitor<PlatformOptions>>().CurrentValue.Site + "/account/";
        Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        return Content($"<!doctype html><html lang=\"fa\" dir=\"rtl\"><meta charset=\"utf-8\">\r\n<meta name=\"viewport\" content=\"width=device-width\">\r\n<title>خروج از پیش‌نمایش</title>\r\n<h1>از پیش‌نمایش خارج شدید.</h1>\r\n<p><a href=\"{E(url)}\">بازگشت به حساب مشتری</a></p></html>", "text/html; charset=utf-8");
    }

    /// <summary>
    /// Shared by the preview and cart cookies: Secure, HttpOnly, SameSite=Strict, limited to /store
    /// and expiring after 30 minutes.
    /// </summary>
    static CookieOptions ReviewCookieOptions() => new() { Secure = true, HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/store", MaxAge = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Base query for products the site may show, untracked because the storefront only reads them.
    /// </summary>
    IQueryable<Product> Products(StorefrontSite site) {
        var products = Db.Products.AsNoTracking().Where(p => p.IsActive);
        // With AutomaticPreview every active product is listed; otherwise only active products
        // whose ids are in the site's ProductIds list.
        return site.AutomaticPreview ? products : products.Where(p => site.ProductIds.Contains(p.Id));
    }
    /// <summary>
    /// Catalog page with optional name search, category filter and paging, plus category cards on
    /// the unfiltered first page.
    /// </summary>
    [HttpGet("")]
    public async Task<IActionResult> Catalog(string? q, int? category, int page = 1, CancellationToken ct = default) {
        if (Site() is not { } site) return NotFound();
        // The search text is trimmed before its length check. The page cap keeps (page - 1) *
        // PageSize within int: 89478484 * 24 = 2147483616, just under int.MaxValue.
        q = q?.Trim(); if (q?.Length > 150 || page is < 1 or > 89478485) return BadRequest();
        var products = Products(site);
        // Categories are gathered from all visible products before the search and category filters
        // are applied, so the dropdown and cards list every active category that has a shown
        // product.
        var categories = await products.Where(p => p.Category != null && p.Category.IsActive).Select(p => new { p.Category!.Id, p.Category.Title, p.Category.ImageUpdatedAtUtc }).Distinct().OrderBy(p => p.Title).ToListAsync(ct);
        var preview = IsPreview(site);
        // The name search is a Contains translated into the database query.
        if (!string.IsNullOrEmpty(q)) products = products.Where(p => p.Name.Contains(q));
        if (category is not null) products = products.Where(p => p.CategoryId == category && p.Category != null && p.Category.IsActive);
        // Ordering by name and then id gives stable pages. Page 3 skips 48 rows and takes up to
        // 25; if 25 come back, the extra row only switches on the next link and is not rendered.
        var rows = await products.OrderBy(p => p.Name).ThenBy(p => p.Id).Skip((page - 1) * PageSize).Take(PageSize + 1).Select(p => new { p.Id, p.Name, p.Price, p.ImageUpdatedAtUtc }).ToListAsync(ct);
        var categoryOptions = string.Concat(categories.Select(c => $"<option value='{c.Id}'{(category == c.Id ? " selected" : "")}>{E(c.Title)}</option>"));
        // In preview an image tag is also emitted when the product has a database catalog image;
        // publicly, Picture shows one only when an image file exists on disk.
        var cards = string.Concat(rows.Take(PageSize).Select(p => $"<article class='catalog-card'><a href='{E(Link($"/product/{p.Id}"))}'>{Picture(p.Id, p.Name, false, false, preview && p.ImageUpdatedAtUtc is not null)}<div class='card-copy'><h2>{E(p.Name)}</h2><p class='price'>{Price(p.Price)}</p><span class='details'>مشاهدهٔ کالا <span aria-hidden='true'>←</span></span></div></a></article>"));
        // Category cards appear only on the first page with no search and no category filter.
        var categoryCards = string.IsNullOrEmpty(q) && category is null && page == 1
            ? string.Concat(categories.Select(c => $"<a class='category-card' href='{E(Link("", ("category", c.Id.ToString(CultureInfo.InvariantCulture))))}'>{Picture(c.Id, c.Title, true, false, preview && c.ImageUpdatedAtUtc is not null)}<span>{E(c.Title)}</span></a>"))
            : "";
        // A pager link keeps the current search and category and drops the null ones through Link;
        // a disabled direction renders as an empty string.
        string Pager(int number, string label, bool enabled) => enabled ? $"<a href='{E(Link("", ("q", q), ("category", category?.ToString(CultureInfo.InvariantCulture)), ("page", number.ToString(CultureInfo.InvariantCulture))))}'>{label}</a>" : "";
        string body = $"{(categoryCards.Length == 0 ? "" : $"<section class='category-section'><h2>خرید بر اساس دسته</h2><div class='categories'>{categoryCards}</div></section>")}\r\n<form class=\"filters\" action=\"/store\" method=\"get\">\r\n    <input type=\"hidden\" name=\"ngsw-bypass\" value=\"true\">\r\n    <label>جست‌وجوی کالا <input type=\"search\" name=\"q\" value=\"{E(q)}\" maxlength=\"150\"></label>\r\n    <label>دسته <select name=\"category\"><option value=\"\">همهٔ دسته‌ها</option>{categoryOptions}</select></label>\r\n    <button>جست‌وجو</button>\r\n</form>\r\n<h2 class=\"section-title\">کالاها</h2>\r\n<section class=\"grid\" aria-label=\"کالاها\">{(rows.Count == 0 ? "<p>کالایی پیدا نشد.</p>" : cards)}</section>\r\n<nav aria-label=\"صفحه‌های کاتالوگ\">{Pager(page - 1, "قبلی", page > 1)} {Pager(page + 1, "بعدی", rows.Count > PageSize)}</nav>";
        // Any search, category or page other than 1 marks the page as filtered, which makes Html
        // emit noindex instead of canonical tags.
        return Html(site, site.Name, site.Name, site.Url, body, q is not null || category is not null || page != 1);
    }
    /// <summary>
    /// Product detail page; the route accepts only ids of 1 or more.
    /// </summary>
    [HttpGet("product/{id:int:min(1)}")]
    public async Task<IActionResult> Product(int id, CancellationToken ct) {
        if (Site() is not { } site) return NotFound();
        // The category title is projected as null when the category is missing or inactive, and E
        // renders null as empty text.
        var product = await Products(site).Where(p => p.Id == id).Select(p => new { p.Name, p.Price, p.Description, p.ImageUpdatedAtUtc, Category = p.Category == null || !p.Category.IsActive ? null : p.Category.Title }).SingleOrDefaultAsync(ct);
        // Ids outside the site's visible products answer 404, the same as unknown ids.
        if (product is null) return NotFound();
        string image = Picture(id, product.Name, false, true, IsPreview(site) && product.ImageUpdatedAtUtc is not null);
        // The full-size link is rendered only when Picture produced an image tag.
        string imageLink = image.Length == 0 ? "" : $"<a class='product-photo' href='{E(Link($"/image/{id}"))}' aria-label='{E("نمایش عکس کامل " + product.Name)}'>{image}<span>نمایش عکس کامل</span></a>";
        string body = $"<p><a class=\"details\" href=\"{E(Link(""))}\"><span aria-hidden=\"true\">→</span> همهٔ کالاها</a></p>\r\n<article class=\"product {(imageLink.Length > 0 ? "with-image" : "")}\">\r\n{imageLink}\r\n<div><p class=\"muted\">{E(product.Category)}</p><h2>{E(product.Name)}</h2>\r\n<p class=\"price\">{Price(product.Price)}</p><p class=\"description\">{E(product.Description)}</p>{AddToCart(site, id)}</div>\r\n</article>";
        // The meta description falls back to the product name when the product has no description.
        return Html(site, product.Name, product.Description ?? product.Name, $"{site.Url}/product/{id}", body);
    }
    /// <summary>
    /// Id 0 is the site's own logo image, which Html places in the header through Picture(0, ...);
    /// it skips the product check.
    /// </summary>
    [HttpGet("image/{id:int:min(0)}")]
    public async Task<IActionResult> Image(int id, CancellationToken ct) {
        // Any other id must be a product the site currently shows, so hidden products' images are
        // not served.
        if (Site() is not { } site || (id != 0 && !await Products(site).AnyAsync(p => p.Id == id, ct)))
            return NotFound();
        var configured = await ServeImage(settings.ImagePath(Shop, id, false), ct);
        // A missing file falls back to the database catalog image only in preview and only for
        // products; publicly, images come from files alone.
        return configured is NotFoundResult && id != 0 && IsPreview(site)
            ? await ServeCatalogImage(CatalogImageOwner.Product, id, ct) : configured;
    }
    [HttpGet("category-image/{id:int:min(1)}")]
    public async Task<IActionResult> CategoryImage(int id, CancellationToken ct) {
        // A category image is served only while the category is active and at least one visible
        // product belongs to it.
        if (Site() is not { } site || !await Products(site).AnyAsync(p => p.CategoryId == id && p.Category != null && p.Category.IsActive, ct)) return NotFound();
        var configured = await ServeImage(settings.ImagePath(Shop, id, true), ct);
        // As with products, the database fallback is used only in preview.
        return configured is NotFoundResult && IsPreview(site)
            ? await ServeCatalogImage(CatalogImageOwner.Category, id, ct) : configured;
    }

    /// <summary>
    /// Loads a product or category image stored in the database, matching owner type by integer
    /// value and owner id.
    /// </summary>
    async Task<IActionResult> ServeCatalogImage(CatalogImageOwner owner, int id, CancellationToken ct) {
        // The size limit is part of the query, so oversized blobs are never loaded;
        // SingleOrDefault returns null when no row matches.
        var data = await Db.CatalogImages.AsNoTracking()
            .Where(image => (int)image.OwnerType == (int)owner && image.OwnerId == id
                && image.Data.Length <= ImageRules.MaxBytes).Select(image => image.Data)
            .SingleOrDefaultAsync(ct);
        // The bytes are served only when ImageRules.ContentType yields a content type for them;
        // otherwise the result is 404.
        return data is not null && ImageRules.ContentType(data) is { } contentType
            ? File(data, contentType)
            : NotFound();
    }

    /// <summary>
    /// Serves an image file from the path chosen by settings, and answers 404 for any problem.
    /// </summary>
    async Task<IActionResult> ServeImage(string? path, CancellationToken ct) {
        if (path is null) return NotFound();
        try {
            // File.OpenRead throws FileNotFoundException or DirectoryNotFoundException for missing
            // paths; both derive from IOException and are caught below.
            await using var stream = System.IO.File.OpenRead(path);
            // Empty files and files larger than ImageRules.MaxBytes answer 404 before any read.
            if (stream.Length is <= 0 or > ImageRules.MaxBytes) return NotFound();
            // The length check just above bounds this cast to int.
            var bytes = new byte[(int)stream.Length];
            // ReadExactlyAsync fills the whole buffer or throws, and an end-of-stream failure is
            // also an IOException.
            await stream.ReadExactlyAsync(bytes, ct);
            return ImageRules.ContentType(bytes) is { } contentType ? File(bytes, contentType) : NotFound();
        } catch (IOException) { return NotFound(); }
    }

    /// <summary>
    /// Web app manifest for public sites only. Its start URL and scope are /store, and it lists the
    /// two embedded icons.
    /// </summary>
    [HttpGet("manifest.webmanifest")]
    public IActionResult Manifest() => PublicSite() is { } site
        ? new JsonResult(new {
            id="/store", name=site.Name, short_name=site.Name, lang="fa", dir="rtl",
            start_url="/store", scope="/store", display="standalone",
            theme_color="#16433a", background_color="#f6f8f7",
            icons=new[] { 192, 512 }.Select(size => new {
                src=$"/store/icon/{size}.png", sizes=$"{size}x{size}",
                type="image/png", purpose="any maskable"}) }) { ContentType = "application/manifest+json" }
        : NotFound();

    /// <summary>
    /// Only sizes 192 and 512 exist as embedded resources. Site() is used here, so preview pages
    /// also get their favicon.
    /// </summary>
    [HttpGet("icon/{size:int}.png")]
    public IActionResult Icon(int size) =>
        size is 192 or 512 && Site() is not null &&
        typeof(StorefrontController).Assembly.GetManifestResourceStream(
            $"ElsaNix.Web.API.Platform.storefront-{size}.png") is { } icon
            ? File(icon, "image/png") : NotFound();

    /// <summary>
    /// Registers the worker with /store as its scope and silently ignores registration failures.
    /// </summary>
    [HttpGet("register.js")]
    public IActionResult RegisterWorker() => PublicSite() is null ? NotFound() :
        Content("if ('serviceWorker' in navigator) navigator.serviceWorker.register('/store/worker.js', { scope: '/store' }).catch(() => {});", "text/javascript");

    /// <summary>
    /// Service worker for public sites. It activates at once and, when the network fails, answers
    /// same-origin GET page navigations under /store with an offline page.
    /// </summary>
    [HttpGet("worker.js")]
    public IActionResult Worker() {
        if (PublicSite() is null) return NotFound();
        // This header lets the worker control the /store scope even though the script lives at
        // /store/worker.js.
        Response.Headers["Service-Worker-Allowed"] = "/store";
        Response.Headers.ContentSecurityPolicy = "default-src 'none'; connect-src 'self'";
        // skipWaiting and clients.claim let a new worker take over open pages at once. Requests
        // that are not navigations, other origins, non-GET requests and paths outside /store are
        // left to the browser.
        return Content("""
            self.addEventListener('install', () => self.skipWaiting());
            self.addEventListener('activate', event => event.waitUntil(self.clients.claim()));
            self.addEventListener('fetch', event => {
                const url = new URL(event.request.url);
                if (event.request.mode !== 'navigate' || url.origin !== self.location.origin ||
                    event.request.method !== 'GET' ||
                    !(url.pathname === '/store' || url.pathname.startsWith('/store/'))) return;
                event.respondWith(fetch(event.request).catch(() => new Response(
                    '<!doctype html><html lang="fa" dir="rtl"><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>ویترین فروشگاه</title><p>اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.</p><a href="/store">تلاش دوباره</a></html>',
                    {status: 503, headers: {'Content-Type': 'text/html; charset=utf-8', 'Cache-Control': 'no-store'}})));
            });
            """, "text/javascript");
    }
    /// <summary>
    /// Tests on every call whether the configured image file exists on disk; a null path means no
    /// image.
    /// </summary>
    bool HasImage(int id, bool category = false) => settings.ImagePath(Shop, id, category) is { } path && System.IO.File.Exists(path);
    /// <summary>
    /// Returns an img tag pointing at the image or category-image route, or an empty string, and
    /// callers test for the empty string. catalogImage forces the tag when the caller knows a
    /// database image exists.
    /// </summary>
    string Picture(int id, string name, bool category = false, bool eager = false, bool catalogImage = false) => HasImage(id, category) || catalogImage
        ? $"<img src='{E(Link($"/{(category ? "category-image" : "image")}/{id}"))}' alt='{E(name)}' loading='{(eager ? "eager" : "lazy")}'>"
        : "";
    /// <summary>
    /// Formats as a whole number with fa-IR grouping and appends the currency word; for example
    /// 1250000 prints with group separators and no decimals.
    /// </summary>
    static string Price(decimal price) => price.ToString("N0", CultureInfo.GetCultureInfo("fa-IR")) + " ریال";
    /// <summary>
    /// HTML-encodes text for attributes and content, and turns null into an empty string.
    /// </summary>
    static string E(string? text) => HtmlEncoder.Default.Encode(text ?? "");
    /// <summary>
    /// Wraps a page body in the shared layout and sets the robots headers and the
    /// Content-Security-Policy for the response.
    /// </summary>
    IActionResult Html(StorefrontSite site, string title, string description, string canonical, string body, bool filtered = false, bool gatewayForm = false) {
        bool preview = IsPreview(site);
        // Preview and filtered pages get a noindex meta tag; other pages get canonical and Open
        // Graph tags from the canonical URL and title.
        string robots = preview || filtered ? "<meta name='robots' content='noindex,nofollow'>" : $"<link rel='canonical' href='{E(canonical)}'><meta property='og:title' content='{E(title)}'><meta property='og:url' content='{E(canonical)}'>";
        if (preview || filtered) Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        // form-action also covers redirects after a form submit. The pay form's redirect to the
        // gateway therefore needs the gateway hosts, but only on pages that show that form; a
        // Payments:Zarinpal:BaseUrl stands in for both.
        string formAction = gatewayForm ? " https://payment.zarinpal.com https://sandbox.zarinpal.com"
            + (services.GetRequiredService<IConfiguration>()["Payments:Zarinpal:BaseUrl"] is { Length: > 0 } gatewayBase ? " " + gatewayBase : "") : "";
        // Inline styles need 'unsafe-inline', while scripts are limited to same-origin files such
        // as register.js. form-action is 'self' unless gatewayForm added the gateway hosts.
        Response.Headers.ContentSecurityPolicy = "default-src 'none'; img-src 'self'; style-src 'unsafe-inline'; script-src 'self'; manifest-src 'self'; worker-src 'self'; form-action 'self'" + formAction + "; base-uri 'none'; frame-ancestors 'none'";
        // The $$ raw string keeps the single braces of the CSS literal, and values go in through
        // double braces. Preview pages omit the manifest and worker registration, and the footer
        // is left out when all four policy texts are blank.
        return Content($$"""
            <!doctype html><html lang="fa" dir="rtl"><head><meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta name="description" content="{{E(description)}}"><meta name="theme-color" content="#16433a">
            <title>{{E(title)}}</title>{{robots}}
            <link rel="icon" type="image/png" href="{{E(Link("/icon/192.png"))}}">
            <link rel="apple-touch-icon" href="{{E(Link("/icon/192.png"))}}">
            {{(preview ? "" : "<link rel='manifest' href='/store/manifest.webmanifest'><script src='/store/register.js' defer></script>")}}
            <style>
            *{box-sizing:border-box}
            body{--ink:#173a32;--accent:#176450;--line:#dbe6df;--muted:#4e665e;margin:0;background:#f5f7f3;color:var(--ink);font:1rem/1.75 system-ui,Tahoma,sans-serif}
            header,main,footer{width:min(70rem,calc(100% - 2rem));margin-inline:auto}
            header{margin-block:1rem 1.5rem;padding:clamp(1rem,4vw,2.6rem);background:radial-gradient(ellipse at top left,#347862,transparent 70%),#143f34;color:#fff;border-radius:1.4rem}
            .brand{display:flex;align-items:center;gap:.85rem}header a{color:inherit}header img{width:3.5rem;height:3.5rem;object-fit:contain;background:white;border-radius:.8rem}
            .brand a,.catalog-card a{text-decoration:none}h1,h2,p{margin:.25em 0;overflow-wrap:anywhere}
            h1{font-size:clamp(1.4rem,4vw,2.25rem)}h2{font-size:1.15rem}a{color:var(--accent)}
            header form{display:inline-block;margin:.4rem .7rem 0 0}header form button{background:transparent;border:1px solid #a7c9bc}
            form,.grid{display:grid;gap:1rem;margin:1rem 0}form{grid-template-columns:repeat(auto-fit,minmax(min(100%,12rem),1fr));align-items:end}
            label{display:grid;gap:.35rem;font-weight:600}
            input,select,button,.action{font:inherit;width:100%;min-height:2.8rem;padding:.55rem .85rem;border:1px solid #8ba59a;border-radius:.7rem;background:white;color:inherit}
            button,.action{background:var(--accent);border-color:transparent;color:white;font-weight:700;cursor:pointer}button:hover,.action:hover{background:#104837}
            :focus-visible{outline:3px solid #bb7e2d;outline-offset:4px}
            .action{display:inline-block;width:auto;text-decoration:none}.grid{grid-template-columns:repeat(auto-fill,minmax(min(100%,15rem),1fr))}
            .categories{display:flex;gap:.75rem;overflow-x:auto;padding:.4rem .25rem .8rem}
            .category-card{display:grid;align-content:center;justify-items:center;gap:.45rem;flex:0 0 8rem;min-height:4rem;padding:.65rem;text-align:center;text-decoration:none;border:1px solid var(--line);border-radius:.9rem;background:white;font-weight:700}
            .category-card:hover{border-color:var(--accent)}.category-card img{width:100%;height:5rem;border-radius:.55rem;object-fit:cover;background:#edf3ee}
            article,footer,.summary,.filters{background:white;border:1px solid var(--line);border-radius:1rem;padding:1rem}
            .catalog-card{padding:0;overflow:hidden;transition:box-shadow .18s ease,transform .18s ease}
            .catalog-card:hover{transform:translateY(-3px);box-shadow:0 12px 30px #163f341a}
            .catalog-card a{display:block;height:100%;color:inherit}.catalog-card a:focus-visible{outline-offset:-4px}
            .card-copy{padding:1rem}.details{color:var(--accent);font-size:.9rem;font-weight:700}.price{font-size:1.1rem;color:#125c49;font-weight:800}
            article img{display:block;width:100%;aspect-ratio:1;object-fit:contain;background:#edf3ee}
            .product{padding:clamp(1rem,4vw,2.5rem);margin-block:1rem}.product.with-image{display:grid;grid-template-columns:minmax(0,3fr) minmax(0,2fr);gap:clamp(1rem,5vw,3rem);align-items:center}
            .product img{border-radius:1rem}.product h2,.checkout-title{font-size:clamp(1.5rem,4vw,2rem)}.description{white-space:pre-wrap}.muted{color:var(--muted)}
            .product-photo{position:relative;display:block;border-radius:1rem}.product-photo span{position:absolute;inset:auto .7rem .7rem auto;background:white;color:var(--accent);padding:.35rem .65rem;border-radius:.5rem;font-size:.85rem;font-weight:700}
            .checkout{display:grid;grid-template-columns:minmax(0,1fr) minmax(16rem,24rem);gap:1rem;margin:1rem 0;align-items:start}
            .basket-lines{display:grid;gap:.75rem}.basket-lines form{margin-bottom:0}.summary{padding:1.35rem}.summary form{margin-bottom:0}.summary dl div{display:flex;justify-content:space-between;gap:1rem;padding:.5rem 0;border-bottom:1px solid var(--line)}
            .summary dd{margin:0}.summary .price{padding-top:.75rem}.notice{padding:.7rem 1rem;background:#fff4df;border-radius:.65rem}.receipt{padding:clamp(1rem,4vw,2.5rem);margin-block:1rem}
            footer{margin-block:1.5rem;padding:1.3rem}footer dl{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,12rem),1fr));gap:1rem;margin:0}dt{font-weight:bold}dd{margin:0;white-space:pre-wrap;overflow-wrap:anywhere}
            nav{display:flex;gap:1rem}
            @media(max-width:42rem){.checkout,.product.with-image{grid-template-columns:1fr}header{margin-top:.65rem}.grid{grid-template-columns:repeat(auto-fill,minmax(min(100%,10rem),1fr));gap:.75rem} }
            body{--ink:#192b2b;--accent:#126457;--line:#dce6df;background:#f7f8f4}
            header{padding:clamp(1.25rem,5vw,3.7rem);background:radial-gradient(ellipse at top left,#347d68,transparent 75%),linear-gradient(135deg,#10453e,#102e2d);border-radius:1.65rem;box-shadow:0 18px 36px #143f3422}
            .brand h1{font-size:clamp(1.55rem,5vw,3rem)}
            .section-title,.category-section h2{font-size:clamp(1.25rem,3vw,1.6rem);margin-block:1.5rem .55rem}
            .catalog-card{box-shadow:0 4px 14px #143f340b}
            .catalog-card img{aspect-ratio:1.18;padding:.55rem;background:linear-gradient(145deg,#f8faf7,#e7f0e8)}
            .card-copy .details{display:flex;justify-content:space-between;border-top:1px solid var(--line);margin-top:.75rem;padding-top:.55rem}
            .filters{box-shadow:0 6px 20px #143f3409}
            .summary,.receipt{border-top:4px solid var(--accent)}
            .order-steps{list-style:none;display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,8rem),1fr));gap:.5rem;padding:0;margin:1rem 0}
            .order-steps li{display:flex;gap:.4rem;align-items:center;padding:.6rem .7rem;background:#f4f6f2;border:1px solid var(--line);border-radius:.65rem}
            .order-steps [aria-current=step]{background:var(--accent);color:white;font-weight:700}
            .order-steps .complete{background:#e0f0e7;color:#175b48}
            footer{background:#eaf1e9}
            @media(prefers-reduced-motion:reduce){.catalog-card{transition:none}.catalog-card:hover{transform:none} }
            </style></head><body>
            <header><div class="brand">{{Picture(0, site.Name)}}<h1><a href="{{E(Link(""))}}">{{E(site.Name)}}</a></h1></div>
            {{PreviewBanner(site, preview)}}</header>
            <main>{{body}}</main>
            {{(new[] { site.Contact, site.Shipping, site.Returns, site.Complaints }.All(string.IsNullOrWhiteSpace) ? "" : $"<footer><dl><div><dt>تماس با فروشنده</dt><dd>{E(site.Contact)}</dd></div><div><dt>ارسال</dt><dd>{E(site.Shipping)}</dd></div><div><dt>مرجوعی</dt><dd>{E(site.Returns)}</dd></div><div><dt>پیگیری شکایت</dt><dd>{E(site.Complaints)}</dd></div></dl></footer>")}}
            </body></html>
            """, "text/html; charset=utf-8");
    }
    /// <summary>
    /// Returns the charge for a delivery method, or null when the site does not offer it. Pickup is
    /// always 0. Courier and fixed-rate charges count only when they are set and between 0 and
    /// 100,000,000.
    /// </summary>
    static decimal? DeliveryCharge(StorefrontSite site, OnlineOrderDelivery delivery) => delivery switch {
        OnlineOrderDelivery.Pickup => 0,
        OnlineOrderDelivery.Courier when site.OrderPilotCourierCharge is >= 0 and <= 100_000_000
            => site.OrderPilotCourierCharge,
        OnlineOrderDelivery.FixedRate when site.OrderPilotFixedDeliveryCharge is >= 0 and <= 100_000_000
            => site.OrderPilotFixedDeliveryCharge,
        _ => null
    };
    /// <summary>
    /// Anything that is not Courier or FixedRate, Pickup included, is shown as pickup.
    /// </summary>
    static string DeliveryName(OnlineOrderDelivery delivery) => delivery switch {
        OnlineOrderDelivery.Courier => "پیک",
        OnlineOrderDelivery.FixedRate => "ارسال با نرخ ثابت",
        _ => "تحویل حضوری"
    };
    /// <summary>
    /// A published site accepts orders only once public orders are approved and it has either
    /// manual payment instructions with approval or a gateway configured for this shop. An
    /// unpublished site accepts them only in preview, with the order pilot enabled and a branch id
    /// above zero.
    /// </summary>
    bool CanOrder(StorefrontSite site) => site.Published
        ? settings.PublicOrdersApproved(site) &&
          (site.OrderPilotManualPaymentApproved &&
           !string.IsNullOrWhiteSpace(site.OrderPilotPaymentInstructions) ||
           services.GetService<StorefrontGateway>()?.For(Shop, site) is not null)
        : IsPreview(site) && settings.OrderPilotEnabled(Shop) && site.OrderPilotBranchId > 0;
    /// <summary>
    /// Decides whether the status page may offer payment: approval for published sites and the
    /// pilot flag for unpublished ones.
    /// </summary>
    bool PaymentsOpen(StorefrontSite site) => site.Published
        ? settings.PublicOrdersApproved(site)
        : settings.OrderPilotEnabled(Shop);
    /// <summary>
    /// The site used by the cart and order actions; when CanOrder fails they answer 404.
    /// </summary>
    StorefrontSite? OrderSite() => ConfiguredSite() is { } site && CanOrder(site) ? site : null;
    /// <summary>
    /// Root protector for the cart cookie and its child purposes. Including Shop and CaseId means
    /// data protected for one shop or case fails to unprotect under another.
    /// </summary>
    IDataProtector CartProtector(StorefrontSite site) => services
        .GetRequiredService<IDataProtectionProvider>()
        .CreateProtector("Storefront.PilotCart", Shop, site.CaseId);
    /// <summary>
    /// The status link carries the order id protected under the OrderStatus child purpose, so only
    /// whoever received the link can open the order page.
    /// </summary>
    string StatusLink(StorefrontSite site, Guid id) => Link($"/orders/{id:D}",
        ("key", CartProtector(site).CreateProtector("OrderStatus").Protect(id.ToString("D"))));
    /// <summary>
    /// Returns the site only when the key unprotects to exactly this order id. A missing key, a key
    /// over 350 characters or a failed unprotect all give null.
    /// </summary>
    StorefrontSite? StatusSite(Guid id, string? key) {
        if (ConfiguredSite() is not { } site || key is not { Length: > 0 and <= 350 }) return null;
        try { return CartProtector(site).CreateProtector("OrderStatus").Unprotect(key) == id.ToString("D") ? site : null; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
    /// <summary>
    /// Reads the cart from its protected cookie, or starts an empty cart with a new id.
    /// </summary>
    PilotCart ReadCart(StorefrontSite site) {
        string? protectedCart = Request.Cookies[CartCookie];
        // Cookies over 3,500 characters are not unprotected at all, and tampered or unreadable
        // values fall through to a fresh cart instead of an error.
        if (protectedCart is not null && protectedCart.Length <= 3_500) {
            try { return JsonSerializer.Deserialize<PilotCart>(CartProtector(site).Unprotect(protectedCart))!; }
            catch (System.Security.Cryptography.CryptographicException) { }
            catch (JsonException) { }
        }
        return new(Guid.NewGuid(), new());
    }
    /// <summary>
    /// Creates the antiforgery tokens, setting the cookie as a side effect, and returns the hidden
    /// field that the POST actions with ValidateAntiForgeryToken check.
    /// </summary>
    string FormToken() {
        var tokens = services.GetRequiredService<IAntiforgery>().GetAndStoreTokens(HttpContext);
        return $"<input type='hidden' name='{E(tokens.FormFieldName)}' value='{E(tokens.RequestToken)}'>";
    }
    /// <summary>
    /// Header controls: a cart link when ordering is allowed and, in preview, a notice and a form
    /// posting to review/exit.
    /// </summary>
    string PreviewBanner(StorefrontSite site, bool preview) {
        if (!preview) return CanOrder(site) ? "<a class='action' href='" + E(Link("/cart")) + "'>سبد خرید</a>" : "";
        var order = CanOrder(site) ? "<p>آزمون خصوصی درخواست خرید</p><a class='action' href='" + E(Link("/cart")) + "'>سبد خرید آزمایشی</a>" : "<p>پیش‌نمایش ویترین · ثبت سفارش غیرفعال است</p>";
        return order + "<form method='post' action='/store/review/exit'><button>خروج از پیش‌نمایش</button></form>";
    }
    /// <summary>
    /// Renders the add-to-cart form only when the site accepts orders, with the quantity limited to
    /// 1 through MaxQuantity in the browser.
    /// </summary>
    string AddToCart(StorefrontSite site, int id) => CanOrder(site)
        ? $"""
            <form method="post" action="{E(Link("/cart"))}">
                {FormToken()}<input type="hidden" name="productId" value="{id}">
                <label>تعداد <input name="quantity" type="number" min="1" max="{MaxQuantity}" value="1" required></label>
                <button>افزودن به سبد</button>
            </form>
            """ : "";
    /// <summary>
    /// Adds, changes or removes one cart line and writes the cart back to its protected cookie.
    /// </summary>
    [HttpPost("cart"), ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateCart([FromForm] int productId, [FromForm] int quantity, CancellationToken ct) {
        if (OrderSite() is not { } site) return NotFound();
        // Quantity 0 means remove; negative quantities, quantities above MaxQuantity and product
        // ids below 1 are rejected.
        if (!ModelState.IsValid || productId < 1 || quantity is < 0 or > MaxQuantity) return BadRequest();
        var cart = ReadCart(site);
        if (quantity == 0) cart.Quantities.Remove(productId);
        else {
            // The product must be visible on this site only when it is added or changed; removal
            // always works, so lines for withdrawn products can be cleared.
            if (!await Products(site).AnyAsync(p => p.Id == productId, ct)) return NotFound();
            // With 20 distinct lines a 21st product is refused and the cart is shown with a
            // notice, without writing the cookie. Changing an existing line is still allowed.
            if (cart.Quantities.Count == MaxLines && !cart.Quantities.ContainsKey(productId))
                return await RenderCart(site, cart, $"حداکثر {MaxLines} کالا می‌توانید به سبد اضافه کنید.", ct);
            cart.Quantities[productId] = quantity;
        }
        // Every change gives the cart a new id. The id goes into the quote and becomes the order
        // id, so an older quote no longer matches and a changed cart never maps to an order that
        // already exists.
        cart = cart with { Id = Guid.NewGuid() };
        Response.Cookies.Append(CartCookie, CartProtector(site).Protect(JsonSerializer.Serialize(cart)),
            ReviewCookieOptions());
        // Redirecting after the POST makes a page reload fetch the cart instead of posting again.
        return Redirect(Link("/cart"));
    }
    /// <summary>
    /// Shows the cart, with the delivery method taken from the query string; the method is Pickup
    /// when absent.
    /// </summary>
    [HttpGet("cart")]
    public Task<IActionResult> Cart(CancellationToken ct,
        OnlineOrderDelivery delivery = OnlineOrderDelivery.Pickup) =>
        OrderSite() is not { } site ? Task.FromResult<IActionResult>(NotFound())
        : RenderCart(site, ReadCart(site), "", ct, delivery);
    /// <summary>
    /// Prices the cart against current data and keeps only visible products with a price above
    /// zero, so missing lines show up as a count difference.
    /// </summary>
    async Task<List<OnlineOrderItem>> Quote(StorefrontSite site, PilotCart cart, CancellationToken ct) {
        if (cart.Quantities.Count == 0) return [];
        // The ids come from the cart keys, so the dictionary lookup on each returned product
        // always finds its entry.
        int[] ids = [.. cart.Quantities.Keys];
        // Sorting by id makes the line order, and therefore the quote JSON, the same at render
        // time and at submit time.
        var products = await Products(site).Where(p => ids.Contains(p.Id) && p.Price > 0).OrderBy(p => p.Id)
            .Select(p => new { p.Id, p.Name, p.Price }).ToListAsync(ct);
        return [.. products.Select(p => new OnlineOrderItem(p.Id, p.Name, cart.Quantities[p.Id], p.Price))];
    }
    /// <summary>
    /// Works out the amount payable for the items with the tax and duty percentages of the site's
    /// order branch seller.
    /// </summary>
    async Task<decimal?> Payable(StorefrontSite site, List<OnlineOrderItem> items, CancellationToken ct) {
        var tax = await Db.Set<ElsaNix.Web.Domain.Entities.Org.Branch>()
            .Where(b => b.Id == site.OrderPilotBranchId && b.IsActive && b.Seller.IsActive)
            .Select(b => new { b.Seller.TaxPercent, b.Seller.DutyPercent })
            .SingleOrDefaultAsync(ct);
        // Returns null when the branch is missing or inactive or its seller is inactive; callers
        // then hide checkout or reject the submission.
        if (tax is null) return null;
        int[] ids = [.. items.Select(x => x.ProductId)];
        // Tax-exempt product ids are looked up again here rather than carried in the quoted items.
        List<int> exempt = await Products(site).Where(p => ids.Contains(p.Id) && p.TaxExempt).Select(p => p.Id)
            .ToListAsync(ct);
        // A transient Invoice is built only as input to InvoiceService.ApplyTax, which is relied
        // on to fill Payable; it is never added to the context.
        var invoice = new Invoice {
            TaxPercent = tax.TaxPercent, DutyPercent = tax.DutyPercent,
            TotalPrice = items.Sum(x => x.UnitPrice * x.Quantity),
            Items = [.. items.Select(x => new InvoiceItem {
                ProductId = x.ProductId, LineTotal = x.UnitPrice * x.Quantity })]
        };
        InvoiceService.ApplyTax(invoice, exempt.ToHashSet());
        return invoice.Payable;
    }
    /// <summary>
    /// Renders the cart page: one edit form per line, a delivery choice, the total and a checkout
    /// form carrying the signed quote.
    /// </summary>
    async Task<IActionResult> RenderCart(StorefrontSite site, PilotCart cart, string message, CancellationToken ct,
        OnlineOrderDelivery delivery = OnlineOrderDelivery.Pickup) {
        var items = await Quote(site, cart, ct);
        // A caller's message takes priority; otherwise a count mismatch between cart and quote
        // shows the withdrawn-products notice.
        if (items.Count != cart.Quantities.Count && message.Length == 0) message = "بعضی کالاها دیگر در ویترین موجود نیستند. آن‌ها را از سبد حذف کنید.";
        // One antiforgery field is generated and reused in every form on the page.
        string token = FormToken(), editUrl = E(Link("/cart"));
        string rows = string.Concat(cart.Quantities.Select(line => {
            var product = items.Find(p => p.ProductId == line.Key);
            // Lines for products no longer quoted get a placeholder name, and their input allows
            // only 0, so they can only be removed.
            return $"""
                <article><h2>{E(product?.Name ?? "کالای خارج از ویترین")}</h2>
                <p>تعداد {line.Value} {(product is null ? "" : "· قیمت واحد " + Price(product.UnitPrice))}</p>
                <form method="post" action="{editUrl}">{token}
                <input type="hidden" name="productId" value="{line.Key}">
                <label>تعداد جدید (صفر برای حذف) <input name="quantity" type="number" min="0" max="{(product is null ? 0 : MaxQuantity)}" value="{(product is null ? 0 : line.Value)}" required></label>
                <button>به‌روزرسانی سبد</button></form></article>
                """;
        }));
        // A method the site does not offer, for example a hand-typed delivery value, falls back to
        // Pickup with no charge.
        var charge = DeliveryCharge(site, delivery); if (charge is null) { delivery = OnlineOrderDelivery.Pickup; charge = 0; }
        // Stays null when the cart is empty or Payable is null, because lifted decimal addition
        // keeps null. A payable of 1,000,000 with a courier charge of 50,000 gives 1,050,000.
        decimal? due = items.Count == 0 ? null : await Payable(site, items, ct) + charge;
        // Only methods with a charge are offered; the option value is the enum name, which model
        // binding maps back on the GET.
        string methods = string.Concat(Enum.GetValues<OnlineOrderDelivery>().Where(method => DeliveryCharge(site, method).HasValue)
            .Select(method => $"<option value='{method}'{(delivery == method ? " selected" : "")}>{DeliveryName(method)} · {Price(DeliveryCharge(site, method)!.Value)}</option>"));
        // Address and phone fields are needed only for courier and fixed-rate delivery.
        string delivery_form = delivery == OnlineOrderDelivery.Pickup ? "" : "<label>نشانی تحویل <input name='address' autocomplete='street-address' maxlength='500' required></label><label>شماره تماس <input name='phone' type='tel' autocomplete='tel' maxlength='20' required></label>";
        string title = site.Published ? "سبد خرید" : "سبد خرید آزمایشی", submit = site.Published ? "ثبت درخواست خرید" : "ثبت درخواست آزمایشی";
        // The summary and checkout form are left out while the total is unknown or any cart line
        // is withdrawn, so ordering waits until those lines are removed.
        var summary = due is null || items.Count != cart.Quantities.Count ? "" : $"""
            <aside class="summary"><h2>خلاصهٔ درخواست</h2>
            <form method="get" action="/store/cart">
            <input type="hidden" name="ngsw-bypass" value="true">
            <label>روش تحویل <select name="delivery">{methods}</select></label><button>محاسبهٔ هزینه</button></form>
            <dl><div><dt>روش انتخاب‌شده</dt><dd>{DeliveryName(delivery)}</dd></div><div><dt>هزینهٔ تحویل</dt><dd>{Price(charge!.Value)}</dd></div>
            <div class="price"><dt>جمع</dt><dd>{Price(due.Value)}</dd></div></dl>
            <form method="post" action="{E(Link("/orders"))}">{token}
            <input type="hidden" name="quote" value="{E(ProtectQuote(site, cart, items, due.Value, delivery, charge.Value))}">
            {delivery_form}
            <button>{submit}</button></form></aside>
            """;
        // The notice is encoded and uses role=status so assistive technology announces it.
        string notice = message.Length == 0 ? "" : $"<p class='notice' role='status'>{E(message)}</p>";
        string body = rows.Length == 0 ? $"<article class='receipt'><h2>سبد خالی است</h2><a class='action' href='{E(Link(""))}'>مشاهدهٔ کالاها</a></article>" : $"<div class='checkout'><section class='basket-lines' aria-label='کالاهای سبد'>{rows}</section>{summary}</div>";
        string content = $"<p><a class='details' href='{E(Link(""))}'>← ادامهٔ خرید</a></p><h2 class='checkout-title'>{title}</h2>{notice}{body}";
        // Cart pages are always treated as filtered, so they are marked noindex.
        return Html(site, title, "", site.Url, content, true);
    }
    /// <summary>
    /// Signs the quote under the Quote child purpose so SubmitOrder can trust the cart id and
    /// delivery read back from the form.
    /// </summary>
    string ProtectQuote(StorefrontSite site, PilotCart cart, List<OnlineOrderItem> items, decimal total,
        OnlineOrderDelivery delivery, decimal charge) =>
        CartProtector(site).CreateProtector("Quote").Protect(QuoteContents(site, cart, items, total, delivery, charge));
    /// <summary>
    /// Produces the exact JSON that SubmitOrder compares with the unprotected quote. Any change to
    /// cart id, branch, total, delivery, charge or any line's id, quantity or unit price changes
    /// the string.
    /// </summary>
    static string QuoteContents(StorefrontSite site, PilotCart cart, List<OnlineOrderItem> items, decimal total,
        OnlineOrderDelivery delivery, decimal charge) => JsonSerializer.Serialize(new {
            cart.Id, site.OrderPilotBranchId, Total = total, Delivery = delivery, Charge = charge,
            Lines = items.Select(x => new { x.ProductId, x.Quantity, x.UnitPrice }) });
    /// <summary>
    /// Turns a signed quote into a stored order request and reserves stock; the action is rate
    /// limited with the StorefrontOrderPilot policy.
    /// </summary>
    [HttpPost("orders"), ValidateAntiForgeryToken, EnableRateLimiting("StorefrontOrderPilot")]
    public async Task<IActionResult> SubmitOrder([FromForm] string quote, CancellationToken ct,
        [FromForm] string? address = null, [FromForm] string? phone = null) {
        if (OrderSite() is not { } site) return NotFound();
        // The form value is length-limited before unprotecting it.
        if (quote is not { Length: > 0 and <= 5_000 }) return BadRequest();
        string acceptedQuote; Guid id; OnlineOrderDelivery delivery;
        try {
            // Only the cart id and delivery are read from the quote; everything else is recomputed
            // and compared as a whole.
            acceptedQuote = CartProtector(site).CreateProtector("Quote").Unprotect(quote);
            using var quoted = JsonDocument.Parse(acceptedQuote);
            id = quoted.RootElement.GetProperty("Id").GetGuid();
            // The delivery was serialized as a number by QuoteContents's default serializer
            // settings, so it is read back as Int32.
            delivery = (OnlineOrderDelivery)quoted.RootElement.GetProperty("Delivery").GetInt32();
        } catch (System.Security.Cryptography.CryptographicException) { return BadRequest(); }
        catch (JsonException) { return BadRequest(); }
        catch (KeyNotFoundException) { return BadRequest(); }
        // A query kept for reuse: before insert it detects a submission already stored, and after
        // a failed save it detects one stored by a concurrent request.
        var existing = Db.Set<OnlineOrderRequest>().Where(x => x.Id == id && x.CaseId == site.CaseId);
        // Resubmitting the same quote goes to the order that already exists instead of creating a
        // second one.
        if (await existing.AnyAsync(ct)) return Redirect(StatusLink(site, id));
        var cart = ReadCart(site); var items = await Quote(site, cart, ct);
        // The charge and total are recomputed from current settings, prices and taxes rather than
        // taken from the quote.
        decimal? charge = DeliveryCharge(site, delivery), due = charge is null || items.Count == 0 ? null : await Payable(site, items, ct) + charge;
        // The recomputed contents must equal the signed ones character for character. Otherwise
        // the cart is shown again with the new amount and the buyer must submit the fresh quote.
        if (due is null || items.Count != cart.Quantities.Count || acceptedQuote != QuoteContents(site, cart, items, due.Value, delivery, charge!.Value)) return await RenderCart(site, cart, "سبد یا هزینه‌ها تغییر کرده‌اند. مبلغ جدید را بررسی کنید.", ct, delivery);
        address = address?.Trim(); phone = phone?.Trim();
        // For courier and fixed-rate delivery the address must be 1 to 500 characters and the
        // phone 7 to 20 characters of digits, spaces, plus or minus signs, checked after trimming.
        if (delivery != OnlineOrderDelivery.Pickup && (address is not { Length: > 0 and <= 500 } || phone is not { Length: >= 7 and <= 20 } || !phone.All(c => char.IsDigit(c) || c is ' ' or '+' or '-')))
            return await RenderCart(site, cart, "نشانی و شمارهٔ تماس معتبر وارد کنید.", ct, delivery);
        // The id is the cart id, which equals the quoted id because the quote comparison passed.
        // Address and phone are stored only for delivered orders, and the history starts with one
        // Requested event.
        Db.Set<OnlineOrderRequest>().Add(new OnlineOrderRequest {
            Id = cart.Id, CaseId = site.CaseId, BranchId = site.OrderPilotBranchId,
            CreatedUtc = DateTimeOffset.UtcNow, Total = due.Value, Delivery = delivery,
            DeliveryCharge = charge.Value,
            DeliveryAddress = delivery == OnlineOrderDelivery.Pickup ? null : address, BuyerPhone = delivery == OnlineOrderDelivery.Pickup ? null : phone,
            ItemsJson = JsonSerializer.Serialize(items),
            HistoryJson = JsonSerializer.Serialize(new[] {
                new OnlineOrderEvent(OnlineOrderStatus.Requested, DateTimeOffset.UtcNow) })
        });
        // Two concurrent submits of the same cart insert the same primary key. If the row exists
        // after the failure, the other request already stored the order and this one carries on to
        // the status page. Otherwise the error is rethrown.
        // The request that stored the order reserves its stock for the payment time; with stock
        // short the order stays Requested.
        try {
            await Db.SaveChangesAsync(ct);
            // The reservation transition runs only after the insert has committed, because it acts
            // on the stored row.
            await services.GetRequiredService<OnlineOrderWorkflow>().Transition(id, site.CaseId, new RequestScopeModel(),
                OnlineOrderStatus.Reserved, "storefront", null, null, ct);
        }
        catch (DbUpdateException) { if (!await existing.AnyAsync(ct)) throw; }
        // Deleting the cart cookie means the next visit starts an empty cart with a new id.
        Response.Cookies.Delete(CartCookie, ReviewCookieOptions());
        return Redirect(StatusLink(site, id));
    }
    /// <summary>
    /// Order status page, reachable only through the keyed link from StatusLink.
    /// </summary>
    [HttpGet("orders/{id:guid}")]
    public async Task<IActionResult> OrderStatus(Guid id, CancellationToken ct, string? key = null) {
        // A missing or wrong key answers 404, the same as an unknown order.
        if (StatusSite(id, key) is not { } site) return NotFound();
        var request = await Db.Set<OnlineOrderRequest>().AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.CaseId == site.CaseId, ct);
        if (request is null) return NotFound();
        // Statuses not listed, Requested included, show the request-recorded message.
        string message = request.Status switch {
            OnlineOrderStatus.Reserved => "موجودی برای این درخواست رزرو شد",
            OnlineOrderStatus.Paid => "وصول پرداخت تأیید شد",
            OnlineOrderStatus.Shipped => "درخواست ارسال شد",
            OnlineOrderStatus.Delivered => "درخواست تحویل شد",
            OnlineOrderStatus.Cancelled => "درخواست لغو شد",
            OnlineOrderStatus.Expired => "مهلت رزرو به پایان رسید",
            OnlineOrderStatus.Refunded => "بازپرداخت ثبت شد",
            _ => "درخواست خرید ثبت شد"
        };
        // -1 covers cancelled, expired and refunded orders, which show no step list. Delivered
        // shares the last step with delivering.
        int progress = request.Status switch { OnlineOrderStatus.Requested => 0,
            OnlineOrderStatus.Reserved => 1, OnlineOrderStatus.Paid => 2,
            OnlineOrderStatus.Shipped or OnlineOrderStatus.Delivered => 3, _ => -1 };
        // Four steps whose last label depends on the delivery method.
        var steps = new[] { "ثبت درخواست", "رزرو موجودی", "پرداخت", request.Delivery == OnlineOrderDelivery.Pickup ? "تحویل حضوری" : "ارسال و تحویل" };
        // For Paid (progress 2) the first two steps are marked complete with a check, the third
        // has aria-current=step and the fourth stays open.
        string progressHtml = progress < 0 ? "" : "<ol class='order-steps' aria-label='مراحل سفارش'>" + string.Concat(steps.Select((step, index) => $"<li{(index == progress ? " aria-current='step'" : index < progress ? " class='complete'" : "")}><span aria-hidden='true'>{(index < progress ? "✓" : "○")}</span>{step}</li>")) + "</ol>";
        // The datetime attribute keeps the stored instant in round-trip format, while the visible
        // time uses a fixed +03:30 offset.
        string expires = request.ExpiresUtc is { } limit ? $"<p>مهلت رزرو <time datetime='{limit:O}'>{limit.ToOffset(TimeSpan.FromMinutes(210)):HH:mm} به وقت ایران</time></p>" : "";
        string tracking = request.TrackingCode is { Length: > 0 } code ? "<p>کد رهگیری <bdi>" + E(code) + "</bdi></p>" : "";
        // Payment is offered only for a Reserved order whose expiry is still ahead; a null
        // ExpiresUtc makes the lifted comparison false.
        bool payable = PaymentsOpen(site) && request.Status == OnlineOrderStatus.Reserved && request.ExpiresUtc > DateTimeOffset.UtcNow;
        // Manual payment instructions show when the site has them approved.
        string pay = payable && site.OrderPilotManualPaymentApproved &&
                     !string.IsNullOrWhiteSpace(site.OrderPilotPaymentInstructions)
            ? "<p class='notice description'>" + E(site.OrderPilotPaymentInstructions) + "</p>" : "";
        bool realPaymentAvailable = payable && services.GetService<StorefrontGateway>()?
            .For(Shop, site) is not null;
        // A configured gateway replaces the manual instructions with a pay button, and the status
        // key is passed on to the pay action.
        if (realPaymentAvailable)
            pay = $"<form method='post' action='{E(Link($"/orders/{id:D}/pay", ("key", key)))}'>{FormToken()}<button>پرداخت در درگاه فروشگاه</button></form>";
        // Simulation controls appear only when payments are open and simulation is enabled for the
        // shop. A payable order gets cancel and success buttons, and an order already paid by
        // simulation gets a repeat-success button.
        if (PaymentsOpen(site) && settings.PaymentSimulationEnabled(Shop)) {
            string outcomes = payable
                ? "<button name=\"outcome\" value=\"cancel\">بازگشت ناموفق آزمایشی</button>" +
                  "<button name=\"outcome\" value=\"success\">پرداخت موفق آزمایشی</button>"
                : request.Status == OnlineOrderStatus.Paid &&
                  request.GatewayAuthority?.StartsWith("TEST-", StringComparison.Ordinal) == true
                    ? "<button name=\"outcome\" value=\"success\">تکرار برگشت موفق آزمایشی</button>"
                    : "";
            if (outcomes.Length > 0) pay += $"<form method=\"post\" action=\"{E(Link($"/orders/{id:D}/simulate-payment", ("key", key)))}\">\n{FormToken()}<p>درگاه آزمایشی کالانو · بدون برداشت بانکی</p>\n{outcomes}</form>";
        }
        string content = "<article class=\"receipt\"><h2 class=\"checkout-title\">" + message + "</h2>\n" + progressHtml + "\n<p>شناسهٔ درخواست <bdi>" + id.ToString("D") + "</bdi></p>\n<p>" + DeliveryName(request.Delivery) + " · جمع <strong class=\"price\">" + Price(request.Total) + "</strong></p>\n" + expires + tracking + pay + "\n<a class=\"action\" href=\"" + E(Link("")) + "\">بازگشت به ویترین</a></article>";
        // realPaymentAvailable also switches on the gateway hosts in form-action, so the pay
        // form's redirect to the gateway is allowed.
        return Html(site, "وضعیت درخواست خرید", "", site.Url, content, true, realPaymentAvailable);
    }
    /// <summary>
    /// Test payment for unpublished pilot sites. It uses PilotPaymentGateway and drives the same
    /// workflow methods as a real payment.
    /// </summary>
    [HttpPost("orders/{id:guid}/simulate-payment"), ValidateAntiForgeryToken, EnableRateLimiting("StorefrontOrderPilot")]
    public async Task<IActionResult> SimulatePayment(Guid id, string? key, [FromForm] string outcome, CancellationToken ct) {
        var site = StatusSite(id, key);
        // Published sites, closed payments, disabled simulation and any outcome other than success
        // or cancel all answer 404.
        if (site is null || site.Published || !PaymentsOpen(site) || !settings.PaymentSimulationEnabled(Shop) ||
            outcome is not ("success" or "cancel")) return NotFound();
        var workflow = services.GetRequiredService<OnlineOrderWorkflow>();
        // A new gateway object is made for each request and passed both to StartGateway and to the
        // Paid transition.
        var gateway = new PilotPaymentGateway();
        var statusUrl = StatusLink(site, id);
        var request = await Db.Set<OnlineOrderRequest>().AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.CaseId == site.CaseId, ct);
        if (request is null) return NotFound();
        // A clean simulation can be authorized only by the committed gateway marker.
        // A real gateway may never be exchanged for that marker, and success remains
        // idempotent for safe delayed/repeated visits.
        if (request.Status == OnlineOrderStatus.Paid &&
            request.GatewayAuthority?.StartsWith("TEST-", StringComparison.Ordinal) == true)
            return Redirect(statusUrl);
        // An order whose gateway authority lacks the TEST- prefix has started a real payment, so
        // simulation is refused.
        if (request.GatewayAuthority is not null &&
            !request.GatewayAuthority.StartsWith("TEST-", StringComparison.Ordinal))
            return Conflict("پرداخت واقعی این سفارش قبلاً آغاز شده است.");
        // Cancel changes nothing and goes back to the status page.
        if (outcome == "cancel") return Redirect(statusUrl);
        // The workflow returns null when the order cannot start payment, for example when it is
        // not Reserved or the reservation has expired.
        string? authority = await workflow.StartGateway(id, site.CaseId, gateway, "/store", ct);
        if (authority is null) return Conflict("سفارش باید رزرو شده و در مهلت پرداخت باشد.");
        // The authority is read again from the database, because a concurrent request may have
        // stored a different one.
        var committed = await Db.Set<OnlineOrderRequest>().AsNoTracking()
            .Where(x => x.Id == id && x.CaseId == site.CaseId)
            .Select(x => x.GatewayAuthority).SingleAsync(ct);
        // If the stored authority is not a test marker, a real payment took over between the two
        // reads and the simulation stops.
        if (committed?.StartsWith("TEST-", StringComparison.Ordinal) != true)
            return Conflict("پرداخت واقعی این سفارش قبلاً آغاز شده است.");
        // Publish the just-read marker, not `authority`: a losing writer can
        // observe the original marker while its freshly generated string was
        // discarded by the winner.
        await workflow.Transition(id, site.CaseId, new RequestScopeModel(), OnlineOrderStatus.Paid, "simulation", null, null, ct,
            committed, gateway);
        // Success and failure alike end on the status page, so a reload repeats nothing.
        return Redirect(statusUrl);
    }
    /// <summary>
    /// Starts a real gateway payment and sends the buyer to the URL the workflow returns.
    /// </summary>
    [HttpPost("orders/{id:guid}/pay"), ValidateAntiForgeryToken, EnableRateLimiting("StorefrontOrderPilot")]
    public async Task<IActionResult> StartOrderPayment(Guid id, string? key, CancellationToken ct) {
        // Needs a valid status key, open payments and a gateway configured for this shop and site.
        if (StatusSite(id, key) is not { } site || !PaymentsOpen(site) ||
            services.GetRequiredService<StorefrontGateway>().For(Shop, site) is not { } gateway)
            return NotFound();
        // The client address is bound into the callback proof, so the action stops when the
        // connection reports no address.
        IPAddress? customerIp = HttpContext.Connection.RemoteIpAddress;
        if (customerIp is null) return NotFound();
        // This chain matches CartProtector(site).CreateProtector("GatewayCallback"), which the
        // callback uses to check the binding.
        var proof = services.GetRequiredService<IDataProtectionProvider>()
            .CreateProtector("Storefront.PilotCart", Shop, site.CaseId)
            .CreateProtector("GatewayCallback")
            .Protect($"{id:D}|{customerIp}");
        // The callback is an absolute HTTPS URL on the site's own host and carries the status key
        // and the binding proof as query parameters.
        string callback = $"https://{site.Host}{Link($"/orders/{id:D}/callback", ("key", key), ("binding", proof))}";
        string? url = await services.GetRequiredService<OnlineOrderWorkflow>()
            .StartGateway(id, site.CaseId, gateway, callback, ct);
        // A null URL means the gateway could not start or the reservation has expired.
        return url is null ? Conflict("پرداخت درگاه در دسترس نیست یا مهلت رزرو به پایان رسیده است.") : Redirect(url);
    }
    /// <summary>
    /// The gateway returns the buyer here with a GET, so there is no antiforgery check; the binding
    /// proof ties the call to the buyer who started payment.
    /// </summary>
    [HttpGet("orders/{id:guid}/callback"), EnableRateLimiting("StorefrontOrderPilot")]
    public async Task<IActionResult> OrderPaymentCallback(Guid id, string? key, string? authority,
        string? status, string? binding, CancellationToken ct) {
        if (StatusSite(id, key) is not { } site) return NotFound();
        IPAddress? customerIp = HttpContext.Connection.RemoteIpAddress;
        // A missing address or a binding that is empty or over 350 characters answers 404 before
        // any unprotect.
        if (customerIp is null || binding is not { Length: > 0 and <= 350 }) return NotFound();
        try {
            // The binding must decode to this order id and the current client address; a callback
            // from a different address answers 404.
            if (CartProtector(site).CreateProtector("GatewayCallback").Unprotect(binding) != $"{id:D}|{customerIp}")
                return NotFound();
        }
        catch (System.Security.Cryptography.CryptographicException) { return NotFound(); }
        // Only an OK status with an authority of 1 to 100 characters and a configured gateway
        // leads to the Paid transition with that authority and gateway. Every other outcome just
        // returns to the status page.
        if (status == "OK" && authority is { Length: > 0 and <= 100 }
            && services.GetRequiredService<StorefrontGateway>().For(Shop, site) is { } gateway)
            await services.GetRequiredService<OnlineOrderWorkflow>().Transition(id, site.CaseId, new RequestScopeModel(),
                OnlineOrderStatus.Paid, "gateway", null, null, ct, authority, gateway);
        return Redirect(StatusLink(site, id));
    }

    /// <summary>
    /// Cart held in the protected cookie: an id that becomes the order id, and quantities keyed by
    /// product id.
    /// </summary>
    sealed record PilotCart(Guid Id, Dictionary<int, int> Quantities);
}
