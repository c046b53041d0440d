using ElsaNix.Web.Domain;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.Domain.Tenancy;

/// <summary>
/// The singleton accessor. Cloud mode reads tenants from <see cref="TenancyOptions"/> and lets
/// middleware and the job runner install the ambient tenant with <see cref="Use"/>; self-hosted
/// mode falls back to the one local tenant when none is installed.
/// </summary>
public sealed class TenantAccessor : ITenantAccessor
{
    /// <summary>The tenant every self-hosted runtime piece sees — its database still comes from the connection string.</summary>
    private Tenant Local => new Tenant(string.Empty, _configuration.GetConnectionString("DbConnection") ?? string.Empty);

    /// <summary>Read by the DbContext once per context instance; installed by middleware before that resolves.</summary>
    private static readonly AsyncLocal<Tenant?> Ambient = new AsyncLocal<Tenant?>();

    /// <summary>
    /// Read on every tenant lookup, never cached, so a connection-string change is seen on the next
    /// call.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly IOptionsMonitor<TenancyOptions> _options;

    /// <summary>
    /// Captures its dependencies — both are process-independent (configuration and the
    /// options monitor), so the accessor is a singleton.
    /// </summary>
    public TenantAccessor(IConfiguration configuration, IOptionsMonitor<TenancyOptions> options)
    {
        // Plain references only; nothing is read here, so configuration isn't required to be
        // complete at construction.
        _configuration = configuration;
        _options = options;
    }
    /// <inheritdoc />
    public bool IsCloud => _options.CurrentValue.Enabled;
    /// <inheritdoc />
    public Tenant Current =>
        IsCloud
            ? Ambient.Value ?? throw new InvalidOperationException("No tenant is selected for this request or job")
            : Ambient.Value ?? Local;

    /// <inheritdoc />
    public string CurrentId => IsCloud ? Current.Id : string.Empty;

    /// <inheritdoc />
    public IDisposable Use(Tenant tenant)
    {
        // The displaced tenant is captured before overwriting, so nested installs must be disposed
        // in reverse order to unwind correctly.
        var previous = Ambient.Value;
        // AsyncLocal flows this value into work started from here on, but never back out to the
        // caller's context.
        Ambient.Value = tenant;
        return new Restore(previous);
    }

    /// <inheritdoc />
    public Tenant? Find(string id)
    {
        if (!IsCloud)
        {
            // A self-hosted deployment has exactly one tenant; "" is its id, anything else is unknown.
            return id.Length == 0 ? Local : null;
        }

        // Re-checked here because the id is attacker-controlled (the host) — the configuration
        // may have been edited since validation, or be wrong by hand.
        var settings = Settings(id);
        // The tenant's id is lowercased, so every tenant this returns carries the lowercase form
        // whatever casing the lookup used.
        return settings is not null && !settings.Disabled
            && !string.IsNullOrEmpty(settings.ConnectionString) && TenantIds.IsValid(id)
                ? new Tenant(id.ToLowerInvariant(), settings.ConnectionString!)
                : null;
    }

    /// <inheritdoc />
    public TenantSettings? Settings(string id)
    {
        // CurrentValue is read per call, so tenants added or disabled in configuration apply
        // without a restart.
        return _options.CurrentValue.Tenants.TryGetValue(id, out var settings) ? settings : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<Tenant> All()
    {
        // Tenants that Find rejects are dropped here, and ordinal ordering makes the list order
        // stable across calls.
        return IsCloud
            ? _options.CurrentValue.Tenants.Keys.Select(Find)
                .OfType<Tenant>().OrderBy(t => t.Id, StringComparer.Ordinal).ToList()
            : new[] { Local };
    }

    /// <summary>Restores the previous ambient tenant; a job may nest inside another job.</summary>
    private sealed class Restore : IDisposable
    {
        private readonly Tenant? _previous;

        /// <summary>Remembers what to restore.</summary>
        public Restore(Tenant? previous) => _previous = previous;
        /// <summary>Restores the ambient tenant the install displaced (nulling it when none was).</summary>
        public void Dispose() => Ambient.Value = _previous;
    }
}
