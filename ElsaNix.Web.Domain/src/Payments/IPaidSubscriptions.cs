using ElsaNix.Web.Domain.Licensing;

namespace ElsaNix.Web.Domain.Payments;

/// <summary>What purchased the current state — when it was bought, when it
/// lapses.</summary>
public interface IPaidSubscriptions
{
    /// <summary>Null when nothing has been bought.</summary>
    Subscription? Current { get; }
}
