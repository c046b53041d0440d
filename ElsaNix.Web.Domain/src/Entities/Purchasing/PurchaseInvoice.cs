using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Purchasing;

/// <summary>
/// One purchase from a supplier. Payable = SubTotal − Discount + TaxAmount, and the payments add
/// up to it; ReturnedAmount grows with each return. PurchaseNo is computed from Id (PU-15).
/// </summary>
[Table("PurchaseInvoices", Schema = "Purchasing")]
public class PurchaseInvoice : IAuditableEntity
{
    public const int SupplierInvoiceNoMaxLength = 50;
    public const int NoteMaxLength = 200;

    [Key]
    public int Id { get; set; }

    [NotMapped]
    public string PurchaseNo => $"PU-{Id}";

    public int SupplierId { get; set; }
    [ForeignKey(nameof(SupplierId))]
    public Supplier Supplier { get; set; } = null!;

    public int SellerId { get; set; }
    public int BranchId { get; set; }

    [MaxLength(SupplierInvoiceNoMaxLength)]
    public string? SupplierInvoiceNo { get; set; }

    public DateTime InvoiceDate { get; set; }

    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Payable { get; set; }
    public decimal ReturnedAmount { get; set; }

    [MaxLength(NoteMaxLength)]
    public string? Note { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<PurchaseInvoiceItem> Items { get; set; } = new List<PurchaseInvoiceItem>();
    public ICollection<PurchasePayment> Payments { get; set; } = new List<PurchasePayment>();
    public ICollection<PurchaseReturn> Returns { get; set; } = new List<PurchaseReturn>();
}

/// <summary>
/// One purchased line. LineTotal = Qty × UnitPrice; UnitCost is the unit price after this line's
/// share of the invoice discount, kept to four decimals.
/// </summary>
[Table("PurchaseInvoiceItems", Schema = "Purchasing")]
public class PurchaseInvoiceItem
{
    [Key]
    public int Id { get; set; }

    public int PurchaseInvoiceId { get; set; }
    [ForeignKey(nameof(PurchaseInvoiceId))]
    public PurchaseInvoice PurchaseInvoice { get; set; } = null!;

    public int ProductId { get; set; }
    [ForeignKey(nameof(ProductId))]
    public Product Product { get; set; } = null!;

    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal UnitCost { get; set; }
}

/// <summary>
/// One payment of a purchase invoice; a Credit payment is the part owed to the supplier. The
/// cheque fields are set for cheque payments only.
/// </summary>
[Table("PurchasePayments", Schema = "Purchasing")]
public class PurchasePayment
{
    [Key]
    public int Id { get; set; }

    public int PurchaseInvoiceId { get; set; }
    [ForeignKey(nameof(PurchaseInvoiceId))]
    public PurchaseInvoice PurchaseInvoice { get; set; } = null!;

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
