using System.Collections.Concurrent;
using ElsaNix.Web.Domain.Tenancy;

namespace ElsaNix.Web.API.Tenancy;

/// <summary>All shops in cloud mode share one deployment, so each shop's database must be set up on the
/// first request that reaches that host instead of once for the whole process. Runs
/// <see cref="InstallSetup.InitializeAsync"/> once per shop in cloud mode and once for the single
/// database in offline mode.
///
/// <para><b>Self-healing:</b> a shop whose setup fails is not failed forever. A transient failure
/// (a brief lock, a timeout) is retried after <see cref="RetryAfterFailure"/>, and the setup itself
/// runs on a background task rather than on the calling thread.</para></summary>
public sealed class TenantInitializer
{
    /// <summary>How a failed setup may be retried. Short, because the failure that matters is usually
    /// transient (a brief lock, a timeout); long enough not to retry a genuinely broken database on
    /// every request.</summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(1);

    private readonly IServiceProvider services;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private readonly ITenantAccessor tenants;
    private readonly Microsoft.Extensions.Logging.ILogger<TenantInitializer> logger;

    /// <summary>One attempt per tenant. A <see cref="Lazy{T}"/> so that only one caller runs the setup;
    /// the others simply await the same task.</summary>
    private readonly ConcurrentDictionary<string, Lazy<Attempt>> _attempts = new(StringComparer.Ordinal);

    /// <summary>One run of the setup for a shop, and when it was started (to judge retries).</summary>
    private sealed record Attempt(Task<bool> Task, DateTime StartedUtc);

    public TenantInitializer(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration configuration, ITenantAccessor tenants, Microsoft.Extensions.Logging.ILogger<TenantInitializer> logger)
    {
        this.services = services;
        this.configuration = configuration;
        this.tenants = tenants;
        this.logger = logger;
    }

    /// <summary>Ensures the tenant database exists and is migrated/seeded/backed up. Returns whether it is ready.
    ///
    /// <para>The first caller starts the preparation; later callers await the same attempt. After a
    /// failure the result stays "not ready" until the retry delay has elapsed, then a fresh attempt is
    /// started and awaited.</para></summary>
    public async Task<bool> EnsureReadyAsync(Tenant tenant)
    {
        // GetOrAdd may call the factory more than once under a race, but only one Lazy is stored,
        // and a Lazy that loses never starts the setup because its value is never created.
        Lazy<Attempt> current = _attempts.GetOrAdd(tenant.Id, _ => NewAttempt(tenant));

        // Awaiting a finished attempt costs nothing, so a ready shop returns here on every later
        // request without running the setup again.
        if (await current.Value.Task)
            return true;

        // A failed attempt is remembered so a broken database is not prepared again on every request,
        // but not forever: a still-broken shop must not wait until the process restarts.
        if (DateTime.UtcNow - current.Value.StartedUtc < RetryAfterFailure)
            return false;

        // Replace the failed attempt with a fresh one. If another request replaced it first, join that
        // one: it is already retrying.
        Lazy<Attempt> fresh = NewAttempt(tenant);
        // TryUpdate succeeds only while the stored entry is still the failed Lazy that this call
        // saw. If it loses, the new Lazy is thrown away without ever being started.
        Lazy<Attempt> retry = _attempts.TryUpdate(tenant.Id, fresh, current) ? fresh : _attempts[tenant.Id];

        return await retry.Value.Task;
    }

    /// <summary>A lazily started attempt; the setup itself runs in <see cref="RunAsync"/>.</summary>
    private Lazy<Attempt> NewAttempt(Tenant tenant) => new(() => new Attempt(RunAsync(tenant), DateTime.UtcNow));

