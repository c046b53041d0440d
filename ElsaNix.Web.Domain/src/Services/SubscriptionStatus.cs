using ElsaNix.Web.Domain.Licensing;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// A subscription together with its current usage against each limit.
/// </summary>
public sealed record SubscriptionStatus(
    Subscription Subscription,
    IReadOnlyDictionary<Limit, int?> Used);
