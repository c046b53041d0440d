using ElsaNix.Web.API.Structure;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Hosting;

namespace ElsaNix.Web.API.Scheduling;

/// <summary>
/// Email work that does not need an HTTP request: the recipients' daily summaries, and – every
/// fifth tick – the backup-freshness check. Every shop is visited on the same timer.
/// </summary>
public sealed class EmailSchedulerService(
    IServiceScopeFactory scopes,
    TenantInitializer tenants,
    ILogger<EmailSchedulerService> logger) : BackgroundService
{
    /// <summary>
    /// Starts one minute after the backup scheduler.
    /// </summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    /// <summary>The backup check runs on every fifth tick.</summary>
    private const int BackupEveryTicks = 5;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartDelay, stoppingToken);

            using var timer = new PeriodicTimer(Interval);
            var tick = 0;
            do
            {
                // The first tick (0) runs the backup check, then ticks 5, 10 and so on, roughly
                // every five minutes.
                var backup = tick++ % BackupEveryTicks == 0;

                // Every shop, not only the one the tick lands in.
                await tenants.ForEachReadyAsync(_ => RunAsync(backup, stoppingToken), stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
    }

    /// <summary>
    /// Called once per shop, so each shop also gets its own scope.
    /// </summary>
    private async Task RunAsync(bool backup, CancellationToken ct)
    {
        // BackgroundService is a singleton; IEmailService is scoped, so each tick works in its own scope.
        using var scope = scopes.CreateScope();
        var email = scope.ServiceProvider.GetRequiredService<IEmailService>();
        var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
        // One timestamp for both checks in this pass.
        var now = DateTime.UtcNow;

        // A separate try, so a failed backup check does not stop the daily summaries.
        try
        {
            if (backup)
            {
                await email.RunBackupAlertsAsync(now, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Email scheduler: checking the backup failed");
        }

        try
        {
            // Whether a recipient may receive a summary is decided per recipient through this
            // scope's IAuthorizationService.
            await email.RunDigestsAsync(now, r => AlertAccessResolver.DigestAsync(authorization, r), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Email scheduler: sending the daily summaries failed");
        }
    }
}