    private async Task<bool> RunAsync(Tenant tenant)
    {
        // Returns to the caller before any of the setup runs. The Lazy factory therefore only
        // builds the Attempt, and StartedUtc records when the attempt began, not when it ended.
        await Task.Yield();

        // The setup runs with this shop selected, and the scope ends whether the setup succeeds or
        // throws.
        using (tenants.Use(tenant))
        {
            try
            {
                // Every exception, including cancellation, becomes a false result here, so callers
                // never see the setup throw. The retry delay is counted from StartedUtc. For
                // example, a setup that fails 40 s after it starts can be retried 20 s later.
                await InstallSetup.InitializeAsync(services, configuration, false, default);
                logger.LogInformation("Tenancy: shop {Tenant} is ready", tenant.Id);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Tenancy: preparing the database of shop {Tenant} failed; retrying in {Seconds} s",
                    tenant.Id, RetryAfterFailure.TotalSeconds);
                return false;
            }
        }
    }

    /// <summary>Whether the tenant's database has already been set up in this process.</summary>
    public bool IsReady(string tenantId)
        => _attempts.TryGetValue(tenantId, out Lazy<Attempt>? attempt) && attempt.IsValueCreated && attempt.Value.Task is { IsCompletedSuccessfully: true, Result: true };

    /// <summary>Whether a shop failed to set up this process — so a request for it can say so, instead of
    /// "we are setting that up for you" forever (preparation for it is retried on later requests).</summary>
    public bool HasFailed(string tenantId)
        => _attempts.TryGetValue(tenantId, out Lazy<Attempt>? attempt) && attempt.IsValueCreated && attempt.Value.Task is { IsCompletedSuccessfully: true, Result: false };

    /// <summary>Drops the preparation of shops that are no longer in the shop registry, so a disabled or
    /// removed shop's attempt is not kept forever. A shop that comes back is prepared again on its
    /// first request.</summary>
    public void ForgetInactive()
    {
        // Keys is a snapshot, so removing entries inside the loop is allowed. Callers that are
        // already awaiting a removed attempt keep its task.
        foreach (string id in _attempts.Keys)
        {
            if (tenants.Find(id) is null && _attempts.TryRemove(id, out _))
                logger.LogInformation("Tenancy: shop {Tenant} is disabled or gone; it is prepared again when it comes back", id);
        }
    }

    /// <summary>Prepares every known shop, one after another, so that the first real request does not
    /// have to wait for migrations. A shop whose preparation fails is retried later rather than
    /// stopping the others.</summary>
    public async Task WarmUpAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Tenant> all = tenants.All();
        logger.LogInformation("Tenancy: preparing {Count} shops", all.Count);

        foreach (Tenant tenant in all)
        {
            ct.ThrowIfCancellationRequested();
            // A failed shop returns false instead of throwing, so the loop moves on to the next
            // shop. Cancellation is only checked between shops.
            await EnsureReadyAsync(tenant);
        }
    }

    /// <summary>Runs <paramref name="job"/> for every shop in cloud mode that is ready, one at a time, and
    /// keeps going after a failure. In offline mode it runs for every shop without checking readiness.
    /// Shops that are not ready are picked up by a later run.</summary>
    public async Task ForEachReadyAsync(Func<Tenant, Task> job, CancellationToken ct)
    {
        foreach (Tenant tenant in tenants.All())
        {
            ct.ThrowIfCancellationRequested();

            // In cloud mode a shop's database may not be migrated yet; in offline mode there is nothing to skip.
            if (tenants.IsCloud && !IsReady(tenant.Id))
                continue;

            // IsReady only reads existing attempts and never starts a setup, so a shop that has
            // not been prepared yet waits until a request or a warm-up prepares it.
            using (tenants.Use(tenant))
            {
                // Cancellation is let through so it stops the whole run. Any other failure is
                // logged and the next shop still runs.
                try
                {
                    await job(tenant);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Tenancy: a background job failed for shop {Tenant}", tenant.Id);
                }
            }
        }
    }
}

/// <summary>What one shop's migration came to.</summary>
public enum MigrateOutcome { UpToDate, Pending, Updated, Failed }

public sealed record MigrateResult(string Id, bool Disabled, MigrateOutcome Outcome, IReadOnlyList<string> Migrations, string? BackupName = null, string? Error = null);

/// <summary>Room left on the drive that holds the database and backups.</summary>
public sealed record DiskSpace(string Path, long? FreeBytes, long? TotalBytes)
{
    /// <summary>Free space below this always counts as low.</summary>
    public const long MinFreeBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>Free space below this share of the drive also counts as low.</summary>
    public const double MinFreeRatio = 0.10;

    /// <summary>Whether free space is below <see cref="MinFreeBytes"/>, or below <see cref="MinFreeRatio"/>
    /// of the drive's total size.</summary>
    public bool Low => FreeBytes is { } free
        && (free < MinFreeBytes
            || TotalBytes is { } total && total > 0 && free < total * MinFreeRatio);
}

public sealed record ShopStatus(string Id, bool Disabled, bool DatabaseOk, int? PendingMigrations, ElsaNix.Web.Domain.Backup.BackupHealth Backup, string? Error, IReadOnlyList<string> Problems);
