using System.Threading;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.API.Scheduling;

/// <summary>
/// Every minute, expires the cloud node's online-order drafts whose reservation has lapsed, at most
/// 100 per shop and pass. A no-op on a store that is not hosted in the cloud.
/// </summary>
public sealed class OnlineOrderExpiryService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ITenantAccessor _tenants;
    private readonly TenantInitializer _initializer;
    private readonly ILogger<OnlineOrderExpiryService> _logger;

    public OnlineOrderExpiryService(IServiceScopeFactory scopes, ITenantAccessor tenants,
        TenantInitializer initializer, ILogger<OnlineOrderExpiryService> logger)
    {
        _scopes = scopes;
        _tenants = tenants;
        _initializer = initializer;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Checked once at start; on a non-cloud store the service ends here for the whole run.
        if (!_tenants.IsCloud) return;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(ct))
            await _initializer.ForEachReadyAsync(async tenant =>
            {
                try
                {
                    List<OnlineOrderRequest> expired;
                    using (var scope = _scopes.CreateScope())
                    {
                        var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                        var now = DateTimeOffset.UtcNow;
                        // The cutoff is taken once, so every draft in the batch is compared to the
                        // same instant; anything beyond 100 waits for the next minute.
                        expired = await ctx.Set<OnlineOrderRequest>().AsNoTracking()
                            .Where(x => x.Status == OnlineOrderStatus.Reserved && x.ExpiresUtc <= now)
                            .OrderBy(x => x.ExpiresUtc)  // most lapsed first: a capped batch drains the backlog one to a pass
                            .Take(100)
                            .ToListAsync(ct);
                    }

                    foreach (var order in expired)
                    {
                        // Each transition gets its own scope and context, apart from the query's.
                        // An exception stops the rest of this shop's batch for the pass; those
                        // orders, if still Reserved, come up again next minute.
                        using var orderScope = _scopes.CreateScope();
                        var orders = orderScope.ServiceProvider.GetRequiredService<OnlineOrderWorkflow>();
                        // No actor and a default request scope, since no user request stands
                        // behind this pass.
                        await orders.Transition(order.Id, order.CaseId, new RequestScopeModel(),
                            OnlineOrderStatus.Expired, actor: null, reference: null, amount: null, ct);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _logger.LogWarning(e, "Online order expiry failed for {TenantId}", tenant.Id);
                }
            }, ct);
    }
}
