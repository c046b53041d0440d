/*
 * Customer transaction kinds. Receipt is 1 and Payment 2, the reverse of SupplierTransactionKind's
 * numbering.
 */
namespace ElsaNix.Web.Domain.Entities.Sales;

public enum CustomerTransactionKind
{
    Receipt = 1,
    Payment = 2
}
