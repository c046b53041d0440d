/*
 * Kinds of supplier transaction, numbered 1 and 2. default(SupplierTransactionKind) is 0, which is
 * neither of them.
 */
namespace ElsaNix.Web.Domain.Entities.Purchasing;

public enum SupplierTransactionKind
{
    Payment = 1,
    Receipt = 2
}
