/*
 * Tests staff account management through the Users API while signed in as the shop admin. Accounts
 * are created with one default password and branch 1. The tests then check roles, display name,
 * active state, the trial plan's limits and the admin's guards on their own account. The last test
 * walks a locked-out account through session revocation, unlock and a temporary password, using a
 * host with a higher login rate limit.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Tests.Support;

namespace ElsaNix.Web.Tests.Api;

public class UsersTests
{
    /// <summary>Room for more sign-ins a minute than the login rate limit gives one address.</summary>
    private sealed class ManySignInsHost : ShopHost
    {
        /// <summary>
        /// The base settings are copied and only the login permit limit is raised. The rescue test
        /// signs in many times in a row and must not be throttled.
        /// </summary>
        protected override IDictionary<string, string?> Settings =>
            new Dictionary<string, string?>(base.Settings) { ["RateLimiting:Login:PermitLimit"] = "100" };
    }

    /// <summary>
    /// Returns the parsed body whatever the status code, so tests can read the message or result of
    /// a refused call.
    /// </summary>
    private static async Task<JsonNode> Post(HttpClient client, string path, object? body = null) =>
        (await ShopHost.Json(await client.PostAsJsonAsync(path, body)))!;

    private static object NewUser(string userName, bool isActive = true, string[]? roles = null) =>
        new { userName, password = "Staff-Pass-2024", displayName = (string?)null, isActive, branchId = 1, roles = roles ?? [] };

    [Fact]
    public async Task The_admin_creates_a_staff_account_and_sets_its_roles_branch_name_and_state()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        var roles = (await ShopHost.Json(await admin.GetAsync("/api/Users/roles")))!["result"]!.AsArray().Select(r => (string)r!["name"]!);
        // The role names come back in alphabetical order.
        Assert.Equal(["Accountant", "Admin", "Cashier", "Manager", "OnlineOrderManager", "Storekeeper"], roles);

        var id = (int)(await Post(admin, "/api/Users/add", NewUser("sara")))["result"]!;
        Assert.Equal("ok", (string?)(await Post(admin, "/api/Users/assign-roles", new { userId = id, roles = new[] { "Admin" } }))["result"]);
        await Post(admin, $"/api/Users/set-display-name/{id}", new { displayName = "  Sara K  " });
        await Post(admin, $"/api/Users/set-branch/{id}", new { branchId = 1 });

        var listed = (await ShopHost.Json(await admin.GetAsync("/api/Users?search=sar")))!["result"]!;
        Assert.Equal(1, (int)listed["total"]!);
        var sara = listed["items"]![0]!;
        // The padded display name comes back trimmed, and branch 1 is the seeded main branch. A
        // new account must change its password, which its first sign-in also reports.
        Assert.Equal(("Sara K", "Main Branch", "Admin", true), ((string?)sara["displayName"], (string?)sara["branchName"], (string?)sara["roles"]![0], (bool)sara["mustChangePassword"]!));

        var staff = host.CreateClient();
        Assert.True((bool)(await ShopHost.LoginAsync(staff, "sara", "Staff-Pass-2024"))!["mustChangePassword"]!);
        await Post(admin, $"/api/Users/set-active/{id}", new { isActive = false });
        // Once the account is deactivated, its correct password is refused with the inactive-user
        // message.
        var refused = await staff.PostAsJsonAsync("/api/Auth/login", new { userName = "sara", password = "Staff-Pass-2024" });
        Assert.Equal("کاربر غیرفعال است", (string?)(await ShopHost.Json(refused))!["message"]);
    }

    [Fact]
    public async Task Staff_accounts_keep_to_the_trial_plan_a_branch_known_roles_and_a_remaining_admin()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        var noBranch = await Post(admin, "/api/Users/add", new { userName = "nobranch", password = "Staff-Pass-2024", isActive = true, roles = Array.Empty<string>() });
        Assert.Equal("شعبه الزامی است", (string?)noBranch["message"]);
        // On the trial plan, giving a new account a detailed role is refused, and the result names
        // the plan feature it needs.
        Assert.Equal("DetailedRoles", (string?)(await Post(admin, "/api/Users/add", NewUser("cashier", roles: ["Cashier"])))["result"]!["feature"]);

        var second = (int)(await Post(admin, "/api/Users/add", NewUser("second")))["result"]!;
        Assert.Equal("نقش «Chef» یافت نشد", (string?)(await Post(admin, "/api/Users/assign-roles", new { userId = second, roles = new[] { "Chef" } }))["message"]);
        // The plan limit counts active accounts only. A third account can be added inactive, but
        // turning it on hits PLAN_LIMIT_REACHED.
        Assert.Equal("PLAN_LIMIT_REACHED", (string?)(await Post(admin, "/api/Users/add", NewUser("third")))["result"]!["code"]);
        var inactive = (int)(await Post(admin, "/api/Users/add", NewUser("third", isActive: false)))["result"]!;
        Assert.Equal("PLAN_LIMIT_REACHED", (string?)(await Post(admin, $"/api/Users/set-active/{inactive}", new { isActive = true }))["result"]!["code"]);

        // The signed-in admin, user 1, can neither deactivate their own account nor remove their
        // own Admin role.
        Assert.Equal("نمی‌توانید حساب خودتان را غیرفعال کنید", (string?)(await Post(admin, "/api/Users/set-active/1", new { isActive = false }))["message"]);
        Assert.Equal("نمی‌توانید نقش ادمین را از خودتان بگیرید", (string?)(await Post(admin, "/api/Users/assign-roles", new { userId = 1, roles = Array.Empty<string>() }))["message"]);
    }

    [Fact]
    public async Task The_admin_rescues_an_account_by_sign_out_everywhere_unlock_and_a_temporary_password()
    {
        await using var host = new ManySignInsHost();
        var admin = await host.AdminAsync();
        // The staff account gets the Admin role so it can list users, which gives a request to
        // watch fail after revocation.
        var id = (int)(await Post(admin, "/api/Users/add", NewUser("kian", roles: ["Admin"])))["result"]!;
        var staff = host.CreateClient();
        ShopHost.Authorize(staff, (await ShopHost.LoginAsync(staff, "kian", "Staff-Pass-2024"))!);
        // Changing the password returns a new token, and the client switches to it.
        ShopHost.Authorize(staff, (await Post(staff, "/api/Auth/change-password", new { currentPassword = "Staff-Pass-2024", newPassword = "Own-Pass-Word-7" }))["result"]!);
        Assert.Equal(HttpStatusCode.OK, (await staff.GetAsync("/api/Users")).StatusCode);

        Assert.Equal("کاربر از همه دستگاه‌ها خارج شد", (string?)(await Post(admin, $"/api/Users/revoke-sessions/{id}"))["message"]);
        // After revocation, the old token is answered with TOKEN_REVOKED.
        Assert.Equal("TOKEN_REVOKED", (string?)(await ShopHost.Json(await staff.GetAsync("/api/Users")))!["result"]);

        // Five wrong passwords lock the account, so even the right password then gets 423 until
        // the admin unlocks it.
        for (var attempt = 0; attempt < 5; attempt++)
            await ShopHost.LoginAsync(staff, "kian", "wrong-password");
        var locked = await staff.PostAsJsonAsync("/api/Auth/login", new { userName = "kian", password = "Own-Pass-Word-7" });
        Assert.Equal((HttpStatusCode)423, locked.StatusCode);
        Assert.Equal("قفل حساب کاربر باز شد", (string?)(await Post(admin, $"/api/Users/unlock/{id}"))["message"]);
        Assert.NotNull(await ShopHost.LoginAsync(staff, "kian", "Own-Pass-Word-7"));

        Assert.Equal("رمز عبور جدید الزامی است", (string?)(await Post(admin, $"/api/Users/reset-password/{id}", new { newPassword = "" }))["message"]);
        Assert.Equal("کاربر یافت نشد", (string?)(await Post(admin, "/api/Users/reset-password/999", new { newPassword = "Temp-Pass-4321" }))["message"]);
        // The reset replaces the account's own password and again requires a change at the next
        // sign-in.
        await Post(admin, $"/api/Users/reset-password/{id}", new { newPassword = "Temp-Pass-4321" });
        Assert.Null(await ShopHost.LoginAsync(staff, "kian", "Own-Pass-Word-7"));
        Assert.True((bool)(await ShopHost.LoginAsync(staff, "kian", "Temp-Pass-4321"))!["mustChangePassword"]!);
    }
}
