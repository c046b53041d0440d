/*
 * Tests the shop's outgoing mail end to end against an SMTP sink whose log is read over HTTP. It
 * covers saving SMTP settings, test mails and their kept error, confirming a user's own address
 * with a mailed six-digit code, and the scheduled digest and backup alert with their unsubscribe
 * link. Every test reads mail through MailsToAsync, which filters the sink's whole log by
 * recipient, so each test uses addresses made unique by Address. SmtpAsync must run before any
 * step that sends, and ConfirmAsync must run before a user can receive scheduled mail.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.CatalogTests;

namespace ElsaNix.Web.Tests.Api;

public class EmailTests
{
    /// <summary>An address of this test alone, as the mail sink is shared by the whole run.</summary>
    private static string Address(string name) => $"{name}-{Guid.NewGuid():N}@example.com";

    /// <summary>The plain-text parts of the mails the SMTP sink took for this address, oldest first.</summary>
    internal static async Task<List<string>> MailsToAsync(string address)
    {
        // Fetches every mail in the sink and keeps those that list this address among their
        // recipients. From each it pulls the base64 body of the UTF-8 plain-text part, removing
        // the line breaks inside the base64 before decoding.
        var mails = (await OutsideServices.Client.GetFromJsonAsync<JsonArray>(OutsideServices.Url + "/test/mail"))!;
        return mails.Where(m => m!["to"]!.AsArray().Any(t => (string?)t == address))
            .Select(m => Regex.Match((string)m!["data"]!, "Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n([A-Za-z0-9+/=\r\n]+)"))
            .Select(t => Encoding.UTF8.GetString(Convert.FromBase64String(t.Groups[1].Value.Replace("\r\n", ""))))
            .ToList();
    }

    /// <summary>The shop's SMTP set to the services stand-in's sink, the daily digest due from midnight.</summary>
    internal static Task<JsonNode> SmtpAsync(HttpClient admin, bool ssl = false) =>
        CallAsync(admin.PutAsJsonAsync("/api/Email/settings", new
        {
            enabled = true, smtpHost = "127.0.0.1", smtpPort = OutsideServices.SmtpPort, smtpSsl = ssl,
            fromAddress = "shop@example.com", digestHour = 0
        }));

    /// <summary>Registers the address and confirms it with the code that arrives by mail.</summary>
    private static async Task<JsonNode> ConfirmAsync(HttpClient user, string address)
    {
        await CallAsync(user.PostAsJsonAsync("/api/Email/me/code", new { address }));
        // Reads the first six-digit run from the newest mail to the address, so any earlier code
        // mailed there is ignored.
        var code = Regex.Match((await MailsToAsync(address)).Last(), @"\d{6}").Value;
        return (await CallAsync(user.PostAsJsonAsync("/api/Email/me/confirm", new { code })))["result"]!;
    }

    /// <summary>A second admin, kian (the trial's plan gives other roles no room), signed in after the forced change of password.</summary>
    internal static async Task<HttpClient> SecondAdminAsync(ShopHost host, HttpClient admin)
    {
        // The new admin signs in and then must change the password; the token returned by
        // change-password replaces the login token, which is why kian is authorised twice.
        await CallAsync(admin.PostAsJsonAsync("/api/Users/add", new { userName = "kian", password = "Staff-Pass-2024", isActive = true, branchId = 1, roles = new[] { "Admin" } }));
        var kian = host.CreateClient();
        ShopHost.Authorize(kian, (await ShopHost.LoginAsync(kian, "kian", "Staff-Pass-2024"))!);
        ShopHost.Authorize(kian, (await CallAsync(kian.PostAsJsonAsync("/api/Auth/change-password", new { currentPassword = "Staff-Pass-2024", newPassword = "Own-Pass-Word-7" })))["result"]!);
        return kian;
    }

    /// <summary>
    /// Requires 400 and returns the response's message so tests can compare the exact refusal text.
    /// </summary>
    internal static async Task<string> RefusedAsync(Task<HttpResponseMessage> call) =>
        (string)(await CallAsync(call, HttpStatusCode.BadRequest))["message"]!;

    [Fact]
    public async Task The_admin_saves_the_shop_smtp_and_a_test_mail_reaches_the_sink()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Port 0 is outside the allowed 1 to 65535 and is refused.
        Assert.Equal("پورت SMTP باید بین ۱ تا ۶۵۵۳۵ باشد", await RefusedAsync(admin.PutAsJsonAsync("/api/Email/settings",
            new { enabled = true, smtpHost = "127.0.0.1", smtpPort = 0, fromAddress = "shop@example.com", digestHour = 8 })));

        var saved = (await SmtpAsync(admin))["result"]!;
        // No SMTP password was sent, so passwordConfigured stays false.
        Assert.Equal((true, OutsideServices.SmtpPort, "shop@example.com", false), ((bool)saved["enabled"]!, (int)saved["smtpPort"]!, (string?)saved["fromAddress"], (bool)saved["passwordConfigured"]!));
        Assert.Equal("http://localhost", (string?)(await CallAsync(admin.GetAsync("/api/Email/settings")))["result"]!["publicUrl"]);

        Assert.StartsWith("نشانی گیرنده را بنویسید", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/test", new { to = (string?)null })));
        var to = Address("someone");
        // The recipient is sent upper-cased but reported in lower case, which equals the generated
        // address, and exactly one mail with the success text reaches it.
        var sent = await CallAsync(admin.PostAsJsonAsync("/api/Email/test", new { to = to.ToUpperInvariant() }));
        Assert.Equal(("ایمیل آزمایشی فرستاده شد", to), ((string?)sent["message"], (string?)sent["result"]!["to"]));
        Assert.Contains("تنظیمات SMTP درست است", Assert.Single(await MailsToAsync(to)));
    }

    [Fact]
    public async Task A_failed_test_mail_is_kept_as_the_last_error_until_one_goes_through()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        Assert.StartsWith("اول نشانی سرور SMTP", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/test", new { to = "a@example.com" })));

        // The sink speaks no TLS, so a relay set to SSL fails the way a wrong port or certificate would.
        await SmtpAsync(admin, ssl: true);
        var to = Address("failed");
        Assert.StartsWith("ارسال ایمیل آزمایشی ناموفق بود", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/test", new { to })));
        // The failed send is kept as lastError in the settings. After SMTP is set back to plain,
        // one good test clears it, and only that mail arrives.
        Assert.NotNull((string?)(await CallAsync(admin.GetAsync("/api/Email/settings")))["result"]!["lastError"]);

        await SmtpAsync(admin);
        await CallAsync(admin.PostAsJsonAsync("/api/Email/test", new { to }));
        Assert.Null((string?)(await CallAsync(admin.GetAsync("/api/Email/settings")))["result"]!["lastError"]);
        Assert.Single(await MailsToAsync(to));
    }

    [Fact]
    public async Task I_confirm_my_address_with_the_code_that_arrives_by_mail_choose_my_mails_and_remove_it()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await SmtpAsync(admin);
        var me = Address("me");

        Assert.Equal("ایمیل نامعتبر است", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/code", new { address = "not-an-email" })));
        var pending = await CallAsync(admin.PostAsJsonAsync("/api/Email/me/code", new { address = me }));
        // The address waits as pendingAddress while address stays null until it is confirmed. A
        // second code request right away is refused with a wait given in seconds.
        Assert.Equal(("کد تأیید به ایمیل شما فرستاده شد", me, null), ((string?)pending["message"], (string?)pending["result"]!["pendingAddress"], (string?)pending["result"]!["address"]));
        Assert.Contains("ثانیه‌ی دیگر دوباره امتحان کنید", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/code", new { address = Address("other") })));

        var code = Regex.Match(Assert.Single(await MailsToAsync(me)), @"\d{6}").Value;
        // The wrong code always differs from the mailed one: it is 000000, or 111111 when the
        // mailed code is 000000. One miss leaves four tries.
        Assert.Equal("کد نادرست است (4 تلاش دیگر)", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/confirm", new { code = code == "000000" ? "111111" : "000000" })));
        var confirmed = (await CallAsync(admin.PostAsJsonAsync("/api/Email/me/confirm", new { code })))["result"]!;
        // Confirming moves the pending address into address and turns on both the digest and the
        // backup mail.
        Assert.Equal((me, null, true, true), ((string?)confirmed["address"], (string?)confirmed["pendingAddress"], (bool)confirmed["digestEnabled"]!, (bool)confirmed["backupEnabled"]!));

        var chosen = (await CallAsync(admin.PutAsJsonAsync("/api/Email/me/preferences", new { digestEnabled = false, backupEnabled = true })))["result"]!;
        Assert.Equal((false, true), ((bool)chosen["digestEnabled"]!, (bool)chosen["backupEnabled"]!));
        // A test mail with no recipient goes to the user's confirmed address.
        Assert.Equal(me, (string?)(await CallAsync(admin.PostAsJsonAsync("/api/Email/test", new { to = (string?)null })))["result"]!["to"]);

        // Removing the address clears it, and preferences are then refused until an address is
        // confirmed again.
        Assert.Null((string?)(await CallAsync(admin.DeleteAsync("/api/Email/me")))["result"]!["address"]);
        Assert.Equal("اول ایمیل خود را ثبت و تأیید کنید", await RefusedAsync(admin.PutAsJsonAsync("/api/Email/me/preferences", new { digestEnabled = true, backupEnabled = true })));
    }

    [Fact]
    public async Task A_code_is_refused_while_mail_is_off_and_five_wrong_entries_discard_it()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var me = Address("me");
        // Until SMTP is enabled, the own-address feature reports itself unavailable and refuses
        // code requests.
        Assert.False((bool)(await CallAsync(admin.GetAsync("/api/Email/me")))["result"]!["available"]!);
        Assert.StartsWith("ایمیل در این فروشگاه روشن نیست", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/code", new { address = me })));

        await SmtpAsync(admin);
        await CallAsync(admin.PostAsJsonAsync("/api/Email/me/code", new { address = me }));
        var wrong = Regex.Match(Assert.Single(await MailsToAsync(me)), @"\d{6}").Value == "000000" ? "111111" : "000000";
        // The first four wrong entries report the tries left, counting 4, 3, 2 and 1. The fifth
        // discards the code, and a sixth finds no pending code, with pendingAddress cleared.
        for (var left = 4; left > 0; left--)
            Assert.Equal($"کد نادرست است ({left} تلاش دیگر)", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/confirm", new { code = wrong })));
        Assert.StartsWith("کد چند بار نادرست وارد شد", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/confirm", new { code = wrong })));
        Assert.StartsWith("کد معتبری در انتظار نیست", await RefusedAsync(admin.PostAsJsonAsync("/api/Email/me/confirm", new { code = wrong })));
        Assert.Null((string?)(await CallAsync(admin.GetAsync("/api/Email/me")))["result"]!["pendingAddress"]);
    }

    [Fact]
    public async Task The_scheduler_mails_each_admin_the_daily_digest_and_a_late_backup_alert_whose_link_unsubscribes()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await SmtpAsync(admin);
        // A second admin shows that each confirmed admin gets mails of their own.
        var kian = await SecondAdminAsync(host, admin);
        var (mine, his) = (Address("admin"), Address("kian"));
        await ConfirmAsync(admin, mine);
        await ConfirmAsync(kian, his);
        await AddProductAsync(admin, "Milk", "6260000000012", 10);
        // One sale paid with 350,000 gives the digest its figures.
        await CallAsync(admin.PostAsJsonAsync("/api/POS/sale", new
        {
            clientInvoiceId = Guid.NewGuid(), discount = 0, items = new[] { new { barcode = "6260000000012", qty = 1, discount = 0 } },
            payments = new[] { new { method = 1, amount = 350000 } }
        }));

        // What EmailSchedulerService runs for the shop on a tick: tomorrow noon, today's sale is yesterday's.
        var tomorrow = BusinessClock.Today.AddDays(1).AddHours(12).ToUtc();
        // One scheduler pass in its own scope: backup alerts first, then digests, with each
        // recipient's access to the digest decided through the authorization service.
        async Task TickAsync(DateTime nowUtc)
        {
            await using var scope = host.Scope();
            var email = scope.ServiceProvider.GetRequiredService<IEmailService>();
            var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
            await email.RunBackupAlertsAsync(nowUtc);
            await email.RunDigestsAsync(nowUtc, r => AlertAccessResolver.DigestAsync(authorization, r));
        }
        await TickAsync(tomorrow);
        // A second pass five minutes later must add no mail.
        await TickAsync(tomorrow.AddMinutes(5));

        foreach (var (address, name) in new[] { (mine, "admin"), (his, "kian") })
        {
            var mails = await MailsToAsync(address);
            // Each admin has three mails: the confirmation code at index 0, the backup alert at 1
            // and the digest at 2. The digest greets the user by name and shows one invoice and a
            // net sale of 350,000 rial.
            Assert.Equal(3, mails.Count);
            Assert.Contains("هنوز هیچ بکاپ خودکاری گرفته نشده است", mails[1]);
            Assert.Contains($"سلام {name}،", mails[2]);
            Assert.Contains("- تعداد فاکتور: 1\n- فروش خالص: 350,000 ریال", mails[2]);
            Assert.Contains("- دوره‌ی آزمایشی", mails[2]);
        }

        // The unsubscribe link is read from the admin's digest. A GET only shows a form and leaves
        // preferences unchanged, a POST with an altered token is rejected, and the real POST turns
        // off both the digest and the backup mail.
        var link = new Uri(Regex.Match((await MailsToAsync(mine)).Last(), @"http\S+/api/Email/unsubscribe\S+").Value).PathAndQuery;
        var anonymous = host.CreateClient();
        Assert.Contains("<form method=\"post\"", await anonymous.GetStringAsync(link));
        Assert.True((bool)(await CallAsync(admin.GetAsync("/api/Email/me")))["result"]!["digestEnabled"]!);
        Assert.Contains("این لینک معتبر نیست", await (await anonymous.PostAsync(link + "0", null)).Content.ReadAsStringAsync());
        Assert.Contains("خاموش شد", await (await anonymous.PostAsync(link, null)).Content.ReadAsStringAsync());
        var off = (await CallAsync(admin.GetAsync("/api/Email/me")))["result"]!;
        Assert.Equal((false, false), ((bool)off["digestEnabled"]!, (bool)off["backupEnabled"]!));

        // A day later the unsubscribed admin still has three mails, while kian, still subscribed,
        // gets exactly one more.
        await TickAsync(tomorrow.AddDays(1));
        Assert.Equal(3, (await MailsToAsync(mine)).Count);
        Assert.Equal(4, (await MailsToAsync(his)).Count);
    }
}
