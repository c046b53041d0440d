/*
 * Purchase return documents in the Purchasing schema. A header row is raised against one purchase
 * invoice and carries a reason, a total amount and a refund method, which defaults to Credit. Each
 * item row ties back to the invoice line and product being returned and holds a quantity, unit
 * cost and amount.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Entities.AuditableEntity;


namespace ElsaNix.Web.Domain.Entities.Purchasing;

[Table("PurchaseReturns", Schema = "Purchasing")]
public class PurchaseReturn : IAuditableEntity
{
    public const int ReasonMaxLength = 200;

    [Key]
    public int Id { get; set; }

    /// <summary>
    /// ReturnNo is required and capped at 40 characters; no uniqueness is declared here.
    /// </summary>
    [Required, MaxLength(40)]
    public string ReturnNo { get; set; } = null!;

    public int PurchaseInvoiceId { get; set; }

    [ForeignKey(nameof(PurchaseInvoiceId))]
    public PurchaseInvoice PurchaseInvoice { get; set; } = null!;

    /// <summary>
    /// These three ids have no foreign-key attribute or navigation on this class.
    /// </summary>
    public int SupplierId { get; set; }
    public int SellerId { get; set; }
    public int BranchId { get; set; }

    [MaxLength(ReasonMaxLength)]
    public string? Reason { get; set; }

    /// <summary>
    /// مبلغ المرتجع لهذا السند
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// الطريقة التي سيتم الاسترجاع بها في الحسابات
    /// </summary>
    public PaymentMethod RefundMethod { get; set; } = PaymentMethod.Credit;

    /// <summary>
    /// The initializer sets this to the UTC time when the object is built.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<PurchaseReturnItem> Items { get; set; } = new List<PurchaseReturnItem>();
}

/// <summary>
/// Unlike the header, the item class does not implement IAuditableEntity.
/// </summary>
[Table("PurchaseReturnItems", Schema = "Purchasing")]
public class PurchaseReturnItem
{
    [Key]
    public int Id { get; set; }

    public int PurchaseReturnId { get; set; }

    [ForeignKey(nameof(PurchaseReturnId))]
    public PurchaseReturn PurchaseReturn { get; set; } = null!;

    /// <summary>
    /// Linking to the original invoice line lets returned quantities be traced per line.
    /// </summary>
    public int PurchaseInvoiceItemId { get; set; }

    [ForeignKey(nameof(PurchaseInvoiceItemId))]
    public PurchaseInvoiceItem PurchaseInvoiceItem { get; set; } = null!;

    public int ProductId { get; set; }

    [ForeignKey(nameof(ProductId))]
    public Inventory.Product Product { get; set; } = null!;

    /// <summary>
    /// الكمية التي سيتم اعادتها
    /// </summary>
    public int Qty { get; set; }

    /// <summary>
    /// Amount is stored, not computed here. Qty 3 at UnitCost 12.50 yields 37.50 only if the writer
    /// sets it that way, and nothing on the header sums the item amounts.
    /// </summary>
    public decimal UnitCost { get; set; }
    public decimal Amount { get; set; }
}
