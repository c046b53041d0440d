/*
 * Every five minutes, the loop runs a callback for each ready shop through
 * TenantInitializer.ForEachReadyAsync. The callback opens a new DI scope and calls the license
 * service's TouchClockAsync. A failure for one shop is logged and the loop moves on, while
 * cancellation at shutdown ends the loop quietly.
 */
using System.Threading;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.API.Scheduling;

/// <summary>
/// Saves each ready shop's last-seen time every 5 minutes: the store's services call it only when
/// they run, so a quiet store would never notice the clock being set back otherwise.
/// </summary>
public sealed class LicenseClockService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopes;
    private readonly TenantInitializer _tenants;
    private readonly ILogger<LicenseClockService> _logger;

    public LicenseClockService(IServiceScopeFactory scopes, TenantInitializer tenants,
        ILogger<LicenseClockService> logger)
    {
        _scopes = scopes;
        _tenants = tenants;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // PeriodicTimer first ticks one interval after it is created, so the first save
            // happens five minutes after start, not at startup.
            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await _tenants.ForEachReadyAsync(async tenant =>
                {
                    // Cancellation is left uncaught here so shutdown reaches the outer catch,
                    // while any other error only skips this shop for the pass.
                    try
                    {
                        // A scope per shop means scoped services, the license service among them,
                        // are created for this shop's call and disposed right after it.
                        using var scope = _scopes.CreateScope();
                        await scope.ServiceProvider.GetRequiredService<ILicenseService>().TouchClockAsync(stoppingToken);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        _logger.LogWarning(e, "License clock: saving the last seen time failed for shop {Tenant}", tenant.Id);
                    }
                }, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        { }
    }
}
