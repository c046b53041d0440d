/*
 * Tests the multi-shop host and its tenant command line. MultiShopHost turns tenancy on over a
 * tenants file and serves each shop by its host name. The command line writes that file, and the
 * running host picks up the changes later, so SeesAsync polls before any request that needs them.
 * Ids, database names and logins all carry a per-test tag, because they live on a shared SQL
 * Server. Several checks query that server directly to see databases and principals appear or
 * disappear.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.DatabaseCommandTests;

namespace ElsaNix.Web.Tests.Api;

/// <summary>The multi-shop host (Tenancy:Enabled with a tenants file) and the `tenant ...` command line beside it.</summary>
public class MultiShopHost(string tenantsFile) : ShopHost
{
    public const string BaseDomain = "shops.test";

    protected override IDictionary<string, string?> Settings
    {
        get
        {
            // The base settings are kept and the tenancy keys are laid over them. The provisioning
            // connection lets the command line create and drop databases and logins on the local
            // server.
            var settings = base.Settings;
            settings["Tenancy:Enabled"] = "true";
            settings["Tenancy:BaseDomain"] = BaseDomain;
            settings["Tenancy:TenantsFile"] = tenantsFile;
            settings["Tenancy:Provisioning:ServerConnectionString"] = "Server=127.0.0.1;User ID=sa;Password=x;TrustServerCertificate=True";
            return settings;
        }
    }

    /// <summary>
    /// Every call is run as a tenant subcommand and returns the exit code and the printed output.
    /// </summary>
    public Task<(int Code, string Output)> RunAsync(params string[] args) => DatabaseCommandTests.RunAsync(Services, ["tenant", .. args]);

    /// <summary>A client of one shop, reached by its host name.</summary>
    public HttpClient Shop(string id) => CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"http://{id}.{BaseDomain}") });

    /// <summary>Signs a shop's admin in with the temporary password the command line printed, changing it once.</summary>
    public async Task<HttpClient> AdminAsync(string id, string user, string temporary)
    {
        // The shop must be visible to the host before its first request, or that request would
        // find no tenant. The token from the temporary password is used only to change the
        // password, and a fresh sign-in with the new password then gives the client's lasting
        // token.
        await SeesAsync(id);
        var client = Shop(id);
        Authorize(client, (await LoginAsync(client, user, temporary))!);
        (await client.PostAsJsonAsync("/api/Auth/change-password", new { currentPassword = temporary, newPassword = AdminPassword })).EnsureSuccessStatusCode();
        Authorize(client, (await LoginAsync(client, user, AdminPassword))!);
        return client;
    }

    /// <summary>Waits until the host has read the tenants file the command line wrote.</summary>
    public async Task SeesAsync(string id, bool disabled = false)
    {
        // Polls every 100 ms for up to about 10 seconds. An unknown id gives a null Disabled,
        // which never equals the expected value, so the loop also waits for a new shop to appear.
        // It returns quietly when time runs out, and any later assert then catches the miss.
        var tenants = Services.GetRequiredService<ITenantAccessor>();
        for (var i = 0; i < 100 && tenants.Settings(id)?.Disabled != disabled; i++)
            await Task.Delay(100);
    }
}

public class TenantTests
{
    /// <summary>
    /// Each test gets its own instance, so the tag and the temp tenants file are different for
    /// every test.
    /// </summary>
    private readonly string tag = Guid.NewGuid().ToString("N")[..6];
    private readonly string tenantsFile = Path.Combine(Path.GetTempPath(), $"tenants-{Guid.NewGuid():N}.json");

    private string Id(string name) => $"{name}-{tag}";

    [Fact]
    public async Task The_tenant_command_line_creates_lists_disables_restores_migrates_reports_and_deletes_shops()
    {
        await using var host = new MultiShopHost(tenantsFile);
        var (one, two, three) = (Id("one"), Id("two"), Id("three"));

        // create prints the new admin's temporary password, which TemporaryPassword pulls out of
        // the output.
        var (code, output) = await host.RunAsync("create", one, "--name=Demo Shop", "--branch=Central");
        Assert.Equal(0, code);
        var admin = await host.AdminAsync(one, "admin", TemporaryPassword(output));
        Assert.Equal(0, (await host.RunAsync("create", two, "--admin=boss")).Code);
        var login = $"SELECT principal_id FROM sys.server_principals WHERE name = N'fa_two_{tag}'";
        // Creating a shop also creates a server login named after the shop, which is checked here
        // and again after delete.
        Assert.NotNull(await BackupTests.OnServerAsync(login));
        (code, output) = await host.RunAsync("list");
        Assert.Contains($"{one}\tفعال\tElsaNix_{one}", output);
        Assert.Contains($"{two}\tفعال\tElsaNix_{two}", output);

        var backup = (string)(await ShopHost.Json(await admin.PostAsync("/api/Backup", null)))!["result"]!["name"]!;
        var folder = (string)(await ShopHost.Json(await admin.GetAsync("/api/Backup")))!["result"]!["directory"]!;
        (await admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Added After The Backup" })).EnsureSuccessStatusCode();
        // A restore is refused while the shop is enabled, and succeeds once it is disabled. It
        // first takes a pre-restore backup, which the output names.
        Assert.Equal(1, (await host.RunAsync("restore", one, Path.Combine(folder, backup), $"--confirm={one}")).Code);
        Assert.Equal(0, (await host.RunAsync("disable", one)).Code);
        (code, output) = await host.RunAsync("restore", one, Path.Combine(folder, backup), $"--confirm={one}");
        Assert.Equal((0, true), (code, output.Contains("elsanix-prerestore-")));
        Assert.Equal(0, (await host.RunAsync("enable", one)).Code);
        await host.SeesAsync(one);
        // The customer added after the backup is gone once the restore is done.
        Assert.DoesNotContain("Added After The Backup", await admin.GetStringAsync("/api/Customer/all"));

        (code, output) = await host.RunAsync("create", three, $"--from-backup={Path.Combine(folder, backup)}");
        Assert.Equal((0, true), (code, output.Contains("Demo Shop")));
        await host.SeesAsync(three);
        Assert.Null(await BackupTests.OnServerAsync($"SELECT DATABASE_PRINCIPAL_ID(N'fa_one_{tag}')", $"ElsaNix_{three}"));
        Assert.Equal(1, Convert.ToInt32(await BackupTests.OnServerAsync($"""
            SELECT COUNT(*) FROM sys.database_role_members m JOIN sys.database_principals p ON p.principal_id = m.member_principal_id
            WHERE p.name = N'fa_three_{tag}' AND m.role_principal_id = DATABASE_PRINCIPAL_ID(N'db_owner')
            """, $"ElsaNix_{three}")));
        Assert.NotNull(await ShopHost.LoginAsync(host.Shop(three), "admin", ShopHost.AdminPassword));

        (code, output) = await host.RunAsync("migrate");
        // All three databases are already current, so each migrate line reports them as up to
        // date.
        Assert.Equal((0, 3), (code, output.Split('\n').Count(l => l.EndsWith("\tبه‌روز بود"))));
        (code, output) = await host.RunAsync("status");
        Assert.Equal(3, output.Split('\n').Count(l => l.Contains(tag)));
        Assert.DoesNotContain("دیتابیس در دسترس نیست", output);

        // Delete follows the same rule as restore and needs a disabled shop. It drops the database
        // and login, removes the shop from the list, and reports a manual backup taken first.
        Assert.Equal(1, (await host.RunAsync("delete", two, $"--confirm={two}")).Code);
        Assert.Equal(0, (await host.RunAsync("disable", two)).Code);
        (code, output) = await host.RunAsync("delete", two, $"--confirm={two}");
        Assert.Equal(0, code);
        Assert.Null(await BackupTests.OnServerAsync($"SELECT DB_ID(N'ElsaNix_{two}')"));
        Assert.Null(await BackupTests.OnServerAsync(login));
        Assert.DoesNotContain(two, (await host.RunAsync("list")).Output);
        Assert.Contains("elsanix-manual-", output);
    }

    [Fact]
    public async Task The_multi_shop_host_warms_its_shops_up_and_serves_each_by_host_name_with_its_own_tokens()
    {
        var (one, two) = (Id("one"), Id("two"));
        string first, second;
        await using (var setup = new MultiShopHost(tenantsFile))
        {
            first = TemporaryPassword((await setup.RunAsync("create", one)).Output);
            second = TemporaryPassword((await setup.RunAsync("create", two)).Output);
        }

        await using var host = new MultiShopHost(tenantsFile);
        // Creating a client starts the host. Both shops are ready straight after, before any
        // request reaches them.
        host.CreateClient();
        var initializer = host.Services.GetRequiredService<TenantInitializer>();
        Assert.True(initializer.IsReady(one) && initializer.IsReady(two));

        var admin = await host.AdminAsync(one, "admin", first);
        var other = await host.AdminAsync(two, "admin", second);
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/api/Customer/all")).StatusCode);
        // A token signed in on one shop is rejected by another shop, which proves each shop has
        // its own tokens.
        other.DefaultRequestHeaders.Authorization = admin.DefaultRequestHeaders.Authorization;
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/api/Customer/all")).StatusCode);

        // A host name that matches no tenant gets 404 with TENANT_NOT_FOUND, and a disabled shop
        // gets 403 with TENANT_DISABLED even on login.
        var unknown = await host.Shop(Id("nobody")).GetAsync("/api/Customer/all");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Contains("TENANT_NOT_FOUND", await unknown.Content.ReadAsStringAsync());
        await host.RunAsync("disable", two);
        await host.SeesAsync(two, disabled: true);
        var disabled = await host.Shop(two).PostAsJsonAsync("/api/Auth/login", new { userName = "admin", password = ShopHost.AdminPassword });
        Assert.Equal(HttpStatusCode.Forbidden, disabled.StatusCode);
        Assert.Contains("TENANT_DISABLED", await disabled.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_tenant_command_line_refuses_wrong_arguments_and_unsafe_deletes_and_restores()
    {
        await using var host = new MultiShopHost(tenantsFile);
        // Each of these gives exit code 2: an unknown subcommand, missing or extra arguments, a
        // misspelled confirm flag, a missing confirm or backup file, or a from-backup flag without
        // a value.
        string[][] usage =
        [
            ["rename", "x"], ["create"], ["status", "x"], ["delete", "x", "--confrim=x"], ["delete", "x"],
            ["restore", "x", "--confirm=x"], ["restore", "x", "f.bak"], ["create", "x", "--from-backup"], ["list", "a", "b"]
        ];
        foreach (var args in usage)
            Assert.Equal(2, (await host.RunAsync(args)).Code);

        // An invalid id is refused with code 1, and the output names it. A missing backup file
        // also gives code 1, with or without a name.
        var (code, output) = await host.RunAsync("create", "Bad_Id");
        Assert.Equal((1, true), (code, output.Contains("Bad_Id")));
        Assert.Equal(1, (await host.RunAsync("create", Id("new"), "--from-backup=/nowhere/shop.bak")).Code);
        Assert.Equal(1, (await host.RunAsync("create", Id("new"), "--name=x", "--from-backup=/nowhere/shop.bak")).Code);
        Assert.Equal(1, (await host.RunAsync("disable", Id("nobody"))).Code);
        // In multi-shop mode, the single-shop database command refuses with code 1.
        Assert.Equal(1, (await DatabaseCommandTests.RunAsync(host.Services, "database", "status")).Code);

        var own = Id("own");
        Assert.Equal(0, (await host.RunAsync("create", own)).Code);
        Assert.Equal(1, (await host.RunAsync("create", own)).Code);
        var file = TenantsFile.Load(tenantsFile);
        var other = Id("other");
        // A second, hand-written tenant points at the first shop's database. Deleting or restoring
        // it is refused, and the first shop's database is still there afterwards.
        file.Add(other, $"Server=127.0.0.1;Database=ElsaNix_{own};User ID=sa;Password=x", null);
        file.SetDisabled(other, true);
        file.Save();
        Assert.Equal(1, (await host.RunAsync("delete", other, $"--confirm={other}")).Code);
        Assert.Equal(1, (await host.RunAsync("restore", other, await BackupTests.ForeignBackupAsync(), $"--confirm={other}")).Code);
        Assert.NotNull(await BackupTests.OnServerAsync($"SELECT DB_ID(N'ElsaNix_{own}')"));
    }
}
