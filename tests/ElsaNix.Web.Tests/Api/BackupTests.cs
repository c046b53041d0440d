/*
 * Tests backups against a SQL Server: manual backups, download, upload, delete, restore with a
 * safety copy, the daily schedule, and refusal of files that are not this program's backups. HTTP
 * calls go through an admin client. The schedule is gated by plan over HTTP, so it is driven
 * through IBackupFacade and IDatabaseBackupService from a host scope. ForeignBackupAsync and
 * OnServerAsync make a backup of an unrelated empty database directly on the server, which restore
 * must refuse.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.Application.Dtos.Backup;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Backup;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Tests.Support;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

public class BackupTests
{
    [Fact]
    public async Task A_backup_taken_now_is_listed_downloaded_and_uploaded_back()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        // A POST with no body makes a Manual backup and returns its name, kind and size.
        var made = (await ShopHost.Json(await admin.PostAsync("/api/Backup", null)))!["result"]!;
        Assert.Equal("Manual", (string)made["kind"]!);
        var status = (await ShopHost.Json(await admin.GetAsync("/api/Backup")))!["result"]!;
        Assert.Contains(status["files"]!.AsArray(), f => (string)f!["name"]! == (string)made["name"]!);

        var bytes = await admin.GetByteArrayAsync($"/api/Backup/files/{made["name"]}");
        // The downloaded byte count equals the size the server reported.
        Assert.Equal((long)made["sizeBytes"]!, bytes.Length);
        // Uploading the downloaded bytes under another file name is accepted and stored as an
        // Upload. The server gives it its own name, which is used for the delete.
        var uploaded = await UploadAsync(admin, bytes, "old-server.bak");
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        var copy = (await ShopHost.Json(uploaded))!["result"]!;
        Assert.Equal("Upload", (string)copy["kind"]!);
        (await admin.DeleteAsync($"/api/Backup/files/{copy["name"]}")).EnsureSuccessStatusCode();
        // After the delete, the copy's name is gone from the status text.
        Assert.DoesNotContain((string)copy["name"]!, await admin.GetStringAsync("/api/Backup"));
    }

    [Fact]
    public async Task A_restore_brings_back_the_backed_up_data_after_a_safety_backup_and_answers_503_while_it_runs()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // The backup is taken before the customer is added, so a restore must remove that customer
        // again.
        var backup = (string)(await ShopHost.Json(await admin.PostAsync("/api/Backup", null)))!["result"]!["name"]!;
        (await admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Added After The Backup" })).EnsureSuccessStatusCode();

        var other = host.CreateClient();
        using var restored = new CancellationTokenSource();
        var asking = new TaskCompletionSource();
        // Polls the customer list from a second client until cancelled and collects every status
        // code. The loop's iterator completes asking after the first reply, so the restore starts
        // only once polling is under way.
        var answers = Task.Run(async () =>
        {
            var codes = new HashSet<HttpStatusCode>();
            for (; !restored.IsCancellationRequested; asking.TrySetResult())
                codes.Add((await other.GetAsync("/api/Customer/all")).StatusCode);
            return codes;
        });
        await asking.Task;
        var restore = await admin.PostAsJsonAsync("/api/Backup/restore", new { fileName = backup });
        // Cancelling after the restore replies lets the poller stop after its current request.
        restored.Cancel();

        Assert.Equal(HttpStatusCode.OK, restore.StatusCode);
        // At least one request made during the restore got 503.
        Assert.Contains(HttpStatusCode.ServiceUnavailable, await answers);
        Assert.DoesNotContain("Added After The Backup", await admin.GetStringAsync("/api/Customer/all"));
        var files = (await ShopHost.Json(await admin.GetAsync("/api/Backup")))!["result"]!["files"]!.AsArray();
        // The restore first took a safety backup of kind PreRestore.
        Assert.Contains(files, f => (string)f!["kind"]! == "PreRestore");
    }

    [Fact]
    public async Task The_daily_schedule_is_outside_the_trial_and_below_its_gate_takes_skips_and_prunes_automatic_backups()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Under the trial, the schedule can't be saved over HTTP.
        var refused = await admin.PutAsJsonAsync("/api/Backup/settings", new { enabled = true, time = "02:30", keepCount = 1 });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("FEATURE_NOT_IN_PLAN", await refused.Content.ReadAsStringAsync());

        await using var scope = host.Scope();
        var facade = scope.ServiceProvider.GetRequiredService<IBackupFacade>();
        var backups = scope.ServiceProvider.GetRequiredService<IDatabaseBackupService>();
        // "9:00" is refused while "02:30" is accepted, and KeepCount 0 is refused.
        await Assert.ThrowsAsync<DomainValidationException>(() => facade.SaveSettingsAsync(new BackupSettingsDto { Enabled = true, Time = "9:00", KeepCount = 1 }));
        await Assert.ThrowsAsync<DomainValidationException>(() => facade.SaveSettingsAsync(new BackupSettingsDto { Enabled = true, Time = "02:30", KeepCount = 0 }));
        await facade.SaveSettingsAsync(new BackupSettingsDto { Enabled = true, Time = "02:30", KeepCount = 1 });

        var now = DateTime.UtcNow;
        // The first run at this moment takes a backup, and a second run at the same moment is
        // skipped.
        Assert.True(await backups.RunScheduledAsync(now));
        Assert.False(await backups.RunScheduledAsync(now));
        // A day later a backup is taken again. KeepCount 1 prunes the older one, so a single Auto
        // file remains.
        Assert.True(await backups.RunScheduledAsync(now.AddDays(1)));
        Assert.Single((await backups.GetStatusAsync()).Files, f => f.Kind == BackupKind.Auto);

        await facade.SaveSettingsAsync(new BackupSettingsDto { Enabled = false, Time = "02:30", KeepCount = 1 });
        // Once disabled, a scheduled run takes nothing.
        Assert.False(await backups.RunScheduledAsync(now.AddDays(2)));
    }

    [Fact]
    public async Task Files_that_are_no_backup_of_this_program_are_refused_and_the_data_stays_as_it_was()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();

        // A file name holding an encoded "../" is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/Backup/files/..%2Felsanix-manual-20240101-000000.bak")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(admin, [1, 2, 3], "data.zip")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(admin, "not a backup"u8.ToArray(), "fake.bak")).StatusCode);
        Assert.DoesNotContain("Upload", await admin.GetStringAsync("/api/Backup"));
        // A well-formed name for a file that does not exist gives 404.
        var unknown = await admin.PostAsJsonAsync("/api/Backup/restore", new { fileName = "elsanix-manual-20240101-000000.bak" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // A real SQL Server backup of another database uploads fine but is refused at restore. The
        // customer added after the upload stays.
        var foreign = await UploadAsync(admin, await File.ReadAllBytesAsync(await ForeignBackupAsync()), "other.bak");
        (await admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Kept Customer" })).EnsureSuccessStatusCode();
        var restore = await admin.PostAsJsonAsync("/api/Backup/restore", new { fileName = (string)(await ShopHost.Json(foreign))!["result"]!["name"]! });
        Assert.Equal(HttpStatusCode.BadRequest, restore.StatusCode);
        // The refusal message is checked for a fixed word, not matched in full.
        Assert.Contains("برگشت", await restore.Content.ReadAsStringAsync());
        Assert.Contains("Kept Customer", await admin.GetStringAsync("/api/Customer/all"));
    }

    /// <summary>A full backup of a database that is not this program's (an empty one), made on the server.</summary>
    public static async Task<string> ForeignBackupAsync()
    {
        // A random eight-character suffix keeps databases from different runs apart.
        var name = "Other_" + Guid.NewGuid().ToString("N")[..8];
        var path = Path.Combine(Path.GetTempPath(), name + ".bak");
        await OnServerAsync($"CREATE DATABASE [{name}]");
        // The path comes from this process's temp folder but the file is written by the server, so
        // this needs a server that shares that file system. WITH INIT overwrites any earlier
        // contents at that path.
        await OnServerAsync($"BACKUP DATABASE [{name}] TO DISK = N'{path}' WITH INIT");
        return path;
    }

    /// <summary>Runs a statement on the SQL Server as its administrator (sa), as an operator would.</summary>
    public static async Task<object?> OnServerAsync(string sql, string database = "master")
    {
        // Defaults to master so that CREATE and BACKUP DATABASE run outside any user database.
        await using var server = new SqlConnection($"Server=127.0.0.1;Database={database};User ID=sa;Password=x;TrustServerCertificate=True");
        await server.OpenAsync();
        var value = await new SqlCommand(sql, server).ExecuteScalarAsync();
        // ExecuteScalarAsync gives DBNull for a NULL first column. It is mapped to null, the same
        // as for statements that return no rows.
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Posts the bytes as the multipart field "file" with the given file name, which the server
    /// checks for its extension.
    /// </summary>
    private static Task<HttpResponseMessage> UploadAsync(HttpClient client, byte[] content, string fileName) =>
        client.PostAsync("/api/Backup/upload", new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } });
}
