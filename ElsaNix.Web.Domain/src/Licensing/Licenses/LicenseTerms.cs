namespace ElsaNix.Web.Domain.Licensing.Licenses;

/// <summary>
/// What a licence is issued for: the customer, the server, the plan with its extra features and cap
/// overrides, and its business-local first and last days (no last day: it does not expire).
/// </summary>
public sealed record LicenseTerms(
    string CustomerId,
    string CustomerName,
    string ServerId,
    string Plan,
    IReadOnlyList<string> Extras,
    IReadOnlyDictionary<Limit, int?> Limits,
    DateTime StartDay,
    DateTime? ExpiresDay);
