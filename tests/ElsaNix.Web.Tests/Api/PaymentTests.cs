/*
 * Drives a cloud shop's online subscription renewal the way a payer's browser would. Each test
 * gets a newly provisioned shop and its signed-in admin from CloudHost, starts a renewal through
 * the payment API and follows the gateway's redirect back to the shop's callback. StartAsync cuts
 * the gateway authority out of the redirect URL, and ReturnAsync cuts the outcome out of the
 * callback's redirect to the settings page. The tests then read the payment list and the shop's
 * features to see whether the plan changed, and whether it changed only once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

/// <summary>
/// Renewing a cloud shop's subscription (S8): through the Zarinpal gateway stand-in, which answers unpaid
/// until a test marks the payment paid, and through Cafe Bazaar / Myket receipts.
/// </summary>
public class PaymentTests(PaymentTests.CloudHost host) : IClassFixture<PaymentTests.CloudHost>
{
    /// <summary>The multi-shop host, selling renewals; each test makes its own shop as `tenant create` does.</summary>
    public sealed class CloudHost : ShopHost
    {
        /// <summary>
        /// The folder combines the process id with a random suffix, so hosts in parallel test runs
        /// never share a tenants file or a payments folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Environment.ProcessId, "cloud-" + Guid.NewGuid().ToString("N")[..8]);

        /// <summary>
        /// Starts from a copy of the base settings and adds multi-shop tenancy and payments; only 1
        /// and 12 months are priced for Business, which is why a 2-month request is refused below.
        /// </summary>
        protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>(base.Settings)
        {
            ["Tenancy:Enabled"] = "true",
            ["Tenancy:BaseDomain"] = "shops.test",
            ["Tenancy:TenantsFile"] = Path.Combine(dir, "tenants.json"),
            ["Tenancy:Provisioning:ServerConnectionString"] = "Server=127.0.0.1;User ID=sa;Password=x;TrustServerCertificate=True",
            ["Payments:Directory"] = Path.Combine(dir, "payments"),
            ["Payments:Zarinpal:MerchantId"] = "6a0c9e3e-41f5-4c55-9a3c-2f1d8b7e5a10",
            ["Payments:PricesRial:Business:1"] = "12000000",
            ["Payments:PricesRial:Business:12"] = "120000000",
        };

        /// <summary>
        /// Provisions a shop, points a client at its subdomain and returns that client signed in as
        /// the shop's admin with the changed password. Redirects are not followed, so the tests can
        /// read the callback's Location header.
        /// </summary>
        public async Task<HttpClient> ShopAdminAsync()
        {
            // The provisioner comes from the host's services, and the shop name gets a random
            // suffix so every call makes a new tenant.
            var created = await ActivatorUtilities.CreateInstance<TenantProvisioner>(Services)
                .CreateAsync(new TenantCreateRequest("pay-" + Guid.NewGuid().ToString("N")[..10]));
            var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri($"http://{created.Id}.shops.test/") });
            // The host reads the tenants file again once it changes.
            JsonNode? login = null;
            // Login returns null until the host has picked up the new tenant, so this polls up to
            // 100 times, 100 ms apart (about ten seconds). If every try fails, login stays null.
            for (var i = 0; i < 100 && (login = await LoginAsync(client, created.AdminUserName, created.AdminPassword)) is null; i++)
                await Task.Delay(100);
            // The first session is used only to change the provisioned password; the client is
            // then authorized again with a login under AdminPassword.
            Authorize(client, login!);
            (await client.PostAsJsonAsync("/api/Auth/change-password", new { currentPassword = created.AdminPassword, newPassword = AdminPassword })).EnsureSuccessStatusCode();
            Authorize(client, (await LoginAsync(client, created.AdminUserName, AdminPassword))!);
            return client;
        }
    }

    /// <summary>
    /// Stands for the payer's browser at the gateway. It does not follow redirects, so the redirect
    /// from StartPay back to the shop's callback can be checked.
    /// </summary>
    private static readonly HttpClient Gateway = new(new HttpClientHandler { AllowAutoRedirect = false });

    [Fact]
    public async Task A_renewal_the_gateway_does_not_confirm_as_paid_changes_nothing()
    {
        var admin = await host.ShopAdminAsync();
        var overview = await ShopHost.ResultAsync(await admin.GetAsync("/api/Payment"));
        // Both flags must be true on the cloud host, and the 12-month Business offer must carry
        // the configured price of 120000000 rial.
        Assert.True((bool)overview["enabled"]! && (bool)overview["gateway"]!);
        Assert.Contains(overview["offers"]!.AsArray(), o => (string)o!["plan"]! == "Business" && (long)o["amountRial"]! == 120000000);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/Payment", new { plan = "Business", months = 2 })).StatusCode);

        // The payer leaves the gateway without paying: it sends them back with Status=NOK.
        var authority = await StartAsync(admin);
        // The authority has not been marked paid, so StartPay redirects straight back to the
        // shop's callback with Status=NOK.
        var back = await Gateway.GetAsync($"{OutsideServices.Url}/pg/StartPay/{authority}");
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        Assert.Equal("/api/Payment/callback", back.Headers.Location!.AbsolutePath);
        Assert.Equal("cancelled", await ReturnAsync(admin, back.Headers.Location.PathAndQuery));
        // A return that claims OK is verified with the gateway, which answers unpaid.
        Assert.Equal("failed", await ReturnAsync(admin, $"/api/Payment/callback?Authority={await StartAsync(admin)}&Status=OK"));
        // An authority the shop never issued yields "unknown".
        Assert.Equal("unknown", await ReturnAsync(admin, "/api/Payment/callback?Authority=A0000000000000000000000000000000000&Status=OK"));

        var after = await ShopHost.ResultAsync(await admin.GetAsync("/api/Payment"));
        // Payments are listed newest first: the second start failed and the first was cancelled,
        // while the unknown authority left no record at all.
        Assert.Equal(["failed", "cancelled"], after["payments"]!.AsArray().Select(p => (string)p!["status"]!));
        Assert.True((bool)after["current"]!["isTrial"]!);
        // Neither outcome changed the shop, which stays on its Basic trial.
        Assert.Equal("Basic", (string)(await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features")))["plan"]!);
    }

    [Fact]
    public async Task Only_a_payment_the_test_marks_paid_moves_the_shop_to_the_plan_once()
    {
        var admin = await host.ShopAdminAsync();
        var authority = await StartAsync(admin);
        (await OutsideServices.Client.PostAsync($"{OutsideServices.Url}/test/zarinpal/{authority}/paid", null)).EnsureSuccessStatusCode();
        var back = await Gateway.GetAsync($"{OutsideServices.Url}/pg/StartPay/{authority}");
        Assert.Equal("paid", await ReturnAsync(admin, back.Headers.Location!.PathAndQuery));

        var plan = await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features"));
        Assert.Equal("Business", (string)plan["plan"]!);
        Assert.False((bool)plan["isTrial"]!);
        Assert.Contains("Excel", plan["features"]!.AsArray().Select(f => (string)f!));
        var paid = (await ShopHost.ResultAsync(await admin.GetAsync("/api/Payment")))["payments"]![0]!;
        Assert.Equal("paid", (string)paid["status"]!);
        // The payment's paidUntilUtc and the shop's licence expiry must be the same value.
        Assert.Equal((string)paid["paidUntilUtc"]!, (string)plan["expiresUtc"]!);

        // The gateway's return repeated does not extend the subscription again.
        Assert.Equal("paid", await ReturnAsync(admin, back.Headers.Location.PathAndQuery));
        Assert.Equal((string)paid["paidUntilUtc"]!, (string)(await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features")))["expiresUtc"]!);
    }

    [Fact]
    public async Task An_app_store_receipt_the_store_did_not_sign_leaves_the_purchase_unpaid()
    {
        var admin = await host.ShopAdminAsync();
        // Store names are matched case-sensitively: "Bazaar" is refused with 400, while "bazaar"
        // is accepted below.
        var wrongCase = await admin.PostAsJsonAsync("/api/Payment/store", new { store = "Bazaar", plan = "Business", months = 12 });
        Assert.Equal(HttpStatusCode.BadRequest, wrongCase.StatusCode);

        foreach (var store in new[] { "bazaar", "myket" })
        {
            var start = await ShopHost.ResultAsync(await admin.PostAsJsonAsync("/api/Payment/store", new { store, plan = "Business", months = 12 }));
            // For Business and 12 months the product id is business_12, and the returned paymentId
            // travels back as the receipt's developerPayload.
            Assert.Equal("business_12", (string)start["productId"]!);
            var purchaseData = new JsonObject
            {
                ["packageName"] = "ir.elsanix.app", ["productId"] = "business_12", ["purchaseToken"] = "token-" + store,
                ["developerPayload"] = (string)start["paymentId"]!, ["purchaseState"] = 0
            }.ToJsonString();
            // The signature is 128 bytes the store never produced, so completing the purchase is
            // refused with 400 and the receipt-invalid message.
            var complete = await admin.PostAsJsonAsync("/api/Payment/store/complete",
                new { store, purchaseData, signature = Convert.ToBase64String(new byte[128]) });
            Assert.Equal(HttpStatusCode.BadRequest, complete.StatusCode);
            Assert.Equal("رسید خرید معتبر نیست.", (string)(await ShopHost.Json(complete))!["message"]!);
        }

        var overview = await ShopHost.ResultAsync(await admin.GetAsync("/api/Payment"));
        // Neither refused receipt paid anything: every purchase stays pending and the shop stays
        // on trial.
        Assert.All(overview["payments"]!.AsArray(), p => Assert.Equal("pending", (string)p!["status"]!));
        Assert.True((bool)overview["current"]!["isTrial"]!);
    }

    [Fact]
    public async Task A_shop_on_its_own_computer_sells_no_renewal()
    {
        // A plain ShopHost has no tenancy or payment settings, so payments report disabled and
        // starting a renewal is refused with 400.
        await using var local = new ShopHost();
        var admin = await local.AdminAsync();
        Assert.False((bool)(await ShopHost.ResultAsync(await admin.GetAsync("/api/Payment")))["enabled"]!);
        var start = await admin.PostAsJsonAsync("/api/Payment", new { plan = "Business", months = 12 });
        Assert.Equal(HttpStatusCode.BadRequest, start.StatusCode);
        Assert.Contains("پرداخت آنلاین برای این فروشگاه فعال نیست", (string)(await ShopHost.Json(start))!["message"]!);
    }

    private static async Task<string> StartAsync(HttpClient admin)
    {
        // Always asks for 12 months of Business, one of the configured prices.
        var url = (string)(await ShopHost.ResultAsync(await admin.PostAsJsonAsync("/api/Payment", new { plan = "Business", months = 12 })))["redirectUrl"]!;
        Assert.StartsWith(OutsideServices.Url + "/pg/StartPay/", url);
        // The authority is the last path segment, e.g. ".../pg/StartPay/A123" gives "A123".
        return url[(url.LastIndexOf('/') + 1)..];
    }

    /// <summary>The payer's browser back from the gateway; the program sends it on to its result page.</summary>
    private static async Task<string> ReturnAsync(HttpClient admin, string callback)
    {
        var response = await admin.GetAsync(callback);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // OriginalString keeps the relative Location exactly as the program sent it.
        var location = response.Headers.Location!.OriginalString;
        Assert.StartsWith("/settings?tab=more&payment=", location);
        // Cuts between the fixed prefix and the trailing "#license", e.g.
        // "/settings?tab=more&payment=paid#license" gives "paid". The location must end with
        // "#license", or the slice takes the wrong characters.
        return location["/settings?tab=more&payment=".Length..^"#license".Length];
    }

}
