namespace ElsaNix.Web.Domain.Licensing;

/// <summary>Machine codes the client keys off (not human text).</summary>
public static class LicensingCodes
{
    /// <summary>
    /// Clients match this exact text, so a changed value breaks clients that still expect the old
    /// one.
    /// </summary>
    public const string FeatureNotInPlan = "FEATURE_NOT_IN_PLAN";
    public const string PlanLimitReached = "PLAN_LIMIT_REACHED";
    public const string SubscriptionExpired = "SUBSCRIPTION_EXPIRED";
}
