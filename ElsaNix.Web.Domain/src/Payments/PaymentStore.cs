using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Tenancy;

namespace ElsaNix.Web.Domain.Payments;

/// <summary>
/// Keeps each cloud shop's payment attempts in one JSON file per shop, with a cache entry per
/// tenant id. Current is null for shops that are not cloud shops.
/// </summary>
public sealed class PaymentStore : IPaidSubscriptions
{
    //MaxRecords bounds how many attempts are kept for one shop; the oldest
    //ones beyond it are dropped on the next update
    public const int MaxRecords = 200;

    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ITenantAccessor _tenants;
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<PaymentOptions> _options;

    /// <summary>
    /// Keys are the tenant id exactly as given; only the file name is lowercased.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Entry> _entries =
        new(System.StringComparer.Ordinal);

    public PaymentStore(ITenantAccessor tenants, Microsoft.Extensions.Options.IOptionsMonitor<PaymentOptions> options)
    {
        _tenants = tenants;
        _options = options;
    }

    public Subscription? Current
        => _tenants.IsCloud ? Load(_tenants.CurrentId).Paid : null;

    public System.Collections.Generic.IReadOnlyList<PaymentRecord> List()
    {
        var entry = Load(_tenants.CurrentId);
        lock (entry.Gate)
            return entry.Records.OrderByDescending(r => r.CreatedUtc).ToList();
    }

    /// <summary>
    /// The change gets deep copies, so if it throws, nothing is saved and the cache is untouched.
    /// Non-cloud shops throw before anything is read.
    /// </summary>
    public T Update<T>(System.Func<System.Collections.Generic.List<PaymentRecord>, T> change)
    {
        if (!_tenants.IsCloud)
            throw new System.InvalidOperationException("Payments are only kept for cloud shops");

        var tenantId = _tenants.CurrentId;
        var entry = Load(tenantId);
        lock (entry.Gate)
        {
            var working = entry.Records.Select(Clone).ToList();
            var result = change(working);
            // The stored list is always newest first and capped. For example, 205 attempts keep
            // the 200 newest.
            var trimmed = working.OrderByDescending(r => r.CreatedUtc).Take(MaxRecords).ToList();
            // Writing before the cache is replaced means a failed write leaves the cache matching
            // the old file.
            Save(tenantId, trimmed);
            entry.Records = trimmed;
            entry.Paid = PaidOf(trimmed);
            return result;
        }
    }

    public string? FileOf(string tenantId)
    {
        var dir = _options.CurrentValue.Directory;
        if (string.IsNullOrWhiteSpace(dir) || !TenantIds.IsValid(tenantId))
            return null;
        // Null when no directory is configured or the id fails TenantIds.IsValid, so no path is
        // built from such an id.
        return System.IO.Path.Combine(System.IO.Path.GetFullPath(dir), tenantId.ToLowerInvariant() + ".json");
    }

    //The file on disk is the whole story, so this reads it without going
    //through the store's cache
    public static System.Collections.Generic.List<PaymentRecord> Read(string path)
    {
        // A missing file, a blank file or a JSON null all read as no attempts. Malformed JSON
        // throws.
        if (!System.IO.File.Exists(path))
            return [];
        var json = System.IO.File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
            return [];
        return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<PaymentRecord>>(json, Json)
               ?? [];
    }

    //The grant follows the newest paid attempt. Renewing pays again, so the
    //newest paid attempt has the later date; renewing two days early must not
    //let an older date win and waste the money just paid.
    public static Subscription? PaidOf(System.Collections.Generic.IEnumerable<PaymentRecord> records)
        => records.Where(r => r.IsPaid)
            .OrderByDescending(r => r.CompletedUtc)
            .FirstOrDefault()
            ?.ToSubscription();

    /// <summary>
    /// Only the cached copy is dropped; the next Load reads the file again.
    /// </summary>
    public void Forget(string tenantId) => _entries.TryRemove(tenantId, out _);

    private Entry Load(string tenantId)
    {
        var entry = _entries.GetOrAdd(tenantId, _ => new Entry());

        // The first check skips the lock once loaded. The second keeps two threads from both
        // reading the file.
        if (entry.Loaded)
            return entry;
        lock (entry.Gate)
        {
            if (entry.Loaded)
                return entry;
            var path = FileOf(tenantId);
            entry.Records = path is null ? [] : Read(path);
            entry.Paid = PaidOf(entry.Records);
            entry.Loaded = true;
        }

        return entry;
    }

    private void Save(string tenantId, System.Collections.Generic.List<PaymentRecord> records)
    {
        var path = FileOf(tenantId) ?? throw new System.InvalidOperationException("Payments:Directory is not set");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        // Writing beside the target and moving over it means a reader finds the old file or the
        // new one, never a partial one.
        var temp = path + ".tmp";
        System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(records, Json));
        System.IO.File.Move(temp, path, overwrite: true);
    }

    //Callers mutate what they are given, so they get copies rather than the
    //cached records
    private static PaymentRecord Clone(PaymentRecord r)
        => System.Text.Json.JsonSerializer.Deserialize<PaymentRecord>(
               System.Text.Json.JsonSerializer.Serialize(r, Json), Json)!;

    private sealed class Entry
    {
        public System.Collections.Generic.List<PaymentRecord> Records;
        /// <summary>
        /// Current reads Paid without taking Gate, so it is volatile.
        /// </summary>
        public volatile Subscription? Paid;
        public bool Loaded;
        public readonly object Gate = new();
    }
}
