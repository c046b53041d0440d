/*
 * Customer account entry kinds. Receipt is 3 and Payment 4 here, unlike CustomerTransactionKind's
 * 1 and 2, so the enums cannot be cast into each other.
 */
namespace ElsaNix.Web.Domain.Models.Sales;

public enum CustomerAccountEntryType
{
    CreditSale = 1,
    CreditRefund = 2,
    Receipt = 3,
    Payment = 4,
    BouncedCheque = 5
}
