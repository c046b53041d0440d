/*
 * Gives one invoice line as a product id, quantity and line discount, and one payment as a method,
 * amount and optional reference, bank and due date.
 */
namespace ElsaNix.Web.Domain.Models.Sales;

public class InvoiceItemCreateModel
{
    public int ProductId { get; set; }

    public int Qty { get; set; }

    public decimal Discount { get; set; }
}

public class InvoicePaymentCreateModel
{
    public Entities.Sales.PaymentMethod Method { get; set; }

    public decimal Amount { get; set; }

    public string? Reference { get; set; }

    public string? BankName { get; set; }

    public DateTime? DueDate { get; set; }
}
