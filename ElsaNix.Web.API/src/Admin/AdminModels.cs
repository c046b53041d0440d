/*
 * Immutable records with value equality hold shop and payment fields, and each AdminShop nests one
 * AdminPayment as LastPayment.
 */
namespace ElsaNix.Web.API.Admin;

/// <summary>
/// ExpiresUtc, DaysLeft and PaidUntilUtc are nullable, so they can be absent.
/// </summary>
public sealed record AdminShop(string Id, string Address, bool Disabled, string Database, string Name, string PlanCode, string PlanTitle,
    string Source, bool IsTrial, string Phase, DateTime? ExpiresUtc, int? DaysLeft, DateTime? PaidUntilUtc, AdminPayment LastPayment, string Problem);

/// <summary>
/// CreatedUtc is required, while CompletedUtc and PaidUntilUtc may be null.
/// </summary>
public sealed record AdminPayment(string Shop, bool ShopDeleted, string Id, string Plan, string PlanTitle, int Months, long AmountRial, string Status, string RefId,
    string Authority, string CardPan, string Store, string Problem, DateTime CreatedUtc, DateTime? CompletedUtc, DateTime? PaidUntilUtc, string UserName);
