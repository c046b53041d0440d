/*
 * Deletes old rows from the API log table in the background: after a one-minute start delay it
 * runs a purge, then sleeps 24 hours and repeats until the host stops. Each purge opens its own
 * connection, returns early when the table does not exist yet, and deletes in fixed-size batches
 * until a batch comes back short. Failures other than cancellation are logged as warnings and
 * reported as zero rows, so one failed pass does not end the loop.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Logging;

/// <summary>
/// ردیف‌های قدیمی‌تر از <see cref="LogRetentionOptions.DatabaseDays"/> روز را روزانه و به‌صورت دسته‌ای
/// از جدول <c>Base.APILogs</c> در پس‌زمینه حذف می‌کند.
/// </summary>
public sealed class LogRetentionService(IConfiguration configuration, IOptions<LogRetentionOptions> options,
    ILogger<LogRetentionService> logger) : BackgroundService
{
    private const int BatchSize = 5000;
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var days = options.Value.DatabaseDays;
        // Retention days and the connection string are read once here, so zero or negative days,
        // or a blank connection string, turns the service off for the life of the host.
        if (days <= 0 || string.IsNullOrWhiteSpace(configuration.GetConnectionString("DbConnection"))) return;
        try
        {
            await Task.Delay(StartDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                await PurgeAsync(days, stoppingToken);
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    public async Task<int> PurgeAsync(int days, CancellationToken ct)
    {
        // The cutoff is local time, and only rows stamped strictly before it are removed: with
        // days = 90, a row written 91 days ago is deleted and one written 89 days ago stays.
        var cutoff = DateTime.Now.AddDays(-days);
        var total = 0;
        try
        {
            await using var connection = new SqlConnection(configuration.GetConnectionString("DbConnection"));
            await connection.OpenAsync(ct);

            const string Table = "[Base].[APILogs]";
            await using var check = new SqlCommand(
                $"SELECT OBJECT_ID(N'{Table}', N'U')", connection);
            // OBJECT_ID yields SQL NULL when no user table has that name, and the scalar then
            // comes back as DBNull, so both results are treated as "no table".
            if (await check.ExecuteScalarAsync(ct) is null or DBNull)
                return 0; // جدول هنوز ساخته نشده (اولین درخواستی ثبت نشده)

            // حذف دسته‌ای تا قفل طولانی بر جدول نگیریم
            while (true)
            {
                await using var command = new SqlCommand(
                    $"DELETE TOP ({BatchSize}) FROM {Table} WHERE [TimeStamp] < @cutoff", connection);
                command.Parameters.AddWithValue("@cutoff", cutoff);
                var deleted = await command.ExecuteNonQueryAsync(ct);
                total += deleted;
                // A short batch means no matching rows remain: 12,000 old rows are removed as
                // 5000, 5000 and 2000, and the loop stops after the third. Cancellation is checked
                // only between batches.
                if (deleted < BatchSize || ct.IsCancellationRequested) break;
            }
            if (total > 0)
                logger.LogInformation("Log retention: deleted {Deleted} rows older than {Days} days from {Table}",
                    total, days, Table);
            return total;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this handler, so it reaches ExecuteAsync, which
            // swallows it only when the host's stopping token has fired.
            logger.LogWarning(ex, "Log retention: cleaning {Schema}.{Table} failed",
                "Base", "APILogs");
            return 0;
        }
    }
}
