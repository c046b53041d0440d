/*
 * Immutable records carrying license data to the view layer: NamedValue items fill a license's
 * extras and limits, and CustomerView pairs a customer with its license count and an optional
 * current LicenseView.
 */
namespace ElsaNix.Web.Domain.Licensing.Sales;

/// <summary>Code + display title pair (plan / extras / limit tier).</summary>
public sealed record NamedValue(string Code, string Title, int? Value = null, bool Custom = false);

/// <summary>Everything needed to render one license row.</summary>
public sealed record LicenseView(
    string LicenseId,
    string CustomerId,
    string CustomerName,
    string ServerId,
    string Plan,
    string PlanTitle,
    IReadOnlyList<NamedValue> Extras,
    IReadOnlyList<NamedValue> Limits,
    string StartsDay,
    string LastDay,
    DateTime? LastDayIso,
    int? DaysLeft,
    string Status,
    DateTime IssuedUtc,
    string IssuedDay,
    string Note,
    bool Imported,
    string FileName);

/// <summary>
/// Current, DaysLeft and LicenseCount are separate fields, so a customer with no current license
/// still gets a view.
/// </summary>
public sealed record CustomerView(
    SalesCustomer Customer,
    int LicenseCount,
    LicenseView? Current,
    string Status,
    int? DaysLeft);

/// <summary>
/// Added and Skipped are counts, and Errors holds the messages as strings.
/// </summary>
public sealed record ImportResult(int Added, int Skipped, IReadOnlyList<string> Errors);
