namespace ElsaNix.Web.Domain.Licensing.Sales;

/// <summary>
/// پیکر خام ورودی صدور لایسنس: رشته‌ها و روزها همان‌طور که در فرم وارد شده‌اند.
/// </summary>
public sealed record IssueInput(
    string CustomerId,
    string ServerId,
    string Plan,
    string[] Extras,
    Dictionary<string, string> Limits,
    string Starts,
    string Expires,
    int? Months,
    bool NoExpiry,
    string? Note);
