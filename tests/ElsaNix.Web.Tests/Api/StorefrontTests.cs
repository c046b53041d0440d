/*
 * Runs the storefront flow on a multi-shop host. StoreHost writes a per-host tenants file and
 * platform records into a temp folder, points configuration at them, and gives helpers that act
 * inside shop1's own database. The buyer side drives the storefront only through its HTML pages:
 * it scrapes anti-forgery tokens, quotes and form actions, then posts forms and follows redirects
 * by hand. The tests check stock reservation, idempotent order placement, payment verification
 * through the gateway host in OutsideServices, and how the platform resolves a published
 * storefront by host or code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using static ElsaNix.Web.Tests.Api.CatalogTests;

namespace ElsaNix.Web.Tests.Api;

/// <summary>
/// The multi-shop host with one shop, shop1 (its tenants file and platform records in a folder of its own), whose
/// onboarding case is on the web channel with every service complete and whose storefront is configured but not
/// yet published: orders are taken in preview (the order pilot), paid through the sandbox gateway of the services
/// stand-in or the pilot's simulation. Clients speak HTTPS to https://shop1.shops.test and follow no redirect.
/// </summary>
public sealed class StoreHost : ShopHost
{
    /// <summary>
    /// The shop code and its host under the base domain "shops.test" that the settings configure.
    /// </summary>
    public const string Shop = "shop1", Host = "shop1.shops.test";
    /// <summary>
    /// A 64-character preview key, used both in the site settings and in the review request header.
    /// </summary>
    public static readonly string PreviewKey = new('a', 64);
    private readonly string folder;

    public StoreHost()
    {
        // The folder is unique per process and per base database name, so parallel hosts do not
        // share files.
        folder = Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Environment.ProcessId, Database + "-store");
        Directory.CreateDirectory(Path.Combine(folder, "pd"));
        // Registers shop1 with its own database (the base name plus "_shop1") and links it to the
        // signup record written next.
        File.WriteAllText(Path.Combine(folder, "tenants.json"), JsonSerializer.Serialize(new { Tenancy = new { Tenants = new Dictionary<string, object>
        {
            [Shop] = new { ConnectionString = $"Server=127.0.0.1;Database={Database}_{Shop};User ID=sa;Password=x;TrustServerCertificate=True", PlatformSignupId = "signup1" }
        } } }));
        File.WriteAllText(Path.Combine(folder, "pd", "signups.json"),
            JsonSerializer.Serialize(new[] { new { id = "signup1", shop = Shop, shopName = "فروشگاه یک", email = "owner@example.com", status = "created" } }));
        var complete = new { execution = "complete" };
        // The onboarding case marks every service complete and makes branch 1 the order-pilot
        // branch, matching the site settings below.
        File.WriteAllText(Path.Combine(folder, "pd", "onboarding.json"), JsonSerializer.Serialize(new[] { new
        {
            id = "case1", signupId = "signup1", shop = Shop, channel = "web", orderPilotBranchId = 1,
            services = new { domain = complete, enamad = complete, tax = complete, gateway = complete }
        } }));
        // Clients talk to the shop's host over HTTPS. Redirects are kept so tests can read
        // Location headers themselves.
        ClientOptions.BaseAddress = new Uri("https://" + Host);
        ClientOptions.AllowAutoRedirect = false;
    }

    protected override IDictionary<string, string?> Settings
    {
        get
        {
            // Starts from the base settings and overrides or adds keys, so everything the base
            // host configures still applies.
            var settings = base.Settings;
            const string site = "Storefront:Sites:" + Shop + ":";
            foreach (var (key, value) in new Dictionary<string, string?>
            {
                ["Tenancy:Enabled"] = "true", ["Tenancy:BaseDomain"] = "shops.test", ["Tenancy:TenantsFile"] = Path.Combine(folder, "tenants.json"),
                ["Platform:Directory"] = Path.Combine(folder, "pd"), ["Platform:OnboardingShops:0"] = Shop,
                [site + "Host"] = Host, [site + "CaseId"] = "case1", [site + "Name"] = "فروشگاه یک", [site + "Contact"] = "۰۲۱۱۲۳۴",
                [site + "Shipping"] = "پیک و پست", [site + "Returns"] = "تا ۷ روز", [site + "Complaints"] = "با تلفن",
                [site + "ProductIds:0"] = "1", [site + "ProductIds:1"] = "2", [site + "PreviewKey"] = PreviewKey,
                [site + "DomainVerifiedUntil"] = DateTimeOffset.UtcNow.AddDays(30).ToString("O"), [site + "IdentityApproved"] = "true",
                [site + "ActivityApproved"] = "true", [site + "OrderPilotBranchId"] = "1", [site + "OrderPilotCourierCharge"] = "50000",
                [site + "OrderGatewayApproved"] = "true", [site + "OrderGatewaySandbox"] = "true", [site + "OrderGatewayDomain"] = Host,
                ["StorefrontMerchants:" + Shop] = "5f0c2a8e-7b1d-4c3e-9a6f-2d8b1e4c7a90", ["Storefront:PaymentSimulationShops:0"] = Shop,
                ["Storefront:OrderSms:" + Shop + ":Approved"] = "true", ["Storefront:OrderSms:" + Shop + ":DailyQuota"] = "50",
                ["Storefront:OrderSms:" + Shop + ":UnitPriceRial"] = "2000", ["Storefront:OrderSms:" + Shop + ":Template"] = "order-shipped",
                ["StorefrontSmsKeys:" + Shop] = "shop1-sms-key", ["Storefront:Tapin:" + Shop + ":Approved"] = "true",
                ["Storefront:Tapin:" + Shop + ":ShopId"] = "0b6f1c52-93a4-4d7e-8f21-6c5e3a9d4b17", ["Storefront:Tapin:" + Shop + ":BoxId"] = "3",
                ["StorefrontTapinKeys:" + Shop] = "shop1-tapin-key",
            })
                settings[key] = value;
            return settings;
        }
    }

    /// <summary>The test server gives requests no client address; the storefront binds a payment to the buyer's.</summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base configuration runs first; the startup filter is added after it.
        base.ConfigureWebHost(builder);
        // An IStartupFilter puts the middleware ahead of the app's own pipeline, so every request
        // already has an address when the storefront reads it.
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new Loopback()));
    }

    private sealed class Loopback : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Sets loopback only when no address is present (??=), then passes the request on.
            app.Use((context, call) => { context.Connection.RemoteIpAddress ??= IPAddress.Loopback; return call(context); });
            next(app);
        };
    }

    /// <summary>The platform publishes the storefront, as a new settings file would.</summary>
    public void Publish() => Services.GetRequiredService<IOptionsMonitor<StorefrontOptions>>().CurrentValue.Sites[Shop].Published = true;

    /// <summary>Runs work on the shop's own services (its database), as a request to its host would.</summary>
    public async Task<T> InShopAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        // A new scope per call gives the tenant-specific services a clean lifetime.
        await using var scope = Scope();
        var tenants = scope.ServiceProvider.GetRequiredService<ITenantAccessor>();
        // The handle from Use keeps the shop active until this method returns, after the awaited
        // work is done.
        using var shop = tenants.Use(tenants.Find(Shop)!);
        return await work(scope.ServiceProvider);
    }

    /// <summary>The shop's first admin, made as `tenant create` makes it, signed in with its password changed.</summary>
    public async Task<HttpClient> ShopAdminAsync()
    {
        // Runs the initial-admin seeding inside shop1's database before signing in through the
        // host's usual admin helper.
        await InShopAsync(services => services.GetRequiredService<IInitialAdminService>().EnsureInitialAdminAsync(AdminName, FirstPassword));
        return await AdminAsync();
    }

    /// <summary>
    /// Returns each stock row's quantity and online reservation, ordered by product id so tuple
    /// lists compare reliably.
    /// </summary>
    public Task<List<(int ProductId, int Qty, int Reserved)>> StockAsync() => InShopAsync(async services =>
        (await services.GetRequiredService<ApplicationDbContext>().Stocks.AsNoTracking().OrderBy(s => s.ProductId).ToListAsync())
            .Select(s => (s.ProductId, s.Qty, s.ReservedOnlineQty)).ToList());

    public Task<OnlineOrderRequest> OrderAsync(Guid id) => InShopAsync(services =>
        services.GetRequiredService<ApplicationDbContext>().Set<OnlineOrderRequest>().AsNoTracking().SingleAsync(o => o.Id == id));

    /// <summary>A buyer in the storefront's preview, with the preview cookie the review link gives.</summary>
    public async Task<HttpClient> BuyerAsync()
    {
        // The client keeps the cookie set by the review post for its later requests.
        var buyer = CreateClient();
        // Only a request carrying the configured preview key gets 204 and the preview cookie.
        var review = new HttpRequestMessage(HttpMethod.Post, "/store/review") { Headers = { { "X-Store-Preview", PreviewKey } } };
        Assert.Equal(HttpStatusCode.NoContent, (await buyer.SendAsync(review)).StatusCode);
        return buyer;
    }

    /// <summary>Fills the cart and submits the order form as the pages show them; returns the order's status link.</summary>
    public static Task<string> PlaceAsync(HttpClient buyer, string delivery, params (int Product, int Qty)[] lines) =>
        PlaceAsync(buyer, delivery, 1, lines);

    /// <summary>
    /// Cart posts need an anti-forgery token, so one is scraped from the first line's product page.
    /// </summary>
    public static async Task<string> PlaceAsync(HttpClient buyer, string delivery, int submits, params (int Product, int Qty)[] lines)
    {
        var token = Field(await buyer.GetStringAsync($"/store/product/{lines[0].Product}"), "__RequestVerificationToken");
        foreach (var (product, qty) in lines)
            Assert.Equal(HttpStatusCode.Redirect, (await buyer.PostAsync("/store/cart", Form(("__RequestVerificationToken", token),
                ("productId", $"{product}"), ("quantity", $"{qty}")))).StatusCode);
        // The cart page for the chosen delivery carries the quote and a fresh token, and both go
        // into the order form.
        var cart = await buyer.GetStringAsync("/store/cart?delivery=" + delivery);
        var form = Form(("__RequestVerificationToken", Field(cart, "__RequestVerificationToken")),
            ("quote", Field(cart, "quote")), ("address", "تهران، خیابان آزادی، پلاک ۱"), ("phone", "09121234567"));
        var links = new List<string>();
        // The same form is posted `submits` times to check that repeats do not create extra
        // orders.
        for (var i = 0; i < submits; i++)
        {
            var placed = await buyer.PostAsync("/store/orders", form);
            Assert.Equal(HttpStatusCode.Redirect, placed.StatusCode);
            links.Add(placed.Headers.Location!.OriginalString);
        }
        // Every redirect must point at the same order id, so repeated submits must yield one
        // order.
        Assert.Single(links.Select(OrderId).Distinct());
        return links[0];
    }

    /// <summary>
    /// Reads the 36-character GUID after "/orders/" in the status link.
    /// </summary>
    public static Guid OrderId(string statusLink) => Guid.Parse(Regex.Match(statusLink, "/orders/([0-9a-f-]{36})").Groups[1].Value);

    /// <summary>Presses a form button on the order's status page (pay, simulate-payment).</summary>
    public static async Task<HttpResponseMessage> PressAsync(HttpClient buyer, string statusLink, string action, params (string, string)[] fields)
    {
        var page = await buyer.GetStringAsync(statusLink);
        // Finds the form action that ends in "/{action}?" and HTML-decodes it, since attribute
        // values encode "&".
        var url = WebUtility.HtmlDecode(Regex.Match(page, $"action=['\"]([^'\"]*/{action}\\?[^'\"]*)").Groups[1].Value);
        // The page's anti-forgery token is sent first, followed by the caller's extra fields.
        return await buyer.PostAsync(url, Form([("__RequestVerificationToken", Field(page, "__RequestVerificationToken")), .. fields]));
    }

    /// <summary>
    /// Matches only a name attribute directly followed by a non-empty value attribute.
    /// </summary>
    public static string Field(string html, string name) =>
        WebUtility.HtmlDecode(Regex.Match(html, $"name=['\"]{name}['\"] value=['\"]([^'\"]+)").Groups[1].Value);

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));
}

