/*
 * Cheque direction and source. ChequeSource numbers 1 to 4 are the values AlertItem.ChequeSource
 * carries.
 */
namespace ElsaNix.Web.Domain.Models.Sales;

public enum ChequeDirection
{
    Received = 1,
    Paid = 2
}

public enum ChequeSource
{
    Sale = 1,
    Receipt = 2,
    Purchase = 3,
    SupplierPayment = 4
}
