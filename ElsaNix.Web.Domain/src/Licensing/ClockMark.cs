namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// What the server remembers about time: when its trial started and when it last saw the clock.
/// </summary>
public sealed record ClockMark(DateTime TrialStartedUtc, DateTime LastSeenUtc);
