/*
 * Drives one fresh in-process host per test through its HTTP API to check first-run shop setup:
 * the version and plan check, the LAN connect info, the shop profile, seller sale rules and
 * branches. Each test signs in through the host's admin client and reads JSON envelopes whose
 * payload sits under "result". Where the trial plan blocks an endpoint, the test calls the seller
 * or branch facade in a DI scope of the same host to build the state it needs. This shows the plan
 * gate refusing at the API while the facades still apply their own rules.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Org;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

public class ShopSetupTests
{
    /// <summary>
    /// Awaits the request, then parses its response body as JSON through ShopHost.Json. The
    /// null-forgiving operator makes a missing body fail at the caller's indexer instead of here.
    /// </summary>
    private static async Task<JsonNode> Send(Task<HttpResponseMessage> request) => (await ShopHost.Json(await request))!;

    /// <summary>
    /// Every API answer wraps its payload in a "result" property, so GET helpers return only that
    /// part.
    /// </summary>
    private static async Task<JsonNode> Get(HttpClient client, string path) => (await Send(client.GetAsync(path)))["result"]!;

    [Fact]
    public async Task The_app_start_check_gives_the_versions_and_the_trial_plan_with_its_usage()
    {
        await using var host = new ShopHost();
        var version = await host.CreateClient().GetAsync("/api/App/version");
        // The version check must answer "no-store", so a client never caches an old minimum
        // version.
        Assert.Equal("no-store", version.Headers.CacheControl!.ToString());
        var versions = (await ShopHost.Json(version))!["result"]!;
        Assert.Equal(AppVersion.Server, (string?)versions["serverVersion"]);
        Assert.Equal("1.0.0", (string?)versions["minClientVersion"]);

        var admin = await host.AdminAsync();
        var plan = await Get(admin, "/api/App/features");
        // A new install runs the trial of the Basic plan with 7 days left.
        Assert.Equal(("Basic", "trial", true, 7), ((string?)plan["plan"], (string?)plan["source"], (bool)plan["isTrial"]!, (int)plan["daysLeft"]!));
        Assert.Contains("Sales", plan["features"]!.AsArray().Select(f => (string?)f));
        Assert.DoesNotContain("MultiBranch", plan["features"]!.AsArray().Select(f => (string?)f));
        // The users limit only counts once a second user exists, so one is added before the limits
        // are read.
        await admin.PostAsJsonAsync("/api/Users/add", new { userName = "second", password = "Staff-Pass-2024", isActive = true, branchId = 1, roles = new[] { "Admin" } });
        var users = (await Get(admin, "/api/App/features"))["limits"]!.AsArray().Single(l => (string?)l!["code"] == "Users")!;
        // The user cap is 2: the initial admin plus "second" use it up exactly.
        Assert.Equal((2, 2), ((int)users["max"]!, (int)users["used"]!));

        // The plain shop host, with no storefront site configured, answers NotFound for the
        // online-store setup route.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/App/online-store-setup")).StatusCode);
    }

    [Fact]
    public async Task Connect_gives_another_device_this_servers_lan_addresses()
    {
        await using var host = new ShopHost();
        // Connect needs a signed-in caller; an anonymous client gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/api/App/connect")).StatusCode);
        var connect = await Get(await host.AdminAsync(), "/api/App/connect");
        Assert.False((bool)connect["cloud"]!);
        Assert.True((bool)connect["lanHttp"]!);
        // The addresses are the server's IPv4 addresses as plain http URLs, in the same order
        // LanAddresses.IPv4 gives them.
        Assert.Equal(LanAddresses.IPv4().Select(ip => $"http://{ip}"), connect["addresses"]!.AsArray().Select(a => (string?)a));
    }

    [Fact]
    public async Task The_admin_names_the_shop_and_sets_keeps_and_removes_its_logo()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Posts the profile and returns the whole envelope, so the message, the status and the
        // result can all be checked.
        Task<JsonNode> Put(object body) => Send(admin.PutAsJsonAsync("/api/Shop/profile", body));
        // A new install starts with the name "Default Seller".
        Assert.Equal("Default Seller", (string?)(await Get(admin, "/api/Shop/profile"))["name"]);

        // A small PNG data URL built from fixed bytes, accepted as a valid logo by the profile
        // endpoint.
        var png = "data:image/png;base64," + Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0]);
        // Whitespace around the name is trimmed on save, as the next assertion shows.
        var saved = await Put(new { name = "  Sample Shop ", logo = png });
        Assert.Equal("مشخصات فروشگاه ذخیره شد", (string?)saved["message"]);
        Assert.Equal(("Sample Shop", png), ((string?)saved["result"]!["name"], (string?)saved["result"]!["logo"]));
        // A null logo means "keep the current one", so the saved PNG survives this update.
        await Put(new { name = "Sample Shop", logo = (string?)null });
        Assert.Equal(png, (string?)(await Get(admin, "/api/Shop/profile"))["logo"]);
        // An empty-string logo clears it, unlike null.
        Assert.Null((await Put(new { name = "Sample Shop", logo = "" }))["result"]!["logo"]);

        // A blank name is refused with the shop-name-required message.
        Assert.Equal("نام فروشگاه الزامی است", (string?)(await Put(new { name = " ", logo = (string?)null }))["message"]);
        // A data URL whose payload the server does not accept as an image is refused with status
        // 400 in the envelope.
        Assert.Equal(400, (int)(await Put(new { name = "Sample Shop", logo = "data:image/png;base64,AAAAAAAA" }))["status"]!);
    }

    [Fact]
    public async Task The_admin_sets_a_sellers_sale_rules_and_state_and_a_second_seller_waits_for_multi_branch()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Seller 1 is the one the new install creates.
        var saved = await Send(admin.PutAsJsonAsync("/api/Org/Seller/1/sale-settings", new { taxPercent = 9, dutyPercent = 1, cashierMaxDiscountPercent = 10 }));
        Assert.Equal("تنظیمات فروش ذخیره شد", (string?)saved["message"]);
        Assert.Equal(HttpStatusCode.OK, (await admin.PatchAsync("/api/Org/Seller/1/status?isActive=true", null)).StatusCode);
        var seller = (await Get(admin, "/api/Org/Seller/all"))[0]!;
        Assert.Equal((9m, 1m, 10m, true), ((decimal)seller["taxPercent"]!, (decimal)seller["dutyPercent"]!, (decimal)seller["cashierMaxDiscountPercent"]!, (bool)seller["isActive"]!));

        // The API refuses a second seller because MultiBranch is not in the trial plan.
        var refused = await Send(admin.PostAsJsonAsync("/api/Org/Seller/add", new { name = "Second Seller", isActive = true }));
        Assert.Equal(("FEATURE_NOT_IN_PLAN", "MultiBranch"), ((string?)refused["result"]!["code"], (string?)refused["result"]!["feature"]));
        // The facade is called directly so the test can check the seller rules under the plan
        // gate.
        await using (var scope = host.Scope())
        {
            var sellers = scope.ServiceProvider.GetRequiredService<ISellerFacade>();
            await sellers.CreateAsync(new SellerRequestDto { Name = "Second Seller" });
            // Names are compared after trimming, so " Second Seller " counts as a duplicate and
            // throws.
            await Assert.ThrowsAsync<DomainValidationException>(() => sellers.CreateAsync(new SellerRequestDto { Name = " Second Seller " }));
        }
        Assert.Equal(2, (await Get(admin, "/api/Org/Seller/all")).AsArray().Count);

        // A tax rate of 150 is outside the allowed 0–100 percent range.
        var overTax = await Send(admin.PutAsJsonAsync("/api/Org/Seller/1/sale-settings", new { taxPercent = 150, dutyPercent = 1, cashierMaxDiscountPercent = 10 }));
        Assert.Equal("نرخ مالیات باید بین ۰ تا ۱۰۰ درصد باشد", (string?)overTax["message"]);
        // An unknown seller id gets a not-found message, not a validation error.
        var unknown = await Send(admin.PutAsJsonAsync("/api/Org/Seller/99/sale-settings", new { taxPercent = 5, dutyPercent = 1, cashierMaxDiscountPercent = 10 }));
        Assert.Equal("فروشنده یافت نشد", (string?)unknown["message"]);
    }

    [Fact]
    public async Task Branches_are_edited_switched_and_soft_deleted_within_the_trials_branch_cap()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // The name is trimmed to "Central" on save, while the address keeps its given value.
        await admin.PutAsJsonAsync("/api/Org/Branch/1", new { name = " Central ", address = "Tehran" });
        var main = (await Get(admin, "/api/Org/Branch/by-seller/1"))[0]!;
        Assert.Equal(("Central", "Tehran"), ((string?)main["name"], (string?)main["address"]));

        // Adding a branch through the API stops at the feature gate first.
        var refused = await Send(admin.PostAsJsonAsync("/api/Org/Branch/add", new { sellerId = 1, name = "Second", isActive = true }));
        Assert.Equal("FEATURE_NOT_IN_PLAN", (string?)refused["result"]!["code"]);
        int spare, onlyOfOther;
        await using (var scope = host.Scope())
        {
            var branches = scope.ServiceProvider.GetRequiredService<IBranchFacade>();
            // Below the gate, the facade enforces the trial's branch cap: an active second branch
            // exceeds Limit.Branches with a max of 1.
            var capped = await Assert.ThrowsAsync<PlanLimitReachedException>(() => branches.CreateAsync(new BranchRequestDto { SellerId = 1, Name = "Second" }));
            Assert.Equal((Limit.Branches, 1), (capped.Limit, capped.Max));
            // An inactive branch does not count toward the cap, so "Spare" is created.
            spare = await branches.CreateAsync(new BranchRequestDto { SellerId = 1, Name = "Spare", IsActive = false });
            var other = await scope.ServiceProvider.GetRequiredService<ISellerFacade>().CreateAsync(new SellerRequestDto { Name = "Other Seller" });
            // The other seller's only branch is made inactive, so it stays within the cap and is
            // used later to test the last-branch rule.
            onlyOfOther = await branches.CreateAsync(new BranchRequestDto { SellerId = other, Name = "Only", IsActive = false });
        }

        // Activating the spare would make two active branches, so the cap refuses it with
        // PLAN_LIMIT_REACHED.
        var activate = await Send(admin.PatchAsync($"/api/Org/Branch/{spare}/status?isActive=true", null));
        Assert.Equal("PLAN_LIMIT_REACHED", (string?)activate["result"]!["code"]);
        Assert.Equal("عنوان شعبه الزامی است", (string?)(await Send(admin.PutAsJsonAsync($"/api/Org/Branch/{spare}", new { name = "" })))["message"]);
        // Branch 1 still has the initial admin attached (one user), so deleting it is refused.
        Assert.Equal("1 کاربر به این شعبه وصل است؛ شعبه‌ی دارای کاربر حذف نمی‌شود", (string?)(await Send(admin.DeleteAsync("/api/Org/Branch/1")))["message"]);
        // A seller's last branch cannot be deleted, even when it is inactive.
        Assert.Equal("آخرین شعبه‌ی فروشنده حذف نمی‌شود", (string?)(await Send(admin.DeleteAsync($"/api/Org/Branch/{onlyOfOther}")))["message"]);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/Org/Branch/{spare}")).StatusCode);
        // After the spare is deleted it no longer appears in seller 1's list, which leaves only
        // the main branch.
        Assert.Single((await Get(admin, "/api/Org/Branch/by-seller/1")).AsArray());
    }
}
