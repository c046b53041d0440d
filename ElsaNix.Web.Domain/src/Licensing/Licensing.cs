namespace ElsaNix.Web.Domain.Licensing;

/// <summary>Thrown when a saved record needs a capability the installation's plan does not include (licensing.md §6.2).</summary>
public sealed class FeatureNotInPlanException : Exception
{
    public FeatureNotInPlanException(Feature feature)
        : base($"«{LicensingTitles.Of(feature)}» در بسته\u200Cی اشتراک این فروشگاه نیست") => Feature = feature;

    public Feature Feature { get; }
}

/// <summary>Thrown for writes past the subscription's paid period (licensing.md §7).</summary>
public sealed class SubscriptionExpiredException : Exception
{
    public SubscriptionExpiredException(Feature feature)
        : base($"اشتراک تمام شده است و «{LicensingTitles.Of(feature)}» فقط قابل مشاهده است؛ برای ادامه اشتراک را تمدید کنید") => Feature = feature;

    public Feature Feature { get; }
}

/// <summary>Backstop for a saved record that would exceed a plan's numeric cap (licensing.md §6.2).</summary>
public sealed class PlanLimitReachedException : Exception
{
    public PlanLimitReachedException(Limit limit, int max)
        : base($"سقف «{LicensingTitles.Of(limit)}» در بسته\u200Cی اشتراک این فروشگاه {max} است")
    {
        Limit = limit;
        Max = max;
    }

    public Limit Limit { get; }
    public int Max { get; }
}

/// <summary>
/// Server-side guard entry point (licensing.md §6.2): services call this before
/// a saved record.
/// Screens adapt to the same provider, but only this check is authoritative.
/// Fails with domain-specific exceptions, never silently.
/// </summary>
public static class SubscriptionGuard
{
    /// <summary>Throws when the installation's plan lacks the capability.</summary>
    public static void Require(this ISubscriptionProvider? provider, Feature feature)
    {
        // With no provider there is nothing to enforce, so every capability passes.
        if (provider is null) { return; }

        Subscription sub = provider.Current;
        if (sub.Has(feature)) { return; }

        // A capability that can still be read but not written means the period ran out, not that
        // the plan lacks it.
        throw sub.CanRead(feature)
            ? new SubscriptionExpiredException(feature)
            : new FeatureNotInPlanException(feature);
    }

    /// <summary>Throws when adding one more item of a capped kind would exceed the plan (licensing.md §6.2).</summary>
    public static async Task EnsureRoomForAsync(
        this ISubscriptionProvider? provider, Limit limit,
        Func<Task<int>> countUsed)
    {
        // A null provider or a null cap means unbounded. In that case countUsed is never called.
        int? max = provider?.Current.LimitOf(limit);
        // This is >=, so with a cap of 2 and 2 already used, adding a third throws.
        if (max is not null && await countUsed() >= max)
        {
            throw new PlanLimitReachedException(limit, max.Value);
        }
    }
}
