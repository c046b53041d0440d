/*
 * Tests the central admin host end to end: the admin console command, panel sign-in with a
 * password plus an authenticator or backup code, lockout, the license desk, marketer commissions,
 * onboarding cases, the platform worker, shop deletion, prices, support and the audit log.
 * AdminHost starts the shop program with the platform admin and tenancy settings turned on,
 * pointing every data file at a folder of its own. Most tests get a signed-in panel client from
 * PanelAsync and call the admin HTTP API through it. They then check the JSON "result", the status
 * code, the files written or the audit entries. Fake SMTP and SMS endpoints stand in for outside
 * services, and the worker test polls them.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElsaNix.Web.API.Admin;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

/// <summary>The same program started as the central admin host (PlatformAdmin:Enabled), on its own data folders.</summary>
public sealed class AdminHost : ShopHost
{
    /// <summary>
    /// Set per process and per base database name, so each host writes its accounts, audit,
    /// licenses and payments apart from the shop host's own folder.
    /// </summary>
    public string Folder => Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Environment.ProcessId, Database + "-admin");
    public string Platform(string name) => Path.Combine(Folder, "platform", name);
    /// <summary>
    /// Settings to add on top of the defaults below; it must be filled in before Settings is read,
    /// and a key that is already set makes ToDictionary throw.
    /// </summary>
    public Dictionary<string, string?> Extra { get; } = [];

    /// <summary>
    /// Built from a copy of the base settings, then joined with Extra by
    /// Concat(...).ToDictionary(), so a key that is already set appears twice and throws instead of
    /// being overridden.
    /// </summary>
    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>(base.Settings)
    {
        ["PlatformAdmin:Enabled"] = "true",
        ["PlatformAdmin:AccountsFile"] = Path.Combine(Folder, "accounts.json"),
        ["PlatformAdmin:AuditFile"] = Path.Combine(Folder, "audit.log"),
        ["PlatformAdmin:LicenseFolder"] = Path.Combine(Folder, "licenses"),
        ["PlatformAdmin:OnlineKeyFile"] = Path.Combine(Folder, "online-key.json"),
        ["Tenancy:Enabled"] = "true",
        ["Tenancy:BaseDomain"] = "shops.test",
        ["Tenancy:TenantsFile"] = Path.Combine(Folder, "tenants.json"),
        ["Tenancy:Provisioning:ServerConnectionString"] = "Server=127.0.0.1;User ID=sa;Password=x;TrustServerCertificate=True",
        ["Platform:Directory"] = Path.Combine(Folder, "platform"),
        ["Platform:NotifyEmail"] = "office@platform.test",
        ["Platform:Smtp:Host"] = "127.0.0.1",
        ["Platform:Smtp:Port"] = $"{OutsideServices.SmtpPort}",
        ["Platform:Smtp:Ssl"] = "false",
        ["Platform:Smtp:From"] = "noreply@platform.test",
        ["Platform:Sms:ShopReadyTemplate"] = "shop-ready",
        ["Sms:ApiKey"] = "platform-key",
        ["Payments:Directory"] = Path.Combine(Folder, "payments"),
        ["Payments:SettingsFile"] = Path.Combine(Folder, "payments-settings.json"),
    }.Concat(Extra).ToDictionary();

    /// <summary>A client of the panel: https (the session cookie is Secure) and the panel's own header.</summary>
    public HttpClient Panel()
    {
        // The base address is https so that the Secure session cookie is kept and sent back on
        // later requests.
        var client = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        // Without this header the login is refused with 403, as the sign-in test shows.
        client.DefaultRequestHeaders.Add(PlatformAdminHost.CsrfHeader, "1");
        return client;
    }

    /// <summary>A new panel admin (as admin create makes one), signed in with a backup code.</summary>
    public async Task<HttpClient> PanelAsync()
    {
        var client = Panel();
        // The account is created through the service rather than over HTTP; its first backup code
        // is used up by the login below, so tests that log in again must use a later code.
        var alice = Services.GetRequiredService<AdminAccounts>().Create("alice");
        (await client.PostAsJsonAsync("/api/admin/auth/login", new { userName = "alice", alice.Password, code = alice.BackupCodes[0] })).EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>
    /// Builds an id of "t" plus the first 10 hex digits of a fresh GUID, for example "t3f9a0c12be":
    /// 11 lowercase characters that start with a letter, and new on each call.
    /// </summary>
    public static string NewShop() => "t" + Guid.NewGuid().ToString("N")[..10];
}

public class AdminTests
{
    /// <summary>
    /// Reads the response body as JSON and returns its "result" member; the null-forgiving
    /// operators mean a missing member fails with a NullReferenceException rather than an
    /// assertion.
    /// </summary>
    private static async Task<JsonNode> Result(Task<HttpResponseMessage> call) => (await ShopHost.Json(await call))!["result"]!;

    private static async Task<HttpStatusCode> Status(Task<HttpResponseMessage> call) => (await call).StatusCode;

    /// <summary>RFC 6238 at the present 30-second step, as the admin's phone computes it.</summary>
    private static string PhoneCode(byte[] secret)
    {
        // The counter is the number of whole 30-second steps since the Unix epoch, written
        // big-endian into 8 bytes.
        var step = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(step, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(secret, step);
        // Dynamic truncation: the low 4 bits of the last hash byte give an offset, the 4 bytes
        // there are read big-endian and the sign bit is masked off, then the result is taken mod
        // 10^6. For example, 0x01234567 = 19088743 gives 88743, printed as "088743".
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 15)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task The_admin_command_creates_lists_resets_unlocks_and_deletes_panel_admins()
    {
        await using var host = new AdminHost();
        // Runs the command in process with "admin" put in front of the arguments and returns its
        // exit code. In this test 0 means done, 1 means refused and 2 means a missing confirmation
        // or an unknown subcommand.
        int Run(StringWriter output, params string[] args) => AdminCommand.Run(host.Services, ["admin", .. args], output);

        var created = new StringWriter();
        Assert.Equal(0, Run(created, "create", "Carol"));
        var accounts = host.Services.GetRequiredService<AdminAccounts>();
        // The lookup is by "carol" although the account was created as "Carol", so the name is
        // stored or matched without regard to case; that is also why the second create below is
        // refused.
        var first = accounts.Find("carol")!;
        // Takes the password from the text that follows the command's label in its output; the
        // backup codes are found as two groups of 4 characters from a-z and 2-9.
        var password = Regex.Match(created.ToString(), "رمز ورود: (\\S+)").Groups[1].Value;
        var codes = Regex.Matches(created.ToString(), "\\b[a-z2-9]{4}-[a-z2-9]{4}\\b").Select(m => m.Value).ToList();
        Assert.Equal(10, codes.Count);
        // Signs in with the last of the 10 backup codes to show that the printed password and
        // codes work.
        Assert.Equal(AdminSignInStatus.Ok, accounts.SignIn("carol", password, codes[9], null, DateTime.UtcNow).Status);
        Assert.Equal(1, Run(new StringWriter(), "create", "carol"));
        Assert.Equal(1, Run(new StringWriter(), "create", "x"));

        Assert.Equal(0, Run(new StringWriter(), "reset", "carol"));
        var reset = accounts.Find("carol")!;
        // A reset issues a new password hash and a new authenticator secret.
        Assert.NotEqual(first.PasswordHash, reset.PasswordHash);
        Assert.NotEqual(first.TotpSecret, reset.TotpSecret);
        Assert.Equal(0, Run(new StringWriter(), "unlock", "carol"));

        var list = new StringWriter();
        Assert.Equal(0, Run(list, "list"));
        Assert.StartsWith("carol\t", list.ToString());
        // Deleting without the matching --confirm returns 2 and leaves the account in place.
        Assert.Equal(2, Run(new StringWriter(), "delete", "carol"));
        Assert.Equal(0, Run(new StringWriter(), "delete", "carol", "--confirm=carol"));
        Assert.Null(accounts.Find("carol"));
        Assert.Equal(1, Run(new StringWriter(), "unlock", "carol"));
        Assert.Equal(2, Run(new StringWriter(), "rename", "carol"));

        // Newest first. Only the four runs that changed something are audited: list, the refused
        // creates, the failed unlock and the unknown subcommand add no entry.
        Assert.Equal(["admin.delete", "admin.unlock", "admin.reset", "admin.create"],
            host.Services.GetRequiredService<AdminAudit>().Latest(10).Select(e => e.Action));
    }

    [Fact]
    public async Task The_online_signing_key_is_Windows_only_so_license_key_create_refuses_here_and_info_finds_none()
    {
        await using var host = new AdminHost();
        var info = new StringWriter();
        // With no signing key, info exits with 1 and tells the operator to run the create
        // subcommand.
        Assert.Equal(1, AdminCommand.Run(host.Services, ["admin", "license-key", "info"], info));
        Assert.Contains("license-key create", info.ToString());
        // The test expects create to throw on this platform and to leave no key file behind.
        Assert.Throws<PlatformNotSupportedException>(() => AdminCommand.Run(host.Services, ["admin", "license-key", "create"], new StringWriter()));
        Assert.False(File.Exists(Path.Combine(host.Folder, "online-key.json")));
        Assert.Equal(2, AdminCommand.Run(host.Services, ["admin", "license-key", "show"], new StringWriter()));
    }

    [Fact]
    public async Task A_panel_admin_signs_in_with_the_password_and_an_authenticator_code_or_a_backup_code()
    {
        await using var host = new AdminHost();
        var accounts = host.Services.GetRequiredService<AdminAccounts>();
        var alice = accounts.Create("alice");
        // The stored secret is protected; it is unprotected here so the test can compute the same
        // TOTP code as a phone would.
        var secret = AdminAccounts.Unprotect(accounts.Find("alice")!.TotpSecret);
        var panel = host.Panel();
        Task<HttpResponseMessage> Login(string password, string code) =>
            panel.PostAsJsonAsync("/api/admin/auth/login", new { userName = "alice", password, code });

        Assert.Equal(HttpStatusCode.Unauthorized, await Status(panel.GetAsync("/api/admin/auth/me")));
        var code = PhoneCode(secret);
        // The code is computed once and reused below to show that the same authenticator code
        // cannot be accepted twice.
        Assert.Equal("alice", (string?)(await Result(Login(alice.Password, code)))["userName"]);
        // Signing in with a TOTP code uses no backup code, so all 10 are still left.
        Assert.Equal(10, (int)(await Result(panel.GetAsync("/api/admin/auth/me")))["backupCodesLeft"]!);
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(Login(alice.Password, code)));

        // A backup code is accepted in upper case and is used up: 9 are left and the same code is
        // then refused.
        Assert.Equal(9, (int)(await Result(Login(alice.Password, alice.BackupCodes[3].ToUpperInvariant())))["backupCodesLeft"]!);
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(Login(alice.Password, alice.BackupCodes[3])));
        // A good backup code does not make up for a wrong password.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(Login("Wrong-Password-1", alice.BackupCodes[4])));

        var offPanel = host.Panel();
        offPanel.DefaultRequestHeaders.Remove(PlatformAdminHost.CsrfHeader);
        Assert.Equal(HttpStatusCode.Forbidden, await Status(offPanel.PostAsJsonAsync("/api/admin/auth/login", new { userName = "alice", alice.Password, code = alice.BackupCodes[5] })));
        // The admin host does not serve the platform's own info route.
        Assert.Equal(HttpStatusCode.NotFound, await Status(panel.GetAsync("/api/platform/info")));
    }

    [Fact]
    public async Task Failures_lock_the_panel_admin_and_a_new_password_ends_every_session()
    {
        await using var host = new AdminHost();
        var panel = await host.PanelAsync();
        var accounts = host.Services.GetRequiredService<AdminAccounts>();
        // The reset ends the session that PanelAsync opened, even though the panel client still
        // holds its cookie.
        var codes = accounts.Reset("alice");
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(panel.GetAsync("/api/admin/auth/me")));

        Assert.Equal(HttpStatusCode.OK, await Status(panel.PostAsJsonAsync("/api/admin/auth/login", new { userName = "alice", codes.Password, code = codes.BackupCodes[0] })));
        var change = new { current = codes.Password, code = codes.BackupCodes[1], newPassword = "aaaaaaaaaaaa" };
        // A weak new password is refused, and the backup code it carried is not used up, since the
        // next request uses it again and succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync("/api/admin/auth/password", change)));
        Assert.Equal(HttpStatusCode.OK, await Status(panel.PostAsJsonAsync("/api/admin/auth/password", change with { newPassword = "Panel-Alice-2026" })));
        // Changing the password also ends the session that made the change.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(panel.GetAsync("/api/admin/auth/me")));

        var login = new { userName = "alice", password = "not-it", code = codes.BackupCodes[2] };
        // Four wrong passwords return 401; the fifth returns 423 Locked.
        for (var i = 1; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(panel.PostAsJsonAsync("/api/admin/auth/login", login)));
        Assert.Equal((HttpStatusCode)423, await Status(panel.PostAsJsonAsync("/api/admin/auth/login", login)));
        // While the account is locked, even the right password is refused with 423.
        Assert.Equal((HttpStatusCode)423, await Status(panel.PostAsJsonAsync("/api/admin/auth/login", login with { password = "Panel-Alice-2026" })));
        AdminCommand.Run(host.Services, ["admin", "unlock", "alice"], new StringWriter());
        // After the unlock command the right password gets in with backup code 2; the failed tries
        // above did not use that code up.
        Assert.Equal(HttpStatusCode.OK, await Status(panel.PostAsJsonAsync("/api/admin/auth/login", login with { password = "Panel-Alice-2026" })));
    }

    /// <summary>A paid online payment of a shop, kept by the program's own payment store.</summary>
    private static void Paid(AdminHost host, string shop, long amountRial)
    {
        // Payments are kept per shop, so the write is done inside a tenant scope, which the using
        // declaration ends when the method returns.
        using var _ = host.Services.GetRequiredService<ITenantAccessor>().Use(new Tenant(shop, "-"));
        host.Services.GetRequiredService<PaymentStore>().Update(list =>
        {
            // The id is "p" plus the number of payments already in the list, so each call adds the
            // next id; the callback returns true for the store's Update.
            list.Add(new PaymentRecord { Id = "p" + list.Count, Plan = "Business", Months = 1, AmountRial = amountRial, Status = "paid", CreatedUtc = DateTime.UtcNow, CompletedUtc = DateTime.UtcNow });
            return true;
        });
    }

    [Fact]
    public async Task The_license_desk_keeps_customers_and_refuses_to_issue_while_there_is_no_online_signing_key()
    {
        await using var host = new AdminHost();
        var panel = await host.PanelAsync();
        var desk = await Result(panel.GetAsync("/api/admin/licenses"));
        // No signing key exists in the test folder, so the desk reports none.
        Assert.Null(desk["key"]);
        Assert.Contains("Business", desk["plans"]!.AsArray().Select(p => (string?)p!["code"]));

        var id = (string)(await Result(panel.PostAsJsonAsync("/api/admin/licenses/customers", new { name = "Sara Books", phone = "09120000001" })))["id"]!;
        await panel.PutAsJsonAsync($"/api/admin/licenses/customers/{id}", new { name = "Sara Books Co", serverId = "ABCD-EFGH-JKMN-PQRS" });
        Assert.Equal("Sara Books Co", (string?)(await Result(panel.GetAsync($"/api/admin/licenses/customers/{id}")))["customer"]!["customer"]!["name"]);
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync("/api/admin/licenses/customers", new { name = "" })));
        // A refused e-mail changes nothing: no new customer, no new name.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync("/api/admin/licenses/customers", new { name = "Ghost", email = "not-mail" })));
        // Refused customer edits leave the stored data unchanged, as the single saved record with
        // its earlier name shows below.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PutAsJsonAsync($"/api/admin/licenses/customers/{id}", new { name = "Renamed", email = "not-mail" })));

        var issue = await panel.PostAsJsonAsync("/api/admin/licenses", new { customerId = id, plan = "Business", months = 12 });
        // Issuing fails with 400 and tells the operator to create the signing key; no license is
        // recorded.
        Assert.Equal(HttpStatusCode.BadRequest, issue.StatusCode);
        Assert.Contains("license-key create", (string?)(await ShopHost.Json(issue))!["message"]);
        Assert.Empty((await Result(panel.GetAsync($"/api/admin/licenses/customers/{id}")))["licenses"]!.AsArray());

        await panel.PostAsJsonAsync($"/api/admin/licenses/customers/{id}/archive", new { archived = true });
        // The sales book is a JSON file in the license folder; it holds exactly one customer, now
        // archived.
        var saved = Assert.Single(JsonNode.Parse(File.ReadAllText(Path.Combine(host.Folder, "licenses", "sales-book.json")))!["customers"]!.AsArray())!;
        Assert.Equal(("Sara Books Co", true), ((string?)saved["name"], (bool)saved["archived"]!));
        // Newest first: the refused issue is still audited, while the three refused customer
        // requests are not, so the two customer entries are the create and the rename.
        Assert.Equal(["license.archive", "license.issue", "license.customer", "license.customer"],
            host.Services.GetRequiredService<AdminAudit>().Latest(4).Select(e => e.Action));
    }

    [Fact]
    public async Task A_marketer_earns_a_commission_on_each_paid_payment_of_a_shop_referred_to_them_after_the_referral()
    {
        await using var host = new AdminHost();
        var panel = await host.PanelAsync();
        var shop = AdminHost.NewShop();
        // Paid before the referral exists, so it earns no commission and no book entry.
        Paid(host, shop, 2_000_000);
        var ali = (string)(await Result(panel.PostAsJsonAsync("/api/admin/marketers", new { code = "ali25", name = "Ali", percent = 15, renewals = true, active = true })))["id"]!;
        // A marketer code must be unique, and a referral target must be a valid shop id.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync("/api/admin/marketers", new { code = "ali25", name = "Other", active = true })));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync("/api/admin/marketers/referrals", new { kind = "shop", target = "not a shop", marketerId = ali })));
        // The target is sent in upper case and still matches the lowercase shop id.
        await panel.PostAsJsonAsync("/api/admin/marketers/referrals", new { kind = "shop", target = shop.ToUpperInvariant(), marketerId = ali });

        Paid(host, shop, 1_000_000);
        // The book is fetched twice; only the second response is checked, and it must still hold
        // exactly one entry for the single paid payment after the referral.
        await panel.GetAsync("/api/admin/marketers");
        var book = await Result(panel.GetAsync("/api/admin/marketers"));
        var sale = book["entries"]!.AsArray().Single()!;
        // From the 1,000,000 payment, a fee of 10,000 leaves a net of 990,000, and 15% of 990,000
        // is the 148,500 commission; the test expects the entry to be marked as a renewal.
        Assert.Equal(("shop:" + shop, true, 10_000L, 990_000L, 148_500L),
            ((string?)sale["customer"], (bool)sale["renewal"]!, (long)sale["feeRial"]!, (long)sale["netRial"]!, (long)sale["amountRial"]!));

        var payout = await Result(panel.PostAsJsonAsync($"/api/admin/marketers/{ali}/entries", new { kind = "payout", amountRial = 100_000, note = "cash" }));
        // A payout of 100,000 brings the balance from 148,500 down to 48,500; deleting the payout
        // restores it.
        Assert.Equal(48_500, (long)(await Result(panel.GetAsync("/api/admin/marketers")))["marketers"]![0]!["balanceRial"]!);
        await panel.PostAsync($"/api/admin/marketers/entries/{payout["id"]}/delete", null);
        Assert.Equal(148_500, (long)(await Result(panel.GetAsync("/api/admin/marketers")))["marketers"]![0]!["balanceRial"]!);
    }

    [Fact]
    public async Task The_team_reviews_an_onboarding_case_asks_for_a_document_reads_it_and_quotes_a_completed_service()
    {
        // Extra registers "pilot" as an onboarding shop and gives its tenant a connection string,
        // before the host first builds its services.
        await using var host = new AdminHost { Extra = { ["Platform:OnboardingShops:0"] = "pilot", ["Tenancy:Tenants:pilot:ConnectionString"] = "Server=127.0.0.1;Database=pilot" } };
        var panel = await host.PanelAsync();
        var data = host.Services.GetRequiredService<PlatformData>();
        // The signup gives the case an owner e-mail and shop that the onboarding save below refers
        // to.
        data.Signups(list => { list.Add(new SignupRecord { Id = "s1", Shop = "pilot", ShopName = "Pilot", Email = "owner@pilot.test", Status = "created" }); return true; });
        var onboarding = host.Services.GetRequiredService<PlatformOnboarding>();
        var id = onboarding.Save("owner@pilot.test", "pilot", new OnboardingRequest("web", "books",
            PlatformOnboarding.Services.ToDictionary(s => s, _ => new OnboardingChoice("pending", "assisted"))), DateTime.UtcNow).Id;

        Assert.True((bool)(await Result(panel.GetAsync("/api/admin/onboarding/availability"))));
        Assert.Equal(id, (string?)(await Result(panel.GetAsync("/api/admin/onboarding?with=team")))["items"]![0]!["id"]);
        // A needs-info update sent to the customer without a deficiency or next step is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PutAsJsonAsync($"/api/admin/onboarding/{id}/enamad",
            new { execution = "needs-info", payment = "none", activation = "inactive", with = "customer" })));
        await panel.PutAsJsonAsync($"/api/admin/onboarding/{id}/enamad", new { execution = "needs-info", payment = "none", activation = "inactive",
            with = "customer", deficiency = "the licence scan", nextStep = "upload it", requestDocument = true });
        // The customer's upload for the requested document is made through the service directly;
        // afterwards the service is back with the team.
        var document = onboarding.Upload(id, "enamad", "%PDF-1.4 scan"u8.ToArray(), DateTime.UtcNow);
        Assert.Equal("%PDF-1.4 scan", await panel.GetStringAsync($"/api/admin/onboarding/{id}/documents/{document.Id}"));
        Assert.Equal("team", (string?)(await Result(panel.GetAsync($"/api/admin/onboarding/{id}")))["request"]!["services"]!["enamad"]!["with"]);

        object Line(string service) => new { lines = new[] { new { service, kind = "result", description = "Registration", terms = "one year", amountRial = 2_000_000 } } };
        // A quote for a service is refused until that service is marked complete; after the update
        // below, the same quote is accepted with its 2,000,000 total.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync($"/api/admin/onboarding/{id}/quotes", Line("domain"))));
        await panel.PutAsJsonAsync($"/api/admin/onboarding/{id}/domain", new { execution = "complete", payment = "quoted", activation = "ready", with = "team" });
        Assert.Equal(2_000_000, (long)(await Result(panel.PostAsJsonAsync($"/api/admin/onboarding/{id}/quotes", Line("domain"))))["amountRial"]!);
        Assert.Equal(HttpStatusCode.NotFound, await Status(panel.GetAsync("/api/admin/onboarding/nope")));
    }

    [Fact]
    public async Task The_platform_worker_makes_shops_of_verified_signups_and_sends_the_queued_texts_and_mails_at_start()
    {
        await using var host = new AdminHost();
        // Random phone numbers keep this test's messages apart from others in the shared fake SMS
        // log.
        var (shop, mobile, phone) = (AdminHost.NewShop(), "0912" + Random.Shared.Next(1_000_000, 9_999_999), "0935" + Random.Shared.Next(1_000_000, 9_999_999));
        var email = shop + "@owner.test";
        void Seed(string name, object value)
        {
            // The files are written before host.Services is first used below, which starts the
            // host and its worker, so the worker finds them at start.
            Directory.CreateDirectory(Path.GetDirectoryName(host.Platform(name))!);
            File.WriteAllText(host.Platform(name), System.Text.Json.JsonSerializer.Serialize(value, value.GetType(), System.Text.Json.JsonSerializerOptions.Web));
        }
        // s1 is a verified signup to be made into a shop, s2 has a shop id that is not valid, and
        // s3 is a created signup whose login window ended a day ago.
        Seed("signups.json", new[] {
            new SignupRecord { Id = "s1", Shop = shop, ShopName = "Corner", Email = email, Status = "verified", AdminUserName = "boss" },
            new SignupRecord { Id = "s2", Shop = "Not A Shop", Email = "bad@owner.test", Status = "verified" },
            new SignupRecord { Id = "s3", Shop = "old", Email = "old@owner.test", Status = "created", SealedPassword = PlatformData.Seal("x"), LoginUntilUtc = DateTime.UtcNow.AddDays(-1) } });
        Seed("accounts.json", new[] { new CustomerAccount { Email = email, VerifiedMobile = phone } });
        Seed("orders.json", new[] { new LicenseOrder { Id = "o1", ServerId = "ABCDEFGHJKMNPQRS", Plan = "Business", Months = 12, Name = "Local", Status = "paid" } });
        // One code message is still valid and one has expired, so only the first may be sent.
        Seed("sms/1.json", new OutboxSms { To = mobile, Template = "code", Tokens = new() { ["token"] = "123456" }, ExpiresUtc = DateTime.UtcNow.AddHours(1) });
        Seed("sms/2.json", new OutboxSms { To = mobile, Template = "code", Tokens = new() { ["token"] = "999999" }, ExpiresUtc = DateTime.UtcNow.AddHours(-1) });

        var data = host.Services.GetRequiredService<PlatformData>();
        // Waits up to 600 × 100 ms = 60 seconds for the fake mail service to receive a mail to the
        // new shop's owner, which shows the worker has handled s1.
        for (var i = 0; i < 600 && !(await OutsideServices.Client.GetStringAsync(OutsideServices.Url + "/test/mail")).Contains(email); i++)
            await Task.Delay(100);

        var signups = data.Signups().ToDictionary(s => s.Id);
        Assert.Equal(("created", "boss"), (signups["s1"].Status, signups["s1"].AdminUserName));
        // The shop's login password is sealed in the data folder, not only base64-encoded.
        var password = (string)System.Text.Json.JsonSerializer.SerializeToNode(signups["s1"].Login(DateTime.UtcNow))!["password"]!;
        // The base64 of the shop's login password must not appear in the data file.
        Assert.DoesNotContain(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)), File.ReadAllText(host.Platform("signups.json")));
        Assert.Equal("failed", signups["s2"].Status);
        Assert.NotNull(signups["s2"].Problem);
        // The expired login's sealed password has been cleared.
        Assert.Null(signups["s3"].SealedPassword);
        Assert.Contains(ActivatorUtilities.CreateInstance<TenantProvisioner>(host.Services).List(), t => t.Id == shop && !t.Disabled);

        var texts = JsonNode.Parse(await OutsideServices.Client.GetStringAsync(OutsideServices.Url + "/test/sms"))!.AsArray().Where(m => (string?)m!["receptor"] == mobile);
        Assert.Equal(["123456"], texts.Select(m => (string?)m!["tokens"]!["token"]));
        // The shop-ready text goes to the owner's verified phone from accounts.json; it is still
        // queued, while the queued code text was sent.
        Assert.Equal([(phone, "shop-ready")], data.SmsOutbox().Select(m => (m.Item2.To, m.Item2.Template)));
        // The paid license order stays paid and records a problem that points to the missing
        // signing key.
        Assert.Contains("license-key create", data.Orders().Single().Problem);
        Assert.Equal("paid", data.Orders().Single().Status);
    }

    [Fact]
    public async Task The_panel_creates_lists_and_deletes_shops_and_counts_their_payments()
    {
        await using var host = new AdminHost();
        var panel = await host.PanelAsync();
        var shop = AdminHost.NewShop();
        var created = await Result(panel.PostAsJsonAsync("/api/admin/shops", new { id = shop, name = "Corner", branch = "Center", admin = "boss" }));
        // The new shop's admin gets a 14-character generated password.
        Assert.Equal(("boss", 14), ((string?)created["adminUserName"], ((string)created["adminPassword"]!).Length));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PostAsJsonAsync("/api/admin/shops", new { id = shop })));
        Paid(host, shop, 900_000);

        var listed = (await Result(panel.GetAsync("/api/admin/shops"))).AsArray().Single()!;
        // Each AdminHost has its own data folder, so the new shop is the only one listed; it
        // starts as a trial with no problem.
        Assert.Equal(("Corner", true, null), ((string?)listed["name"], (bool)listed["isTrial"]!, (string?)listed["problem"]));
        var dashboard = await Result(panel.GetAsync("/api/admin/dashboard"));
        // One shop, one of them on trial, and one payment of 900,000 this month.
        Assert.Equal((1, 1, 900_000L, 1), ((int)dashboard["shops"]!, (int)dashboard["trial"]!, (long)dashboard["monthRevenueRial"]!, (int)dashboard["monthPayments"]!));
        Assert.Equal(1, (int)(await Result(panel.GetAsync("/api/admin/payments")))["total"]!);

        Task<HttpResponseMessage> Delete(string confirm) => panel.PostAsJsonAsync($"/api/admin/shops/{shop}/delete", new { confirm, keepDatabase = false, noBackup = false });
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Delete("other")));
        // The right confirmation is still refused while the shop is enabled; the message points to
        // the tenant disable command.
        Assert.Contains("tenant disable", (string?)(await ShopHost.Json(await Delete(shop)))!["message"]);
        ActivatorUtilities.CreateInstance<TenantProvisioner>(host.Services).SetDisabled(shop, true);
        var deleted = await Result(Delete(shop));
        // With keepDatabase and noBackup both false, the database is dropped and the backup file
        // it reports exists.
        Assert.True((bool)deleted["deleted"]!["databaseDropped"]!);
        Assert.True(File.Exists((string)deleted["deleted"]!["backupPath"]!));

        Assert.Empty((await Result(panel.GetAsync("/api/admin/shops"))).AsArray());
        // A deleted shop's payments leave the default totals but are still listed, marked
        // shopDeleted, when includeDeleted is asked for.
        Assert.Equal(0, (int)(await Result(panel.GetAsync("/api/admin/payments")))["total"]!);
        Assert.True((bool)(await Result(panel.GetAsync("/api/admin/payments?includeDeleted=true")))["items"]![0]!["shopDeleted"]!);
    }

    [Fact]
    public async Task The_panel_sets_the_prices_answers_the_support_inbox_and_shows_the_latest_audit()
    {
        await using var host = new AdminHost();
        var panel = await host.PanelAsync();
        var settings = Path.Combine(host.Folder, "payments-settings.json");
        // Another setting is already in the file, and the price update must keep it.
        File.WriteAllText(settings, """{ "Payments": { "Zarinpal": { "MerchantId": "kept" } } }""");
        await panel.PutAsJsonAsync("/api/admin/prices", new { pricesRial = new { Business = new Dictionary<string, long> { ["1"] = 900_000, ["12"] = 9_000_000 } } });
        var written = File.ReadAllText(settings);
        // A body with a wrong member name is refused, and the file stays byte for byte as the
        // first update wrote it.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PutAsJsonAsync("/api/admin/prices", new { priceRial = new { Business = new { } } })));
        Assert.Equal(written, File.ReadAllText(settings));
        // The file is read back through configuration binding, as the program reads it: the kept
        // setting, two prices and 9,000,000 for 12 months of Business.
        var saved = new ConfigurationBuilder().AddJsonFile(settings).Build().GetSection("Payments").Get<PaymentOptions>()!;
        Assert.Equal(("kept", 2, 9_000_000L), (saved.Zarinpal.MerchantId, saved.Prices().Count, saved.PriceOf("Business", 12)));

        var message = host.Services.GetRequiredService<PlatformSupport>().Send("corner", 3, "sara",
            new SupportInput("problem", "The receipt printer stops", null, "Corner", "1.0", "pc"), "1.0", null, DateTime.UtcNow);
        Assert.Equal(message.Id, (string?)(await Result(panel.GetAsync("/api/admin/support")))["items"]![0]!["id"]);
        var answered = await Result(panel.PutAsJsonAsync($"/api/admin/support/{message.Id}", new { reply = "Update the driver." }));
        // A reply keeps the message open and records the signed-in admin as the one who replied.
        Assert.Equal(("open", "alice"), ((string?)answered["status"], (string?)answered["repliedBy"]));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(panel.PutAsJsonAsync($"/api/admin/support/{message.Id}", new { status = "done" })));
        Assert.Equal(HttpStatusCode.NotFound, await Status(panel.PutAsJsonAsync("/api/admin/support/nope", new { status = "closed" })));

        var audit = (await Result(panel.GetAsync("/api/admin/audit?count=3"))).AsArray().Select(e => (string?)e!["action"]);
        // Newest first: the refused price update and the refused status change add no entry.
        Assert.Equal(["support.answer", "prices", "login"], audit);
    }
}
