/*
 * Checks the licence endpoints and ILicenseService on a live ShopHost: status and server id, the
 * refusal of files and activation codes, input validation and LicenseFile.Read's error levels. It
 * also covers the clock row that notices a clock set back and the refresh of a stored activation
 * code. The activation server refuses the codes used here, so every path ends with the shop still
 * on the basic trial.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

/// <summary>Licence status, import and activation (S7), the licence clock (H5) and the refresh (H6).</summary>
public class LicenseTests
{
    [Fact]
    public async Task The_admin_sees_the_server_id_while_a_licence_file_and_an_activation_code_are_refused()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        var status = await ShopHost.ResultAsync(await admin.GetAsync("/api/License"));
        Assert.Equal("none", (string)status["state"]!);
        // The server id is four groups of four upper-case letters or digits, for example
        // AB12-CD34-EF56-GH78.
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", (string)status["serverId"]!);
        Assert.True((bool)status["canActivate"]!);

        // No public key is embedded in this build, so no file verifies.
        var file = new { content = """{"format":"elsanix-license","payload":"e30=","signature":"AAAA"}""" };
        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/License", file), LicenseCheck.Fail(LicenseError.NoTrustedKey).Message!);
        // The activation server's refusal comes back with its own message.
        var code = new { code = "abcde-fghjk-mnpqr-stvwx" };
        // The activation server's own refusal text is passed through in the message.
        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/License/activate", code), "activates no code");

        Assert.Equal("none", (string)(await ShopHost.ResultAsync(await admin.GetAsync("/api/License")))["state"]!);
        var plan = await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features"));
        Assert.True((bool)plan["isTrial"]!);
        Assert.Equal(PlanCatalog.BasicCode, (string)plan["plan"]!);
    }

    [Fact]
    public async Task Empty_oversized_and_malformed_input_each_get_their_own_error()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/License", new { content = "" }), "فایل لایسنس را انتخاب کنید");
        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/License", new { content = new string('x', LicenseFile.MaxLength + 1) }), "بیش از حد بزرگ است");
        await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/License/activate", new { code = " " }), "کد فعال‌سازی را بنویسید");
        // Not 20 characters of the code's alphabet (no I, L, O, U): refused before the server is asked.
        foreach (var code in new[] { "ABCDE-FGHJK", "ABCDE-FGHJK-MNPQR-STVWI" })
            await AssertRefusedAsync(await admin.PostAsJsonAsync("/api/License/activate", new { code }), "کد فعال‌سازی ۲۰ حرف و رقم است");
        // No attempt was recorded, which shows every malformed code was rejected locally.
        Assert.Null(host.Services.GetRequiredService<LicenseState>().LastTry);

        // With a key to check against, a file that is no licence is told apart from a forged one.
        byte[][] key = [new byte[Ed25519Keys.KeyLength]];
        // Read checks in order. With no keys it stops at NoTrustedKey before parsing. Given a key,
        // text that is not JSON, a wrong format name or a payload that is not valid base64 is
        // Malformed, and a well-formed file whose signature fails is BadSignature.
        Assert.Equal(LicenseError.NoTrustedKey, LicenseFile.Read("not a licence", []).Error);
        Assert.Equal(LicenseError.Malformed, LicenseFile.Read("not a licence", key).Error);
        Assert.Equal(LicenseError.Malformed, LicenseFile.Read("""{"format":"other","payload":"e30=","signature":"AAAA"}""", key).Error);
        Assert.Equal(LicenseError.Malformed, LicenseFile.Read("""{"format":"elsanix-license","payload":"e30","signature":"AAAA"}""", key).Error);
        Assert.Equal(LicenseError.BadSignature, LicenseFile.Read("""{"format":"elsanix-license","payload":"e30=","signature":"AAAA"}""", key).Error);
    }

    [Fact]
    public async Task The_licence_clock_row_only_moves_forward_and_notices_a_clock_set_back()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var licences = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        // The start opened the trial's clock row; LicenseClockService touches it every five minutes.
        var clock = await db.LicenseClocks.SingleAsync();
        var (started, seen) = (clock.TrialStartedUtc, clock.LastSeenUtc);
        // TouchClockAsync moves LastSeenUtc forward and leaves TrialStartedUtc as it was; the
        // entity is reloaded so the assertions read the stored row.
        await licences.TouchClockAsync();
        await db.Entry(clock).ReloadAsync();
        Assert.Equal(started, clock.TrialStartedUtc);
        Assert.True(clock.LastSeenUtc > seen);
        Assert.False((bool)(await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features")))["clockBehind"]!);

        // Last seen two days ahead of the machine, as after setting the machine clock back.
        var ahead = DateTime.UtcNow.AddDays(2);
        clock.LastSeenUtc = ahead;
        await db.SaveChangesAsync();
        await licences.TouchClockAsync();
        await db.Entry(clock).ReloadAsync();
        // With LastSeenUtc two days ahead, the touch does not move it back, and the features
        // endpoint reports clockBehind because the machine's time is behind the last time seen.
        Assert.True(clock.LastSeenUtc >= ahead);
        Assert.Equal(started, clock.TrialStartedUtc);
        Assert.True((bool)(await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features")))["clockBehind"]!);
    }

    [Fact]
    public async Task The_refresh_asks_the_activation_server_only_for_a_stored_code_and_its_refusal_is_shown()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var licences = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        // With no stored activation code nothing is due, and a refresh returns no activation
        // block.
        Assert.False(licences.RefreshDue(DateTime.UtcNow));
        var nothing = await ShopHost.ResultAsync(await admin.PostAsync("/api/License/refresh", null));
        Assert.Null(nothing["activation"]);

        // A code whose licence was fetched before; its file does not verify in this build.
        db.Licenses.Add(new License
        {
            LicenseId = "L-1", Content = "{}", ImportedAtUtc = DateTime.UtcNow.AddDays(-2), ActivationCode = "ABCDE-FGHJK-MNPQR-STVWX"
        });
        await db.SaveChangesAsync();
        // LoadAsync makes the service read the new row, after which the refresh counts as due.
        await licences.LoadAsync();
        // LicenseRefreshService asks this every hour before it refreshes.
        Assert.True(licences.RefreshDue(DateTime.UtcNow));

        var status = await ShopHost.ResultAsync(await admin.PostAsync("/api/License/refresh", null));
        // The stored content does not verify, so the state is invalid. The code is masked down to
        // its last group, the server's refusal is kept as the last try's outcome and message, and
        // the shop stays on trial.
        Assert.Equal("invalid", (string)status["state"]!);
        var activation = status["activation"]!;
        Assert.Equal("*****-*****-*****-STVWX", (string)activation["code"]!);
        Assert.Equal("refused", (string)activation["lastTryOutcome"]!);
        Assert.Contains("activates no code", (string)activation["lastTryMessage"]!);
        Assert.True((bool)(await ShopHost.ResultAsync(await admin.GetAsync("/api/App/features")))["isTrial"]!);
    }


    /// <summary>
    /// Requires 400 and a message that contains the expected text; the message does not have to
    /// equal it.
    /// </summary>
    private static async Task AssertRefusedAsync(HttpResponseMessage response, string message)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(message, (string)(await ShopHost.Json(response))!["message"]!);
    }
}
