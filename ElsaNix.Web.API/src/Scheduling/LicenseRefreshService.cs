using System.Threading;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.API.Scheduling;

/// <summary>
/// Keeps the store's license up to date while it's running: a minute after start and then every hour,
/// asks whether the daily refresh is due and, if so, fetches the license and logs the outcome.
/// </summary>
public sealed class LicenseRefreshService : BackgroundService
{
    private static readonly TimeSpan FirstLook = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);   // the job itself asks RefreshDue when its 24 h is up

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<LicenseRefreshService> _logger;

    public LicenseRefreshService(IServiceScopeFactory scopes, ILogger<LicenseRefreshService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first check waits a minute after start; a stop during that wait ends the service
            // before any check.
            await Task.Delay(FirstLook, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope = _scopes.CreateScope();
                    var licenses = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                    // The refresh runs only when RefreshDue says so, at most once per hourly pass;
                    // a null result is not logged.
                    if (licenses.RefreshDue(DateTime.UtcNow) && await licenses.RefreshAsync(stoppingToken) is { } tried)
                        _logger.LogInformation("[License] Daily fetch of the activation code's license: {Outcome}", tried.Outcome);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _logger.LogWarning(e, "[License] The daily fetch of the license failed");
                }

                // The hour is counted from the end of a pass, so a slow fetch pushes the next
                // check later, and a failed pass still waits the full hour.
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        { }
    }
}
