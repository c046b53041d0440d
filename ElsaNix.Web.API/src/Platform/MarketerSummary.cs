/*
 * Bundles a marketer with rial amounts, customer and sale counts, and payout timing into one
 * immutable record.
 */
using System;
using ElsaNix.Web.Domain.Entities;

namespace ElsaNix.Web.API.Platform;

public sealed record MarketerSummary(
    Marketer Marketer,
    long EarnedRial,
    long PaidRial,
    long BalanceRial,
    int Customers,
    int Sales,
    DateTime? LastPayoutUtc,
    bool PayoutDue);