public class StorefrontTests
{
    /// <summary>The buyer's browser at the gateway stand-in: its StartPay answer is the redirect back to the shop.</summary>
    private static readonly HttpClient Gateway = new(new HttpClientHandler { AllowAutoRedirect = false });

    [Fact]
    public async Task A_buyer_orders_from_the_storefront_its_stock_is_reserved_and_the_paid_gateway_turns_it_into_an_invoice()
    {
        await using var host = new StoreHost();
        var admin = await host.ShopAdminAsync();
        // Both products are priced so that each line costs 350000, as the total below assumes.
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 5);
        var bread = await AddProductAsync(admin, "نان", "6260000000029", 3);

        var visitor = host.CreateClient();
        // Without the preview cookie the unpublished store answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync("/store")).StatusCode);
        var buyer = await host.BuyerAsync();
        var catalog = await buyer.GetStringAsync("/store");
        Assert.Contains($"/store/product/{milk}?", catalog);
        Assert.Contains($"/store/product/{bread}?", catalog);

        var status = await StoreHost.PlaceAsync(buyer, "Courier", (milk, 2), (bread, 1));
        var id = StoreHost.OrderId(status);
        var order = await host.OrderAsync(id);
        Assert.Equal(OnlineOrderStatus.Reserved, order.Status);
        // Two milk and one bread at 350000 each, plus the 50000 courier charge from
        // OrderPilotCourierCharge, make 1,100,000.
        Assert.Equal(2 * 350000 + 350000 + 50000, order.Total);
        // The reservation expires no sooner than 29 minutes from now and no later than
        // OnlineOrderWorkflow.ReservationTime.
        Assert.InRange(order.ExpiresUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(29), OnlineOrderWorkflow.ReservationTime);
        // Quantities stay 5 and 3 while 2 and 1 are reserved for the online order.
        Assert.Equal([(milk, 5, 2), (bread, 3, 1)], await host.StockAsync());
        Assert.Contains("موجودی برای این درخواست رزرو شد", await buyer.GetStringAsync(status));

