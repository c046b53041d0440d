/*
 * Runs the database command line in-process through TenantCommand.RunAsync on a live ShopHost,
 * then checks the exit codes, the captured output and what the API and logins show afterwards. The
 * first test goes through status, migrate, restore, reset-admin and init, in an order where each
 * step depends on the one before, and it ends with init on a dropped database. The second test
 * checks that usage errors end with code 2 and failed runs end with code 1, and that neither
 * changes the data.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Tests.Support;

namespace ElsaNix.Web.Tests.Api;

/// <summary>`database ...` on the single-shop install, run as the program runs it: TenantCommand with the host's services.</summary>
public class DatabaseCommandTests
{
    /// <summary>
    /// Output goes to a StringWriter so assertions can search everything the command wrote,
    /// returned alongside its exit code.
    /// </summary>
    public static async Task<(int Code, string Output)> RunAsync(IServiceProvider services, params string[] args)
    {
        var output = new StringWriter();
        var code = await TenantCommand.RunAsync(services, args, output);
        return (code, output.ToString());
    }

    /// <summary>
    /// Takes the first run of non-space characters after the temporary-password label; after
    /// reset-admin that text is the only password that signs in.
    /// </summary>
    public static string TemporaryPassword(string output) => Regex.Match(output, @"رمز موقت ادمین:\s+(\S+)").Groups[1].Value;

    [Fact]
    public async Task The_database_command_line_reports_migrates_restores_resets_the_admin_and_inits_a_new_database()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        var (code, output) = await RunAsync(host.Services, "database", "status");
        Assert.Contains("(نصب محلی)", output);
        (code, output) = await RunAsync(host.Services, "database", "migrate");
        Assert.Equal((0, true), (code, output.Contains("به‌روز است")));

        var backup = (await ShopHost.Json(await admin.PostAsync("/api/Backup", null)))!["result"]!["name"]!;
        (await admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Added After The Backup" })).EnsureSuccessStatusCode();
        // The restore path joins the backup name to the directory the API reports. The customer
        // added after the backup must be gone, and the output must name the backup taken just
        // before restoring.
        var folder = (string)(await ShopHost.Json(await admin.GetAsync("/api/Backup")))!["result"]!["directory"]!;
        (code, output) = await RunAsync(host.Services, "database", "restore", Path.Combine(folder, (string)backup!));
        Assert.Equal(0, code);
        Assert.Contains("elsanix-prerestore-", output);
        Assert.DoesNotContain("Added After The Backup", await admin.GetStringAsync("/api/Customer/all"));

        (code, output) = await RunAsync(host.Services, "database", "reset-admin");
        Assert.Equal(0, code);
        var client = host.CreateClient();
        // reset-admin replaces the password, so the old one no longer signs in, and the printed
        // temporary one signs in with a change forced.
        Assert.Null(await ShopHost.LoginAsync(client, ShopHost.AdminName, ShopHost.AdminPassword));
        Assert.True((bool)(await ShopHost.LoginAsync(client, ShopHost.AdminName, TemporaryPassword(output)))!["mustChangePassword"]!);

        (code, output) = await RunAsync(host.Services, "database", "init");
        Assert.Equal((0, true), (code, output.Contains("از قبل بود و به‌روز بود")));

        // Dropping the database sends init down its create path; --admin names the new admin and
        // --result writes a JSON file whose password field signs in.
        await BackupTests.OnServerAsync($"DROP DATABASE [{host.Database}]");
        var result = Path.Combine(Path.GetTempPath(), host.Database + "-init.json");
        (code, output) = await RunAsync(host.Services, "database", "init", "--admin=owner", $"--result={result}");
        Assert.Equal((0, true), (code, output.Contains("ساخته شد")));
        var written = JsonNode.Parse(await File.ReadAllTextAsync(result))!;
        Assert.True((bool)(await ShopHost.LoginAsync(client, "owner", (string)written["password"]!))!["mustChangePassword"]!);
    }

    [Fact]
    public async Task The_database_command_line_refuses_wrong_arguments_a_non_sysadmin_and_a_foreign_backup()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        // Code 2 is for usage errors: a missing path, an extra argument, an unrecognised flag and
        // an unknown subcommand.
        Assert.Equal(2, (await RunAsync(host.Services, "database", "restore")).Code);
        Assert.Equal(2, (await RunAsync(host.Services, "database", "status", "extra")).Code);
        Assert.Equal(2, (await RunAsync(host.Services, "database", "migrate", "--confrim")).Code);
        Assert.Equal(2, (await RunAsync(host.Services, "database", "drop")).Code);

        // Code 1 is for runs that fail: a missing file, an unknown admin and a login without
        // sysadmin each name the cause in the output.
        var (code, output) = await RunAsync(host.Services, "database", "restore", "/nowhere/shop.bak", "--no-backup");
        Assert.Equal((1, true), (code, output.Contains("/nowhere/shop.bak")));
        (code, output) = await RunAsync(host.Services, "database", "reset-admin", "--admin=nobody");
        Assert.Equal((1, true), (code, output.Contains("nobody")));
        var foreign = await BackupTests.ForeignBackupAsync();
        (code, output) = await RunAsync(host.Services, "database", "restore", foreign, "--server=Server=127.0.0.1;Database=master;User ID=clerk;Password=x");
        Assert.Equal((1, true), (code, output.Contains("sysadmin")));

        (await admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Kept Customer" })).EnsureSuccessStatusCode();
        (code, output) = await RunAsync(host.Services, "database", "restore", foreign);
        // A backup of another database fails to restore; the output reports the rollback, and the
        // customer added just before is still listed.
        Assert.Equal((1, true), (code, output.Contains("برگشت")));
        Assert.Contains("Kept Customer", await admin.GetStringAsync("/api/Customer/all"));
    }
}
