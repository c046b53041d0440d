/*
 * Immutable records carrying payment service results: overall payment state, a started store
 * purchase, and an outcome status.
 */
namespace ElsaNix.Web.Domain.Services;

public sealed record PaymentOverview(bool Enabled, bool Gateway, IReadOnlyList<string> Stores, IReadOnlyDictionary<string, string> StoreKeys, string? Blocked, Licensing.Subscription? Current, IReadOnlyList<PaymentOffer> Offers, IReadOnlyList<Payments.PaymentRecord> Recent);

public sealed record StorePurchaseStart(string PaymentId, string ProductId);

/// <summary>
/// Payment defaults to null, so an outcome can hold only a status.
/// </summary>
public sealed record PaymentOutcome(string Status, Payments.PaymentRecord? Payment = null);
