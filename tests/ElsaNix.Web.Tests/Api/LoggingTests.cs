/*
 * Checks request logging end to end behind a forwarding proxy. A settings call is written both to
 * the log files and to the APILogs table with user, forwarded IP, message type and level, and
 * LogRetentionService then deletes old rows in batches. The table is read with plain SQL on the
 * host's DbConnection string, and because the database sink writes in batches, the test polls
 * before it asserts.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.API.Logging;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ElsaNix.Web.Tests.Api;

/// <summary>
/// The controllers log through Serilog's static logger, which the last host started owns, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(LoggingTests), DisableParallelization = true)]
public class LoggingCollection;

[Collection(nameof(LoggingTests))]
public class LoggingTests
{
    /// <summary>Behind a proxy on this machine, which passes on the client's address.</summary>
    private sealed class ProxiedHost : ShopHost
    {
        protected override IDictionary<string, string?> Settings =>
            new Dictionary<string, string?>(base.Settings) { ["ForwardedHeaders:KnownProxies:0"] = "127.0.0.1" };
    }

    [Fact]
    public async Task Requests_go_to_the_log_file_and_api_logs_with_user_ip_and_type_and_rows_past_retention_are_deleted_in_batches()
    {
        await using var host = new ProxiedHost();
        var admin = await host.AdminAsync();
        admin.DefaultRequestHeaders.Add("X-Forwarded-For", "192.0.2.7");
        // A unique host name in the request input lets the queries match only this run's rows and
        // lines.
        var marker = $"smtp-{Guid.NewGuid():N}.test";
        // Port 0 is refused and logged as an Error row at Warning level; port 25 is accepted and
        // logged as a Request row at Information level.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/Email/settings", new { smtpHost = marker, smtpPort = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/Email/settings", new { smtpHost = marker, smtpPort = 25 })).StatusCode);

        await using var db = new SqlConnection(host.Services.GetRequiredService<IConfiguration>().GetConnectionString("DbConnection"));
        await db.OpenAsync();
        async Task<List<(string?, string?, string?, string?)>> RowsAsync(string like)
        {
            await using var select = new SqlCommand("SELECT [UserName], [IP], [MessageType], [Level] FROM [Base].[APILogs] WHERE [Message] LIKE @like ORDER BY [Id]", db);
            select.Parameters.AddWithValue("@like", like);
            await using var reader = await select.ExecuteReaderAsync();
            var rows = new List<(string?, string?, string?, string?)>();
            while (await reader.ReadAsync())
                rows.Add((reader[0] as string, reader[1] as string, reader[2] as string, reader[3] as string));
            return rows;
        }
        // The database sink writes in batches, every few seconds.
        for (var i = 0; i < 50 && (await RowsAsync($"%{marker}%")).Count == 0; i++)
            await Task.Delay(200);
        // The polling allows up to 50 × 200 ms = 10 s for the batch to land. Exactly one request
        // row must match, carrying the admin's name and the forwarded IP.
        Assert.Equal([("admin", "192.0.2.7", "Request", "Information")], await RowsAsync($"%Email/SaveSettings] Input:%{marker}%"));
        Assert.Contains(("admin", "192.0.2.7", "Error", "Warning"), await RowsAsync("%پورت SMTP باید بین%"));

        var logs = Path.Combine(host.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "Logs");
        // The file is opened with FileShare.ReadWrite because the logger may still hold it open
        // for writing. The logged input shows enabled=false because the call sent no enabled
        // field.
        Assert.Contains(Directory.GetFiles(logs), f =>
        {
            using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Contains($"[Email/SaveSettings] Input: enabled=false, host={marker}, port=25");
        });

        // 5001 rows dated two days back, one minute apart, go in through one transaction so they
        // all appear at once.
        await using (var transaction = db.BeginTransaction())
        {
            for (var i = 0; i < 5001; i++)
            {
                await using var insert = new SqlCommand("INSERT INTO [Base].[APILogs] ([Message], [Level], [TimeStamp], [MessageType]) VALUES (@m, 'Information', @at, 'Request')", db) { Transaction = transaction };
                insert.Parameters.AddWithValue("@m", $"old {i}");
                insert.Parameters.AddWithValue("@at", DateTime.Now.AddDays(-2).AddMinutes(-i));
                await insert.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
        }
        var retention = host.Services.GetServices<IHostedService>().OfType<LogRetentionService>().Single();
        // PurgeAsync reports 5001 deleted and leaves the fresh request row; a second run removes
        // nothing and returns 0.
        Assert.Equal(5001, await retention.PurgeAsync(1, default));
        Assert.Empty(await RowsAsync("old %"));
        Assert.Single(await RowsAsync($"%Email/SaveSettings] Input:%{marker}%"));
        Assert.Equal(0, await retention.PurgeAsync(1, default));
    }
}
