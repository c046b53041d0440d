/*
 * Drives the authentication endpoints of a ShopHost through plain HttpClients: sign-in, refresh,
 * sign-out, lockout, rate limiting and password change. By default the refresh token travels only
 * as the httponly fa_rt cookie scoped to /api/Auth and is left out of the JSON body. The
 * X-Token-Transport: body header makes the server return and accept the token in JSON instead.
 * Send pairs the status code with the parsed body so that refusals can be asserted without
 * throwing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Tests.Support;

namespace ElsaNix.Web.Tests.Api;

public class AuthTests
{
    /// <summary>A rotated refresh token has no grace: presenting it again counts as reuse at once.</summary>
    private sealed class NoReuseGraceHost : ShopHost
    {
        /// <summary>
        /// Copies the base settings and overrides only the grace key, so everything else matches a
        /// normal ShopHost.
        /// </summary>
        protected override IDictionary<string, string?> Settings =>
            new Dictionary<string, string?>(base.Settings) { ["JwtSettings:RefreshReuseGraceSeconds"] = "0" };
    }

    /// <summary>
    /// Awaits the request and returns its status with the parsed JSON body, which can be null,
    /// leaving every status for the caller to check.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonNode? Body)> Send(Task<HttpResponseMessage> request)
    {
        var response = await request;
        return (response.StatusCode, await ShopHost.Json(response));
    }

    [Fact]
    public async Task Sign_in_keeps_a_session_through_the_refresh_cookie_until_sign_out()
    {
        await using var host = new ShopHost();
        await host.AdminAsync();
        // A fresh client with no Authorization header. The body-less refresh below works only
        // because this client keeps the cookie from the login response.
        var client = host.CreateClient();

        var login = await client.PostAsJsonAsync("/api/Auth/login", new { userName = ShopHost.AdminName, password = ShopHost.AdminPassword });
        Assert.Contains(login.Headers.GetValues("Set-Cookie"), c => c.StartsWith("fa_rt=") && c.Contains("path=/api/Auth") && c.Contains("httponly"));
        // In cookie mode the result carries no refreshToken field.
        Assert.Null((await ShopHost.Json(login))!["result"]!["refreshToken"]);

        var (status, refreshed) = await Send(client.PostAsync("/api/Auth/refresh", null));
        Assert.Equal(HttpStatusCode.OK, status);
        // Authorize puts the access token from the refreshed pair on the client, which is then
        // accepted by /api/Users.
        ShopHost.Authorize(client, refreshed!["result"]!);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/Users")).StatusCode);

        var logout = await client.PostAsync("/api/Auth/logout", null);
        Assert.Equal("ok", (string?)(await ShopHost.Json(logout))!["result"]);
        // Sign-out answers with an emptied fa_rt cookie.
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), c => c.StartsWith("fa_rt=;"));
    }

    [Fact]
    public async Task A_signed_out_refresh_token_is_refused_and_reusing_a_rotated_one_ends_every_session()
    {
        await using var host = new NoReuseGraceHost();
        await host.AdminAsync();
        var client = host.CreateClient();
        // Switches this client to receiving and sending the refresh token in JSON bodies.
        client.DefaultRequestHeaders.Add("X-Token-Transport", "body");
        async Task<string> SignIn() => (string)(await ShopHost.LoginAsync(client, ShopHost.AdminName, ShopHost.AdminPassword))!["refreshToken"]!;
        Task<(HttpStatusCode, JsonNode?)> Refresh(string token) => Send(client.PostAsJsonAsync("/api/Auth/refresh", new { refreshToken = token }));

        var signedOut = await SignIn();
        // Sign-out with the token in the body revokes that token, so the refresh below answers 401
        // INVALID_REFRESH_TOKEN.
        await client.PostAsJsonAsync("/api/Auth/logout", new { refreshToken = signedOut });
        var (status, body) = await Refresh(signedOut);
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("INVALID_REFRESH_TOKEN", (string?)body!["result"]);

        var first = await SignIn();
        var (_, rotated) = await Refresh(first);
        // With the grace at zero, presenting the already rotated token again counts as reuse at
        // once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Refresh(first)).Item1);
        // That reuse ends the whole session, so the token issued by the rotation is refused too.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Refresh((string)rotated!["result"]!["refreshToken"]!)).Item1);
        ShopHost.Authorize(client, rotated["result"]!);
        // Even the access token from the rotated pair now answers TOKEN_REVOKED, so reuse ends
        // every session.
        Assert.Equal("TOKEN_REVOKED", (string?)(await Send(client.GetAsync("/api/Users"))).Body!["result"]);
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account_and_the_eleventh_sign_in_of_a_minute_is_refused()
    {
        // AdminAsync is not called, so the admin still signs in with ShopHost.FirstPassword.
        await using var host = new ShopHost();
        var client = host.CreateClient();
        Task<(HttpStatusCode Status, JsonNode? Body)> Login(string user, string password) =>
            Send(client.PostAsJsonAsync("/api/Auth/login", new { userName = user, password }));

        var (status, body) = await Login("", "x");
        Assert.Equal((HttpStatusCode.BadRequest, "نام کاربری الزامی است"), (status, (string?)body!["message"]));
        // The reply for an unknown user is the reference. Each wrong password for the real admin
        // must give the same message, so the reply does not tell which user names exist.
        var unknown = await Login("nobody", "x");
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            var wrong = await Login(ShopHost.AdminName, "wrong-password");
            Assert.Equal(HttpStatusCode.BadRequest, wrong.Status);
            Assert.Equal((string?)unknown.Body!["message"], (string?)wrong.Body!["message"]);
        }

        (status, body) = await Login(ShopHost.AdminName, ShopHost.FirstPassword);
        // After five failures, even the correct password gets 423 with a lockout that ends more
        // than 14 minutes from now.
        Assert.Equal((HttpStatusCode)423, status);
        Assert.Equal("ACCOUNT_LOCKED", (string?)body!["result"]!["code"]);
        Assert.True((DateTime)body["result"]!["lockoutEndUtc"]! > DateTime.UtcNow.AddMinutes(14));

        // Attempts so far: one empty name, one unknown user, five wrong passwords and one locked.
        // These two bring the minute's total to ten, so the next one is the eleventh.
        await Login(ShopHost.AdminName, ShopHost.FirstPassword);
        await Login(ShopHost.AdminName, ShopHost.FirstPassword);
        var limited = await client.PostAsJsonAsync("/api/Auth/login", new { userName = ShopHost.AdminName, password = ShopHost.FirstPassword });
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
        // The 429 reply carries a positive Retry-After delay.
        Assert.True(limited.Headers.RetryAfter!.Delta > TimeSpan.Zero);
        Assert.Equal("TOO_MANY_REQUESTS", (string?)(await ShopHost.Json(limited))!["result"]);
    }

    [Fact]
    public async Task Changing_my_password_issues_a_new_pair_and_ends_my_other_sessions()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var otherDevice = host.CreateClient();
        // A second client signs in on its own to stand for another device's session.
        ShopHost.Authorize(otherDevice, (await ShopHost.LoginAsync(otherDevice, ShopHost.AdminName, ShopHost.AdminPassword))!);
        async Task<string?> Refused(string current, string next) => (string?)(await Send(admin.PostAsJsonAsync(
            "/api/Auth/change-password", new { currentPassword = current, newPassword = next }))).Body!["message"];

        // Reusing the current password as the new one is refused.
        Assert.Equal("رمز عبور جدید باید با رمز فعلی متفاوت باشد", await Refused(ShopHost.AdminPassword, ShopHost.AdminPassword));
        // A wrong current password is refused.
        Assert.Equal("رمز عبور فعلی نادرست است", await Refused("Not-The-Password-1", "Brand-New-Pass-5"));

        var changed = await admin.PostAsJsonAsync("/api/Auth/change-password", new { currentPassword = ShopHost.AdminPassword, newPassword = "Brand-New-Pass-5" });
        var pair = (await ShopHost.Json(changed))!["result"]!;
        // The new pair is no longer flagged as needing a password change, and a fresh fa_rt cookie
        // is set.
        Assert.False((bool)pair["mustChangePassword"]!);
        Assert.Contains(changed.Headers.GetValues("Set-Cookie"), c => c.StartsWith("fa_rt="));
        // The other device's access token is revoked by the change.
        Assert.Equal("TOKEN_REVOKED", (string?)(await Send(otherDevice.GetAsync("/api/Users"))).Body!["result"]);
        ShopHost.Authorize(admin, pair);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/Users")).StatusCode);
        // LoginAsync returns null when sign-in fails: the old password is refused and the new one
        // works.
        Assert.Null(await ShopHost.LoginAsync(otherDevice, ShopHost.AdminName, ShopHost.AdminPassword));
        Assert.NotNull(await ShopHost.LoginAsync(otherDevice, ShopHost.AdminName, "Brand-New-Pass-5"));
    }
}
