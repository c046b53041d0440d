using System.Threading;

namespace ElsaNix.Web.API.Admin;

/// <summary>
/// The admin host's unattended side: one PlatformJobs pass at start, then one a minute. A pass
/// never throws for a failed step (PlatformJobs logs it), so only stopping ends the loop.
/// </summary>
public sealed class PlatformWorker(PlatformJobs jobs) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using var timer = new PeriodicTimer(Interval);
            do await jobs.RunOnceAsync(stoppingToken);
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        { }
    }
}
