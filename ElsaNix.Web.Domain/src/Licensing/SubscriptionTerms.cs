using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// The calendar of a subscription: Active, Ending in its last days, Grace for a while after a paid
/// term ends (full use, to leave time to renew), then Expired (read-only). A trial has no grace.
/// </summary>
public static class SubscriptionTerms
{
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>The trial of a new installation or activation code.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

    /// <summary>Days left at or below which a running subscription is Ending.</summary>
    public const int EndingDays = 7;

    /// <summary>The subscription's phase, days left and grace end as of <paramref name="nowUtc"/>.</summary>
    public static Subscription Apply(Subscription sub, DateTime nowUtc)
    {
        if (sub.ExpiresUtc is not { } expires)
        {
            return sub with { Phase = SubscriptionPhase.Active, DaysLeft = null, GraceEndsUtc = null };
        }

        // The end is exclusive, so one tick before it is the last day, counted in business-local
        // days as the sales book counts them.
        var daysLeft = (int)(BusinessClock.ToLocal(expires.AddTicks(-1)).Date - BusinessClock.ToLocal(nowUtc).Date).TotalDays;
        DateTime? graceEnds = sub.IsTrial ? null : expires + GracePeriod;
        var phase = nowUtc < expires
            ? daysLeft > EndingDays ? SubscriptionPhase.Active : SubscriptionPhase.Ending
            : nowUtc < graceEnds ? SubscriptionPhase.Grace : SubscriptionPhase.Expired;
        return sub with { Phase = phase, DaysLeft = daysLeft, GraceEndsUtc = graceEnds };
    }
}
