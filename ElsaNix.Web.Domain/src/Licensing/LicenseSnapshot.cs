using ElsaNix.Web.Domain.Entities.Org;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>What the server is currently allowed to report about itself.</summary>
public sealed record LicenseSnapshot(License? Stored, LicenseCheck? Check)
{
    /// <summary>Nothing stored and nothing checked.</summary>
    public static readonly LicenseSnapshot None = new(null, null);

    /// <summary>
    /// The payload of the checked licence while the check succeeded. <c>null</c> otherwise.
    /// </summary>
    public LicensePayload? Active => Check is { IsValid: true } ? Check.Payload : null;

    /// <summary>
    /// The subscription the valid licence grants. <c>null</c> when nothing valid is there.
    /// </summary>
    public Subscription? Subscription { get; } = Check is { IsValid: true } ? Check.Payload.ToSubscription() : null;

    /// <summary>
    /// Whether the moment in <see cref="LicensePayload.OnlineUntilUtc"/> of the active licence has
    /// been reached.
    /// </summary>
    public bool OfflineTooLong(DateTime nowUtc)
    {
        // A licence without OnlineUntilUtc, or no valid licence at all, never counts as offline
        // too long. The cutoff is inclusive: at exactly that moment the server is already offline.
        return Active?.OnlineUntilUtc is { } until && nowUtc >= until;
    }

    /// <summary>
    /// The subscription as of now: <see cref="Subscription"/> unless the server has been offline
    /// for too long.
    /// </summary>
    public Subscription? SubscriptionAt(DateTime nowUtc)
    {
        // Subscription is built once when the snapshot is made; only this offline cutoff depends
        // on the time passed in.
        return OfflineTooLong(nowUtc) ? null : Subscription;
    }
}
