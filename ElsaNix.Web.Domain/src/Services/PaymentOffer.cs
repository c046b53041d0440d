/*
 * Pairs a plan with its month count, rial amount and renewal terms.
 */
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Payments;

namespace ElsaNix.Web.Domain.Services;

public sealed record PaymentOffer(PlanDefinition Plan, int Months, long AmountRial, RenewalTerms.Terms Terms);
