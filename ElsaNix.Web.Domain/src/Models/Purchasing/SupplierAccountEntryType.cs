/*
 * Supplier account entry kinds. Payment is 2 and Receipt 3 here, while SupplierTransactionKind
 * uses 1 and 2, so the two enums cannot be cast into each other.
 */
namespace ElsaNix.Web.Domain.Models.Purchasing;

public enum SupplierAccountEntryType
{
    CreditPurchase = 1,
    Payment = 2,
    Receipt = 3,
    BouncedCheque = 4,
    PurchaseReturn = 5
}