        // The stand-in's StartPay sends the buyer back; until the payer pays, verify refuses and the order waits.
        var pay = await StoreHost.PressAsync(buyer, status, "pay");
        var startPay = pay.Headers.Location!;
        Assert.StartsWith(OutsideServices.Url + "/pg/StartPay/", startPay.OriginalString);
        var callback = (await Gateway.GetAsync(startPay)).Headers.Location!;
        // Changing the callback's status by hand still redirects, but the server checks with the
        // gateway itself, so the order does not move.
        var forged = callback.PathAndQuery.Replace("Status=NOK", "Status=OK");
        Assert.Equal(HttpStatusCode.Redirect, (await buyer.GetAsync(forged)).StatusCode);
        Assert.Equal(OnlineOrderStatus.Reserved, (await host.OrderAsync(id)).Status);

        (await OutsideServices.Client.PostAsync($"{OutsideServices.Url}/test/zarinpal/{startPay.Segments[^1]}/paid", null)).EnsureSuccessStatusCode();
        // StartPay is followed again to get a callback that reflects the paid state.
        callback = (await Gateway.GetAsync(startPay)).Headers.Location!;
        Assert.Equal(HttpStatusCode.Redirect, (await buyer.GetAsync(callback.PathAndQuery)).StatusCode);
        order = await host.OrderAsync(id);
        Assert.Equal(OnlineOrderStatus.Paid, order.Status);
        Assert.Contains("وصول پرداخت تأیید شد", await buyer.GetStringAsync(status));
        var invoice = await host.InShopAsync(services => services.GetRequiredService<ApplicationDbContext>().Invoices.AsNoTracking().SingleAsync());
        // The invoice is linked both ways: the order stores its id, and the invoice's
        // ClientInvoiceId is the order id, with the order total payable.
        Assert.Equal((order.InvoiceId, (Guid?)id, order.Total), (invoice.Id, invoice.ClientInvoiceId, invoice.Payable));
        // Payment turns reservations into sales: 5 − 2 = 3 and 3 − 1 = 2, with nothing left
        // reserved.
        Assert.Equal([(milk, 3, 0), (bread, 2, 0)], await host.StockAsync());
    }

    [Fact]
    public async Task Placing_an_order_reserves_all_of_its_lines_or_none_and_a_repeated_submit_places_it_once()
    {
        await using var host = new StoreHost();
        var admin = await host.ShopAdminAsync();
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 5);
        var bread = await AddProductAsync(admin, "نان", "6260000000029", 3);
        var buyer = await host.BuyerAsync();

        // Bread asks for 4 with only 3 in stock, so no line is reserved, milk included, and the
        // order stays Requested.
        var lacking = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", (milk, 2), (bread, 4)));
        Assert.Equal(OnlineOrderStatus.Requested, (await host.OrderAsync(lacking)).Status);
        Assert.Equal([(milk, 5, 0), (bread, 3, 0)], await host.StockAsync());

        // Submitting the same form twice places one order and reserves its lines once.
        var twice = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", 2, (milk, 2), (bread, 3)));
        Assert.Equal(OnlineOrderStatus.Reserved, (await host.OrderAsync(twice)).Status);
        // Bread's full 3 can be reserved, so the order is Reserved while quantities stay 5 and 3.
        Assert.Equal([(milk, 5, 2), (bread, 3, 3)], await host.StockAsync());
    }

    [Fact]
    public async Task The_buyer_resolver_names_a_published_storefront_by_its_host_or_key_on_the_platform_host_only()
    {
        await using var host = new StoreHost();
        // The resolver answers only on the platform's own API host.
        var platform = host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://api.shops.test") });
        var byHost = "/api/platform/buyer/storefronts?host=" + StoreHost.Host;
        // Before publishing, even the configured host is not resolved.
        Assert.Equal(HttpStatusCode.NotFound, (await platform.GetAsync(byHost)).StatusCode);

        host.Publish();
        // A published shop resolves to its code, site name and the store URL on its own host.
        var expected = new Storefront(StoreHost.Shop, "فروشگاه یک", $"https://{StoreHost.Host}/store");
        Assert.Equal(expected, await platform.GetFromJsonAsync<Storefront>(byHost));
        Assert.Equal(expected, await platform.GetFromJsonAsync<Storefront>("/api/platform/buyer/storefronts/shop1"));
        // Unknown shops are 404 by host or code, and shop1's own host does not serve the resolver.
        foreach (var (client, path) in new[] { (platform, "/api/platform/buyer/storefronts?host=shop2.shops.test"),
                     (platform, "/api/platform/buyer/storefronts/shop2"), (host.CreateClient(), "/api/platform/buyer/storefronts/shop1") })
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(path)).StatusCode);
    }

    /// <summary>
    /// Record equality compares these three values, so whole answers can be checked with
    /// Assert.Equal.
    /// </summary>
    private sealed record Storefront(string Code, string Name, string Url);
}
