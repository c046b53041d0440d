using ElsaNix.Web.Domain.Payments;

using Microsoft.Extensions.Options;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// The single production provider of the app (licensing.md §6.3): adapts the
/// importer's snapshot and the configured plan to <see cref="Subscription"/>.
/// </summary>
public sealed class LicenseSubscriptionProvider : ISubscriptionProvider
{
    private readonly LicenseState _state;
    private readonly LicenseTrust _trust;
    private readonly IOptionsMonitor<LicensingOptions> _options;
    private readonly IPaidSubscriptions? _paid;

    public LicenseSubscriptionProvider(
        LicenseState state, LicenseTrust trust, IOptionsMonitor<LicensingOptions> options,
        IPaidSubscriptions? paid = null)
    {
        _state = state;
        _trust = trust;
        _options = options;
        _paid = paid;
    }

    public Subscription Current
    {
        get
        {
            DateTime utcNow = DateTime.UtcNow;
            ClockSnapshot? clock = _state.Clock;
            LicensingOptions o = _options.CurrentValue;
            // The effective time is never earlier than LastSeenUtc, so setting the machine clock
            // back cannot move a paid period or trial back into force. Without a clock, machine
            // time is used as is.
            DateTime effectiveUtc = clock?.Now(utcNow) ?? utcNow;
            Subscription? sub =
                // A renewal credited online and the signed file answer the same question;
                // the later answer wins.
                RenewalTerms.Later(_state.Snapshot.SubscriptionAt(effectiveUtc), _paid?.Current);

            // Settings are consulted only when neither the signed file nor an online renewal gave
            // a subscription, and only for installations whose trust allows them.
            if (sub is null)
            {
                // No paid state: only installations trusted to self-configure (P7) may
                // run a configured plan.
                sub = _trust.SettingsAllowed && o.HasPlan ? o.ToSubscription() : null;
            }

            // Neither: the trial of this installation's clock, else one starting now.
            sub ??= clock?.Trial() ?? Subscription.Trial(utcNow, 7);
            // ClockBehind compares the raw machine time, not the effective time. A correction of
            // up to 30 minutes back leaves it false.
            return SubscriptionTerms.Apply(sub, effectiveUtc) with { ClockBehind = clock?.IsBehind(utcNow) ?? false };
        }
    }
}
