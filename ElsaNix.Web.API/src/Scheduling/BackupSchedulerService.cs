using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.Extensions.Hosting;

namespace ElsaNix.Web.API.Scheduling;

/// <summary>
/// Backup work that does not need an HTTP request: checks every shop's backup schedule once a minute.
/// </summary>
public sealed class BackupSchedulerService(
    IDatabaseBackupService backups,
    TenantInitializer tenants,
    ILogger<BackupSchedulerService> logger) : BackgroundService
{
    /// <summary>
    /// Two minutes, against three for the email scheduler, so the two do not start on the same
    /// minute.
    /// </summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartDelay, stoppingToken);

            using var timer = new PeriodicTimer(Interval);
            // A do-while, so the first pass runs straight after the start delay. PeriodicTimer
            // folds missed ticks into one, so a slow pass does not cause a burst.
            do
            {
                // The timer is host-wide, so each tick visits every shop that is ready
                // instead of the one the tick happened to land in.
                await tenants.ForEachReadyAsync(async tenant =>
                {
                    try
                    {
                        // The time is passed in UTC.
                        await backups.RunScheduledAsync(DateTime.UtcNow, stoppingToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogWarning(ex, "Backup scheduler: checking the schedule failed for shop {Tenant}", tenant.Id);
                    }
                }, stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
    }
}
