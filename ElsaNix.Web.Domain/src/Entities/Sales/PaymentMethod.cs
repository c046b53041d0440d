/*
 * Ways a sale is paid, numbered 1 to 4. Credit and Cheque sit alongside Cash and Card.
 */
namespace ElsaNix.Web.Domain.Entities.Sales;

public enum PaymentMethod
{
    Cash = 1,
    Card = 2,
    Credit = 3,
    Cheque = 4
}
