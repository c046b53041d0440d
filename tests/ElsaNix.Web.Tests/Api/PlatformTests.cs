/*
 * Exercises the platform's public side on one shop host: shop sign-up, account sign-in by e-mail
 * or SMS code, install codes with activation and licences, licence orders, paying for a cloud
 * shop, onboarding, health and serving the web app folder. PlatformSite sets up tenancy with a
 * single shop (shop1) and a platform data folder, and it reads the codes the platform sends from
 * the outboxes PlatformData keeps, so nothing is really mailed. Payments go through the outside
 * gateway's test endpoint, which marks an authority paid, followed by a request to the matching
 * callback, as the payer's browser would make. Each test builds its own PlatformSite and disposes
 * it with await using, so no state is shared between tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.CatalogTests;

namespace ElsaNix.Web.Tests.Api;

/// <summary>
/// The platform's shop host: tenancy on shops.test with one shop (shop1, on this host's database), a platform
/// data folder, e-mail and SMS codes, onboarding for shop1 and prices on the payments stand-in.
/// </summary>
public class PlatformSite : ShopHost
{
    /// <summary>
    /// The merchant id the host is configured with for the payment gateway.
    /// </summary>
    public const string Merchant = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// A fresh folder per instance keeps each host's tenants file, platform data and payments
    /// apart.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "elsanix-platform-" + Guid.NewGuid().ToString("N")[..12]);

    /// <summary>
    /// The tenants file has to exist before the host starts. It maps shop1 to this host's own
    /// database and gives it PlatformSignupId s-shop1, the id of the record ShopCreatedFor adds.
    /// </summary>
    public PlatformSite()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "tenants.json"), """{"Tenancy":{"Tenants":{"shop1":{"ConnectionString":"Server=127.0.0.1;Database="""
            + Database + """;User ID=sa;Password=x","PlatformSignupId":"s-shop1"}}}}""");
    }

    /// <summary>
    /// Writes the platform keys into the dictionary that base.Settings returns. Only 1 month of
    /// Basic cloud service and 12 months of a Basic licence are priced, so the tests that ask for
    /// other lengths get 400.
    /// </summary>
    protected override IDictionary<string, string?> Settings
    {
        get
        {
            // The base settings come first so that the keys below override any base values.
            var settings = base.Settings;
            foreach (var (key, value) in new Dictionary<string, string?>
            {
                ["Tenancy:Enabled"] = "true",
                ["Tenancy:BaseDomain"] = "shops.test",
                ["Tenancy:TenantsFile"] = Path.Combine(Folder, "tenants.json"),
                ["Platform:Directory"] = Path.Combine(Folder, "pd"),
                ["Platform:Smtp:Host"] = "127.0.0.1",
                ["Platform:Smtp:From"] = "noreply@shops.test",
                ["Platform:Sms:CodeTemplate"] = "code",
                ["Platform:Sms:ReviewMobile"] = "09120000000",
                ["Platform:Sms:ReviewCode"] = "123456",
                ["Platform:Signup:PerHour"] = "100",
                ["Platform:OnboardingShops:0"] = "shop1",
                ["Payments:Directory"] = Path.Combine(Folder, "payments"),
                ["Payments:Zarinpal:MerchantId"] = Merchant,
                ["Payments:PricesRial:Basic:1"] = "500000",
                ["Payments:LicensePricesRial:Basic:12"] = "9000000",
            })
                settings[key] = value;
            return settings;
        }
    }

    /// <summary>
    /// Resolved from the host's services on every call rather than held in a field.
    /// </summary>
    public PlatformData Data => Services.GetRequiredService<PlatformData>();

    /// <summary>A client of the platform's own host, api.shops.test (https unless said otherwise).</summary>
    public HttpClient Api(string scheme = "https") =>
        CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"{scheme}://api.shops.test/"), AllowAutoRedirect = false });

    /// <summary>The newest code e-mailed to an address, as the outbox keeps it for the admin host.</summary>
    public string MailedCode(string to) =>
        Regex.Match(Data.Outbox().Last(m => m.Mail.To == to).Mail.Text, "[0-9]{6}").Value;

    /// <summary>Signs an account in by its e-mail code and keeps its token on the client.</summary>
    public async Task<HttpClient> AccountAsync(string email)
    {
        // The website field is sent empty: sign-up refuses a filled one as a bot.
        var client = Api();
        var id = (string)(await CallAsync(client.PostAsJsonAsync("api/platform/account/code", new { email, website = "" })))["id"]!;
        var login = await CallAsync(client.PostAsJsonAsync("api/platform/account/login", new { id, code = MailedCode(email) }));
        // Every later request from this client carries the session token in the
        // CustomerAccounts.TokenHeader header.
        client.DefaultRequestHeaders.Add(CustomerAccounts.TokenHeader, (string)login["token"]!);
        return client;
    }

    /// <summary>What the admin host does once it has made shop1 for the account: the created sign-up.</summary>
    public void ShopCreatedFor(string email) => Data.Signups(list =>
    {
        // The Id s-shop1 matches the PlatformSignupId written into tenants.json, which is how
        // shop1 becomes the account's shop.
        list.Add(new SignupRecord { Id = "s-shop1", Shop = "shop1", ShopName = "Shop One", Email = email, Status = "created", AdminUserName = "admin", CreatedUtc = DateTime.UtcNow });
        return true;
    });

    /// <summary>Pays an authority on the gateway stand-in, as the buyer would.</summary>
    public static async Task PayAsync(string url) =>
        (await OutsideServices.Client.PostAsync($"{OutsideServices.Url}/test/zarinpal/{url[(url.LastIndexOf('/') + 1)..]}/paid", null)).EnsureSuccessStatusCode();
}

/// <summary>
/// Each test creates and disposes its own host, so state such as outboxes, sign-ups and orders
/// never leaks between tests.
/// </summary>
public class PlatformTests
{
    /// <summary>
    /// Callbacks answer with redirects, and this returns their target as written.
    /// </summary>
    private static string Location(HttpResponseMessage response) => response.Headers.Location!.ToString();

    [Fact]
    public async Task Public_site_info_shows_what_the_platform_offers()
    {
        await using var host = new PlatformSite();
        var info = await CallAsync(host.Api().GetAsync("api/platform/info"));

        // With a platform directory, e-mail and SMS settings, onboarding shops and licence prices
        // all configured, every public feature flag reports true.
        foreach (var flag in new[] { "signup", "emailCode", "account", "emailLogin", "smsLogin", "onboarding", "licenseSales" })
            Assert.True((bool)info[flag]!, flag);
        Assert.Equal("shops.test", (string)info["baseDomain"]!);
        // The licence price shown is the configured 12-month Basic price of 9000000 rial, and the
        // cloud price below is the 1-month Basic price of 500000.
        Assert.Equal(("Basic", 12, 9000000L), ((string)info["licensePrices"]![0]!["plan"]!, (int)info["licensePrices"]![0]!["months"]!, (long)info["licensePrices"]![0]!["amountRial"]!));
        Assert.Equal(500000L, (long)info["cloudPrices"]![0]!["amountRial"]!);
    }

    [Fact]
    public async Task Without_a_platform_directory_the_public_side_is_closed()
    {
        // A plain ShopHost has no platform directory: activation answers 503, and the account,
        // sign-up and onboarding endpoints answer 404.
        await using var host = new ShopHost();
        var client = host.CreateClient();

        var info = await CallAsync(client.GetAsync("/api/platform/info"));
        Assert.False((bool)info["signup"]! || (bool)info["account"]! || (bool)info["onboarding"]! || (bool)info["licenseSales"]!);
        await CallAsync(client.PostAsJsonAsync("/api/platform/activation", new { code = "x", serverId = "ABCD-EFGH-JKMN-PQRS", activate = true }), HttpStatusCode.ServiceUnavailable);
        await CallAsync(client.PostAsJsonAsync("/api/platform/account/code", new { email = "a@b.test", website = "" }), HttpStatusCode.NotFound);
        await CallAsync(client.PostAsJsonAsync("/api/platform/signup", new { shop = "demo1", shopName = "Demo", mobile = "09123456789", email = "a@b.test", website = "" }), HttpStatusCode.NotFound);
        await CallAsync(client.GetAsync("/api/platform/account/onboarding"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_shop_sign_up_is_confirmed_by_the_emailed_code_and_holds_its_address()
    {
        await using var host = new PlatformSite();
        var client = host.Api();
        Assert.Null((string?)(await CallAsync(client.GetAsync("api/platform/signup/check?shop=demo1")))["problem"]);

        // The shop name is trimmed and lower-cased (" Demo1 " gives demo1), the mobile "+98 912
        // 345 6789" is stored as 09123456789, and the e-mail is lower-cased.
        var started = await CallAsync(client.PostAsJsonAsync("api/platform/signup", new { shop = " Demo1 ", shopName = "Demo", mobile = "+98 912 345 6789", email = "Owner@B.test", website = "" }));
        Assert.Equal("code", (string)started["status"]!);
        var id = (string)started["id"]!;
        await CallAsync(client.PostAsJsonAsync("api/platform/signup/verify", new { id, code = "000000" }), HttpStatusCode.BadRequest);
        // Turns the mailed code into Persian digits, e.g. "123" becomes "۱۲۳", to show that
        // verification accepts them.
        var persian = string.Concat(host.MailedCode("owner@b.test").Select(c => (char)('۰' + (c - '0'))));
        var verified = await CallAsync(client.PostAsJsonAsync("api/platform/signup/verify", new { id, code = persian }));

        // Verification reports the shop's https address under the base domain shops.test.
        Assert.Equal(("verified", "demo1", "https://demo1.shops.test"), ((string)verified["status"]!, (string)verified["shop"]!, (string)verified["address"]!));
        Assert.Equal("09123456789", host.Data.Signups().Single().Mobile);
        // Once verified, demo1 counts as taken, and the check reports a problem.
        Assert.NotNull((string?)(await CallAsync(client.GetAsync("api/platform/signup/check?shop=demo1")))["problem"]);
    }

    [Fact]
    public async Task Sign_up_refuses_bad_addresses_bots_and_a_code_after_five_wrong_tries()
    {
        await using var host = new PlatformSite();
        var client = host.Api();
        // Every listed name is refused, among them a two-letter name, one starting with a digit, a
        // doubled or trailing hyphen, an upper-case letter with an underscore, and shop1, which
        // already exists in tenants.json.
        foreach (var shop in new[] { "ab", "1shop", "ali--m", "ali-", "Ali_m", "review", "elsanix-x", "shop1" })
            Assert.NotNull((string?)(await CallAsync(client.GetAsync($"api/platform/signup/check?shop={shop}")))["problem"]);
        Assert.Null((string?)(await CallAsync(client.GetAsync("api/platform/signup/check?shop=ali-market2")))["problem"]);

        // Builds a valid sign-up form; each call below spoils one field to show that field alone
        // is refused.
        object Form(string website = "", string email = "c@b.test", string mobile = "09121112233") =>
            new { shop = "ali-market", shopName = "Ali", mobile, email, website };
        // A filled website field counts as a bot.
        await CallAsync(client.PostAsJsonAsync("api/platform/signup", Form(website: "http://spam")), HttpStatusCode.BadRequest);
        await CallAsync(client.PostAsJsonAsync("api/platform/signup", Form(email: "not-mail")), HttpStatusCode.BadRequest);
        await CallAsync(client.PostAsJsonAsync("api/platform/signup", Form(mobile: "0912")), HttpStatusCode.BadRequest);
        // None of the refused forms queued a mail.
        Assert.Empty(host.Data.Outbox());

        var id = (string)(await CallAsync(client.PostAsJsonAsync("api/platform/signup", Form())))["id"]!;
        // After five wrong codes the right one is refused too, with a message saying the code has
        // expired.
        for (var i = 0; i < 5; i++)
            await CallAsync(client.PostAsJsonAsync("api/platform/signup/verify", new { id, code = "000000" }), HttpStatusCode.BadRequest);
        var late = await CallAsync(client.PostAsJsonAsync("api/platform/signup/verify", new { id, code = host.MailedCode("c@b.test") }), HttpStatusCode.BadRequest);
        Assert.Contains("منقضی", (string)late["message"]!);
        // An unknown sign-up id answers 404.
        await CallAsync(client.GetAsync("api/platform/signup/status?id=nope"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Account_sign_in_by_email_or_sms_code_opens_a_session_until_logout()
    {
        await using var host = new PlatformSite();
        var anonymous = host.Api();
        // Without a token the account endpoint answers 401.
        await CallAsync(anonymous.GetAsync("api/platform/account"), HttpStatusCode.Unauthorized);
        var id = (string)(await CallAsync(anonymous.PostAsJsonAsync("api/platform/account/code", new { email = "a@b.test", website = "" })))["id"]!;
        await CallAsync(anonymous.PostAsJsonAsync("api/platform/account/login", new { id, code = "000000" }), HttpStatusCode.BadRequest);

        var account = await host.AccountAsync("a@b.test");
        Assert.Equal("a@b.test", (string)(await CallAsync(account.GetAsync("api/platform/account")))["email"]!);

        // A mobile written in Persian digits is normalised to 09125556677, and the code goes out
        // by SMS with the configured template name "code".
        var sms = await CallAsync(anonymous.PostAsJsonAsync("api/platform/account/code", new { mobile = "۰۹۱۲۵۵۵۶۶۷۷", website = "" }));
        Assert.Equal("sms", (string)sms["channel"]!);
        var queued = host.Data.SmsOutbox().Single().Item2;
        Assert.Equal(("09125556677", "code"), (queued.To, queued.Template));
        // The code is the queued message's "token" value.
        var phone = await CallAsync(anonymous.PostAsJsonAsync("api/platform/account/login", new { id = (string)sms["id"]!, code = queued.Tokens["token"] }));
        // For an account signed in by SMS, the email field holds the mobile number.
        Assert.Equal("09125556677", (string)phone["email"]!);

        // Logging out answers 204 and ends the session, so the same token then gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await account.PostAsync("api/platform/account/logout", null)).StatusCode);
        await CallAsync(account.GetAsync("api/platform/account"), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Sms_codes_keep_their_gap_the_review_number_gets_its_fixed_code_and_a_used_code_is_spent()
    {
        await using var host = new PlatformSite();
        var client = host.Api();
        await CallAsync(client.PostAsJsonAsync("api/platform/account/code", new { mobile = "09125555677", website = "" }));
        // A second code for the same number right away answers 429, and a number that is too short
        // answers 400.
        await CallAsync(client.PostAsJsonAsync("api/platform/account/code", new { mobile = "09125555677", website = "" }), (HttpStatusCode)429);
        await CallAsync(client.PostAsJsonAsync("api/platform/account/code", new { mobile = "0912", website = "" }), HttpStatusCode.BadRequest);

        // The ReviewMobile number queues no SMS, so the outbox still holds only the first message.
        // Its fixed code works exactly once, and the second login with it answers 400.
        var review = (string)(await CallAsync(client.PostAsJsonAsync("api/platform/account/code", new { mobile = "09120000000", website = "" })))["id"]!;
        Assert.Single(host.Data.SmsOutbox());
        await CallAsync(client.PostAsJsonAsync("api/platform/account/login", new { id = review, code = "123456" }));
        await CallAsync(client.PostAsJsonAsync("api/platform/account/login", new { id = review, code = "123456" }), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task An_install_code_activates_one_computer_gets_its_signed_licence_and_moves_by_transfer()
    {
        await using var host = new PlatformSite();
        var account = await host.AccountAsync("a@b.test");
        // One install is created for the account, and a second request (here with no mobile) is
        // refused with 400.
        var id = (string)(await CallAsync(account.PostAsJsonAsync("api/platform/account/install", new { name = "My PC shop", mobile = "09121234567" })))["id"]!;
        await CallAsync(account.PostAsJsonAsync("api/platform/account/install", new { name = "Second", mobile = "" }), HttpStatusCode.BadRequest);
        var code = (string)(await CallAsync(account.GetAsync("api/platform/account")))["installs"]![0]!["code"]!;

        var client = host.Api();
        // An empty key means the install code read from the account; any other key is sent as
        // given.
        Task<HttpResponseMessage> Fetch(string server, bool activate, string key = "") =>
            client.PostAsJsonAsync("api/platform/activation", new { code = key == "" ? code : key, serverId = server, version = "1.0.0", activate });
        // An unknown code answers 400, and so does a fetch that does not activate before the code
        // has been activated.
        await CallAsync(Fetch("ABCD-EFGH-JKMN-PQRS", true, "x"), HttpStatusCode.BadRequest);
        await CallAsync(Fetch("ABCD-EFGH-JKMN-PQRS", false), HttpStatusCode.BadRequest);
        // The first activation binds the code to this server and stays pending (202) until the
        // licence is signed. A different server is then refused.
        Assert.True((bool)(await CallAsync(Fetch("ABCD-EFGH-JKMN-PQRS", true), HttpStatusCode.Accepted))["pending"]!);
        await CallAsync(Fetch("WXYZ-EFGH-JKMN-PQRS", true), HttpStatusCode.BadRequest);

        // The admin host signs what is due; the next fetch hands the licence out.
        Assert.Equal(1, host.Services.GetRequiredService<PlatformActivations>().SignDue(p => $"licence {p.ServerId} {p.Plan} {p.Trial}", DateTime.UtcNow));
        Assert.Equal("licence ABCD-EFGH-JKMN-PQRS Chain True", (string)(await CallAsync(Fetch("ABCD-EFGH-JKMN-PQRS", false)))["license"]!);

        // A transfer frees the code and leaves 2 more transfers. The old server then gets 409, a
        // new server may activate, and another account gets 404 for this install.
        Assert.Equal(2, (int)(await CallAsync(account.PostAsJsonAsync("api/platform/account/install/transfer", new { id })))["transfersLeft"]!);
        await CallAsync(Fetch("ABCD-EFGH-JKMN-PQRS", false), HttpStatusCode.Conflict);
        await CallAsync(Fetch("WXYZ-EFGH-JKMN-PQRS", true), HttpStatusCode.Accepted);
        await CallAsync((await host.AccountAsync("other@b.test")).PostAsJsonAsync("api/platform/account/install/transfer", new { id }), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_paid_install_order_returns_to_the_account_and_is_looked_up_by_its_key()
    {
        await using var host = new PlatformSite();
        var account = await host.AccountAsync("a@b.test");
        var client = host.Api();
        // A callback with no authority redirects to the buy page with e=unknown.
        Assert.EndsWith("/buy/?e=unknown", Location(await client.GetAsync("api/platform/license/callback")));
        await CallAsync(client.PostAsJsonAsync("api/platform/license", new { }), HttpStatusCode.NotFound);
        // Only 12 months of a Basic licence is priced, so a 1-month order is refused with 400.
        await CallAsync(account.PostAsJsonAsync("api/platform/account/install/pay", new { name = "Shop PC", plan = "Basic", months = 1 }), HttpStatusCode.BadRequest);

        var url = (string)(await CallAsync(account.PostAsJsonAsync("api/platform/account/install/pay", new { name = "Shop PC", plan = "Basic", months = 12 })))["url"]!;
        Assert.StartsWith(OutsideServices.Url + "/pg/StartPay/", url);
        var authority = url[(url.LastIndexOf('/') + 1)..];
        // This first order stays unpaid, so its callback redirects with paid=failed.
        var order = host.Data.Orders().Single();
        Assert.Contains("paid=failed", Location(await client.GetAsync($"api/platform/license/callback?Authority={authority}&Status=OK")));

        // A second order is paid at the gateway, and its callback sends the buyer back to the
        // account page with the install id and a payment reference.
        var second = (string)(await CallAsync(account.PostAsJsonAsync("api/platform/account/install/pay", new { name = "Shop PC", plan = "Basic", months = 12 })))["url"]!;
        await PlatformSite.PayAsync(second);
        var paid = host.Data.Orders().Last();
        Assert.Contains($"/account/?paid=paid&install={paid.Id}&ref=", Location(await client.GetAsync($"api/platform/license/callback?Authority={paid.Authority}&Status=OK")));

        // An order is looked up by its id together with its own key; the first order's key with
        // the paid order's id answers 404.
        var lookup = await CallAsync(client.GetAsync($"api/platform/license/order?o={paid.Id}&k={paid.Key}"));
        Assert.Equal(("paid", 9000000L), ((string)lookup["status"]!, (long)lookup["amountRial"]!));
        await CallAsync(client.GetAsync($"api/platform/license/order?o={paid.Id}&k={order.Key}"), HttpStatusCode.NotFound);
        // A paid install order shows up on the account as a pending install.
        Assert.True((bool)(await CallAsync(account.GetAsync("api/platform/account")))["installPending"]!);
    }

    [Fact]
    public async Task The_account_pays_for_its_shop_resets_its_admin_and_asks_for_another_shop()
    {
        await using var host = new PlatformSite();
        var account = await host.AccountAsync("a@b.test");
        // Links shop1 to the account, then creates the shop's admin inside shop1's tenant context.
        // The tenant is selected before the scope is opened, so the scope's services act on
        // shop1's database.
        host.ShopCreatedFor("a@b.test");
        var tenants = host.Services.GetRequiredService<ITenantAccessor>();
        using (tenants.Use(tenants.Find("shop1")!))
        await using (var scope = host.Scope())
            await scope.ServiceProvider.GetRequiredService<IInitialAdminService>().EnsureInitialAdminAsync("admin", ShopHost.FirstPassword);

        var shop = (await CallAsync(account.GetAsync("api/platform/account")))["shops"]![0]!;
        // The new shop starts on trial and can be paid for.
        Assert.Equal(("shop1", true, true), ((string)shop["shop"]!, (bool)shop["isTrial"]!, (bool)shop["canPay"]!));
        // A 2-month term is not priced (400), and shop2 does not belong to the account (404).
        await CallAsync(account.PostAsJsonAsync("api/platform/account/shop/pay", new { shop = "shop1", plan = "Basic", months = 2 }), HttpStatusCode.BadRequest);
        await CallAsync(account.PostAsJsonAsync("api/platform/account/shop/pay", new { shop = "shop2", plan = "Basic", months = 1 }), HttpStatusCode.NotFound);
        var url = (string)(await CallAsync(account.PostAsJsonAsync("api/platform/account/shop/pay", new { shop = "shop1", plan = "Basic", months = 1 })))["url"]!;
        await PlatformSite.PayAsync(url);
        // The shop callback carries the shop in its query next to the gateway's Authority and
        // Status.
        var back = Location(await host.Api().GetAsync($"api/platform/account/shop/callback?shop=shop1&Authority={url[(url.LastIndexOf('/') + 1)..]}&Status=OK"));
        Assert.Contains("/account/?paid=paid&shop=shop1&ref=", back);
        Assert.False((bool)(await CallAsync(account.GetAsync("api/platform/account")))["shops"]![0]!["isTrial"]!);

        // The reset returns a new admin password, which is proven by signing in on shop1's own
        // host.
        var reset = await CallAsync(account.PostAsJsonAsync("api/platform/account/shop/reset-admin", new { shop = "shop1" }));
        var shopClient = host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://shop1.shops.test/") });
        Assert.NotNull(await ShopHost.LoginAsync(shopClient, "admin", (string)reset["password"]!));
        await CallAsync((await host.AccountAsync("other@b.test")).PostAsJsonAsync("api/platform/account/shop/reset-admin", new { shop = "shop1" }), HttpStatusCode.NotFound);
        // The shop name is matched without regard to case, so SHOP1 finds shop1.
        Assert.Equal(HttpStatusCode.NoContent, (await account.PostAsJsonAsync("api/platform/account/shop/login/hide", new { shop = "SHOP1" })).StatusCode);
        await CallAsync(account.PostAsJsonAsync("api/platform/account/shop/login/hide", new { shop = "shop2" }), HttpStatusCode.NotFound);

        // firstOnly refuses a new shop with 409 because the account already has one; without it
        // the second shop is verified.
        await CallAsync(account.PostAsJsonAsync("api/platform/account/shop", new { shop = "second-shop", shopName = "Second", mobile = "09121234567", firstOnly = true }), HttpStatusCode.Conflict);
        Assert.Equal("verified", (string)(await CallAsync(account.PostAsJsonAsync("api/platform/account/shop", new { shop = "second-shop", shopName = "Second", mobile = "09121234567" })))["status"]!);
    }

    [Fact]
    public async Task The_owner_sends_the_onboarding_request_a_ticket_a_document_and_pays_a_quote()
    {
        await using var host = new PlatformSite();
        var account = await host.AccountAsync("a@b.test");
        host.ShopCreatedFor("a@b.test");
        const string path = "api/platform/account/onboarding";
        var onTenantHost = host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://shop1.shops.test/") });
        // The onboarding endpoints exist only on the platform host (404 on a shop's host) and
        // require a token (401).
        await CallAsync(onTenantHost.GetAsync(path), HttpStatusCode.NotFound);
        await CallAsync(host.Api().GetAsync(path), HttpStatusCode.Unauthorized);
        Assert.Equal("shop1", (string)(await CallAsync(account.GetAsync(path)))[0]!["shop"]!);

        // Every service listed in PlatformOnboarding.Services, set to none and assisted. Sending
        // only domain is refused, and the full set is saved with each service assigned to the
        // team.
        var services = PlatformOnboarding.Services.ToDictionary(s => s, _ => new { status = "none", mode = "assisted" });
        await CallAsync(account.PutAsJsonAsync($"{path}/shop1", new { channel = "web", activity = "clothes", services = new { domain = services["domain"] } }), HttpStatusCode.BadRequest);
        var saved = await CallAsync(account.PutAsJsonAsync($"{path}/shop1", new { channel = "web", activity = "clothes", services }));
        var caseId = (string)saved["id"]!;
        Assert.Equal("team", (string)saved["services"]!["domain"]!["with"]!);
        await CallAsync(account.PostAsJsonAsync($"{path}/shop1/tickets/domain", new { text = "Which domain?" }));
        // Tickets are accepted only for a known service; "nope" answers 400.
        await CallAsync(account.PostAsJsonAsync($"{path}/shop1/tickets/nope", new { text = "x" }), HttpStatusCode.BadRequest);

        // The team (admin host) asks for a document on the domain and quotes the enamad set-up.
        var onboarding = host.Services.GetRequiredService<PlatformOnboarding>();
        // The review on domain asks the customer for a document, which is what lets the upload
        // below through. The review on enamad marks it quoted, matching the one-line quote of
        // 3,000,000 issued next.
        Assert.True(onboarding.Review(caseId, "domain", new OnboardingReview("needs-info", "none", "inactive", "customer", "ID card", "upload it", null, RequestDocument: true), "team", DateTime.UtcNow));
        Assert.True(onboarding.Review(caseId, "enamad", new OnboardingReview("reviewing", "quoted", "inactive", "team", null, null, null), "team", DateTime.UtcNow));
        var quote = host.Services.GetRequiredService<OnboardingQuotes>().Issue(caseId, [new("enamad", "technical", "Enamad set-up", "once", 3_000_000)], DateTime.UtcNow)!;

        // GIF bytes are refused. The PDF is stored and served back unchanged, and a further upload
        // to domain is then refused.
        await CallAsync(account.PostAsync($"{path}/shop1/documents/domain", Upload("GIF89a"u8.ToArray())), HttpStatusCode.BadRequest);
        var document = await CallAsync(account.PostAsync($"{path}/shop1/documents/domain", Upload("%PDF-1.4 id card"u8.ToArray())));
        Assert.Equal("%PDF-1.4 id card", await account.GetStringAsync($"{path}/shop1/documents/{(string)document["id"]!}"));
        await CallAsync(account.PostAsync($"{path}/shop1/documents/domain", Upload("%PDF-1.4 again"u8.ToArray())), HttpStatusCode.BadRequest);

        Assert.Equal(HttpStatusCode.NoContent, (await account.PostAsync($"{path}/shop1/quotes/{quote.Id}/accept", null)).StatusCode);
        // The same token over plain http cannot pay the quote (404); only the https client gets a
        // gateway URL.
        var plain = host.Api("http");
        plain.DefaultRequestHeaders.Add(CustomerAccounts.TokenHeader, account.DefaultRequestHeaders.GetValues(CustomerAccounts.TokenHeader));
        await CallAsync(plain.PostAsync($"{path}/shop1/quotes/{quote.Id}/pay", null), HttpStatusCode.NotFound);
        var url = (string)(await CallAsync(account.PostAsync($"{path}/shop1/quotes/{quote.Id}/pay", null)))["url"]!;
        Assert.StartsWith(OutsideServices.Url + "/pg/StartPay/", url);
        await PlatformSite.PayAsync(url);
        // After the gateway marks it paid, the quote callback settles the quote, whose invoice
        // number is "ON-" followed by the quote id.
        await host.Api().GetAsync($"{path}/quote-callback/{quote.Id}?Authority={url[(url.LastIndexOf('/') + 1)..]}&Status=OK");
        var paid = (await CallAsync(account.GetAsync($"{path}/shop1/quotes")))[0]!;
        Assert.Equal("ON-" + quote.Id, (string)paid["invoiceNo"]!);
    }

    /// <summary>
    /// Sends the bytes as the multipart field "file" with the file name "document".
    /// </summary>
    private static MultipartFormDataContent Upload(byte[] bytes) => new() { { new ByteArrayContent(bytes), "file", "document" } };

    [Fact]
    public async Task Health_sums_up_the_shops_of_the_host()
    {
        await using var host = new PlatformSite();
        var client = host.CreateClient();
        var health = await CallAsync(client.GetAsync("/health"));
        // The host counts its single shop, shop1. The status may be ok or warning, GET is the only
        // method (POST answers 405).
        Assert.Equal(1, (int)health["shops"]!);
        Assert.Contains((string)health["status"]!, new[] { "ok", "warning" });
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.PostAsync("/health", null)).StatusCode);
    }

    [Fact]
    public async Task The_web_app_folder_is_served_with_its_fallback_to_index_html()
    {
        // Builds a web app folder holding index.html and one hashed asset under assets.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elsanix-webapp-" + Guid.NewGuid().ToString("N")[..12])).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "assets"));
        File.WriteAllText(Path.Combine(folder, "index.html"), "<!doctype html><title>app</title>");
        File.WriteAllText(Path.Combine(folder, "assets", "app-AB12CD34.js"), "console.log(1)");
        await using var host = new WebAppHost(folder);
        var client = host.CreateClient();

        // An unknown client route falls back to index.html, with a frame-ancestors 'none' policy
        // and no-cache. The hashed asset is cached as immutable, a missing asset is a 404 rather
        // than the fallback, and API routes still answer JSON.
        var page = await client.GetAsync("/sales/today");
        Assert.Equal("<!doctype html><title>app</title>", await page.Content.ReadAsStringAsync());
        Assert.Contains("frame-ancestors 'none'", page.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal("no-cache", page.Headers.CacheControl!.ToString());
        Assert.Contains("immutable", (await client.GetAsync("/assets/app-AB12CD34.js")).Headers.CacheControl!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/assets/missing.js")).StatusCode);
        Assert.Equal("application/json", (await client.GetAsync("/api/platform/info")).Content.Headers.ContentType!.MediaType);
    }

    /// <summary>
    /// A plain shop host that also serves the given folder as its web app.
    /// </summary>
    private sealed class WebAppHost(string folder) : ShopHost
    {
        protected override IDictionary<string, string?> Settings
        {
            get
            {
                var settings = base.Settings;
                settings["WebApp:Directory"] = folder;
                return settings;
            }
        }
    }
}
