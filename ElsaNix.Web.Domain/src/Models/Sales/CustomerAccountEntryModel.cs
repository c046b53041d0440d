/*
 * One line of a customer's account ledger, with separate debit and credit amounts and optional
 * links to an invoice, a transaction and a payment method.
 */
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Sales;

public class CustomerAccountEntryModel
{
    public string DocumentNo { get; set; } = "";

    public DateTime Date { get; set; }

    public CustomerAccountEntryType Type { get; set; }

    public int? InvoiceId { get; set; }

    public int? TransactionId { get; set; }

    public PaymentMethod? Method { get; set; }

    public string? Reference { get; set; }

    public string? Note { get; set; }

    //بدهکار — مشتری ما را باید دارد (فروش)
    public decimal Debit { get; set; }

    public decimal Credit { get; set; }

    /// <summary>
    /// Balance is stored on each line as given; nothing in this class derives it from Debit and
    /// Credit.
    /// </summary>
    public decimal Balance { get; set; }
}
