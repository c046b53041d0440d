using ElsaNix.Web.Domain.Licensing;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// Minimal surface the licensing gate consults.
/// </summary>
public interface ISubscriptionProvider
{
    /// <summary>
    /// Not nullable, unlike IPaidSubscriptions.Current, so the gate always has a subscription to
    /// check.
    /// </summary>
    Subscription Current { get; }
}
