using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Sales;

/// <summary>
/// One sale. InvoiceNo comes from the per seller/branch/year counter (Sales.InvoiceSequences);
/// ClientInvoiceId, when set, identifies an offline POS submission so a resend finds this row.
/// Payable = TotalPrice - ItemsDiscount - Discount + TaxAmount + DutyAmount + DeliveryCharge.
/// </summary>
[Table("Invoices", Schema = "Sales")]
public class Invoice : IAuditableEntity
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(40)]
    public string InvoiceNo { get; set; } = null!;

    public int SellerId { get; set; }
    public int BranchId { get; set; }

    public int? CustomerId { get; set; }
    [ForeignKey(nameof(CustomerId))]
    public Customer? Customer { get; set; }

    public Guid? ClientInvoiceId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>جمع ناخالص ردیف‌ها (قیمت × تعداد).</summary>
    public decimal TotalPrice { get; set; }
    public decimal ItemsDiscount { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal DutyPercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DutyAmount { get; set; }
    public decimal DeliveryCharge { get; set; }
    public decimal Payable { get; set; }

    /// <summary>Sum of the amounts of the invoice's returns; grows with each return.</summary>
    public decimal RefundedAmount { get; set; }

    public DateTime? VoidedAt { get; set; }

    public ICollection<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();
    public ICollection<InvoicePayment> Payments { get; set; } = new List<InvoicePayment>();
    public ICollection<SaleReturn> Returns { get; set; } = new List<SaleReturn>();
}

/// <summary>
/// One invoice line. LineTotal = UnitPrice × Qty − Discount; UnitCost is the product's average
/// purchase price at the time of sale.
/// </summary>
[Table("InvoiceItems", Schema = "Sales")]
public class InvoiceItem
{
    [Key]
    public int Id { get; set; }

    public int InvoiceId { get; set; }
    [ForeignKey(nameof(InvoiceId))]
    public Invoice Invoice { get; set; } = null!;

    public int ProductId { get; set; }
    [ForeignKey(nameof(ProductId))]
    public Product Product { get; set; } = null!;

    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DutyAmount { get; set; }
}

/// <summary>
/// One payment of an invoice. Reference, BankName and DueDate are optional; the cheque fields are
/// set for cheque payments only.
/// </summary>
[Table("InvoicePayments", Schema = "Sales")]
public class InvoicePayment
{
    [Key]
    public int Id { get; set; }

    public int InvoiceId { get; set; }
    [ForeignKey(nameof(InvoiceId))]
    public Invoice Invoice { get; set; } = null!;

    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }

    [MaxLength(50)]
    public string? Reference { get; set; }
    [MaxLength(100)]
    public string? BankName { get; set; }
    public DateTime? DueDate { get; set; }

    public ChequeStatus? ChequeStatus { get; set; }
    public DateTime? ChequeStatusAt { get; set; }
}
