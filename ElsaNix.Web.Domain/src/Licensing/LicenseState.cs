using System.Collections.Concurrent;

using ElsaNix.Web.Domain.Tenancy;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>The installation's clock, as the service returned it (licensing.md §3.3).</summary>
public sealed record ClockSnapshot(DateTime TrialStartedUtc, DateTime LastSeenUtc, int TrialDays = 7)
{
    /// <summary>A backward clock correction smaller than this is not flagged (licensing.md §3.3).</summary>
    public static readonly TimeSpan BehindTolerance = TimeSpan.FromMinutes(30);

    /// <summary>From the clock row the trial start opened; the rows and this snapshot share the shape.</summary>
    public static ClockSnapshot Of(Entities.Org.LicenseClock clock) =>
        new(clock.TrialStartedUtc, clock.LastSeenUtc, clock.TrialDays);

    /// <summary>
    /// With the default seven trial days the trial ends exactly 7 × 24 hours after TrialStartedUtc;
    /// the time of day is kept.
    /// </summary>
    public DateTime TrialEndsUtc => TrialStartedUtc.AddDays(TrialDays);

    /// <summary>The Basic trial this clock mints (licensing.md §3.4); the days live here once.</summary>
    public Subscription Trial() => Subscription.Trial(TrialStartedUtc, TrialDays);

    /// <summary>The effective clock this run of the app must move forward from (licensing.md §3.3).</summary>
    public DateTime Now(DateTime clockUtc) => clockUtc > LastSeenUtc ? clockUtc : LastSeenUtc;

    /// <summary>A backward correction larger than the tolerance (licensing.md §3.3); one inside it is absorbed.</summary>
    public bool IsBehind(DateTime clockUtc) => clockUtc + BehindTolerance < LastSeenUtc;
}

/// <summary>
/// Live view of the installation's paid subscription (licensing.md §6.6).
/// The importer and renewal replace the snapshot atomically; readers
/// (the guard, the UI) never see a half-applied document.
/// </summary>
public sealed class LicenseState
{
    // Per company (multi-tenancy.md): one process, several documents. The slot grows
    // with the companies opened.
    private readonly ITenantAccessor tenants;
    /// <summary>
    /// Keyed by company id and compared ordinally, so ids that differ only in case get separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// The accessor may be null. Every call then uses the empty key, so all callers share one
    /// entry.
    /// </summary>
    public LicenseState(ITenantAccessor? tenants = null) => this.tenants = tenants!;

    // Keyed by the company that started the app; empty in code that has not met the host yet.
    private Entry Current => _entries.GetOrAdd(tenants?.CurrentId ?? "", _ => new Entry());

    /// <summary>The installation's current paid subscription, or none.</summary>
    public LicenseSnapshot Snapshot => Current.Snapshot;

    /// <summary>Replaces the snapshot (importer or renewal after a fresh service answer).</summary>
    public void Set(LicenseSnapshot snapshot) => Current.Snapshot = snapshot;

    /// <summary>The installation's clock; null before the trial starts (licensing.md §3.3).</summary>
    public ClockSnapshot? Clock => Current.Clock;

    /// <summary>
    /// Passing null drops the clock. The provider then has no last-seen floor and falls back to a
    /// trial that starts at the current time.
    /// </summary>
    public void SetClock(ClockSnapshot? clock) => Current.Clock = clock;

    /// <summary>The last import attempt of this installation; the UI shows the message.</summary>
    public ActivationTry? LastTry => Current.LastTry;

    public void SetLastTry(ActivationTry? attempt) => Current.LastTry = attempt;

    /// <summary>One company's installation facts, behind its whole-object replacements.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// Volatile so a replacement made on one thread is seen by readers on others without a
        /// lock. The three fields are each swapped whole and independently of one another.
        /// </summary>
        public volatile LicenseSnapshot Snapshot = LicenseSnapshot.None;
        public volatile ClockSnapshot? Clock;
        public volatile ActivationTry? LastTry;
    }
}

/// <summary>One import attempt as the UI reports it: time, outcome (closed codes, licensing-data.md §3.6), message.</summary>
public sealed record ActivationTry(
    DateTime AtUtc, ActivationOutcome Outcome, string Message);

/// <summary>The keys a licence document is verified against, and whether this installation may
/// run a plan from its own settings.</summary>
public sealed record LicenseTrust(IReadOnlyCollection<byte[]> Keys, bool SettingsAllowed = false);
