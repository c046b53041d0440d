using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Sales;

/// <summary>
/// One return document against a single sale invoice; Items carry the per-line quantities taken
/// back from it. A void of the whole invoice is a return with IsVoid set.
/// </summary>
[Table("SaleReturns", Schema = "Sales")]
public class SaleReturn : IAuditableEntity
{
    public const int ReasonMaxLength = 200;

    [Key]
    public int Id { get; set; }

    [Required, MaxLength(40)]
    public string ReturnNo { get; set; } = null!;

    public int InvoiceId { get; set; }
    [ForeignKey(nameof(InvoiceId))]
    public Invoice Invoice { get; set; } = null!;

    public int SellerId { get; set; }
    public int BranchId { get; set; }

    public bool IsVoid { get; set; }

    [MaxLength(ReasonMaxLength)]
    public string? Reason { get; set; }

    public decimal Amount { get; set; }

    public PaymentMethod RefundMethod { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<SaleReturnItem> Items { get; set; } = new List<SaleReturnItem>();
}

[Table("SaleReturnItems", Schema = "Sales")]
public class SaleReturnItem
{
    [Key]
    public int Id { get; set; }

    public int SaleReturnId { get; set; }
    [ForeignKey(nameof(SaleReturnId))]
    public SaleReturn SaleReturn { get; set; } = null!;

    /// <summary>The invoice line this quantity comes back from.</summary>
    public int InvoiceItemId { get; set; }
    [ForeignKey(nameof(InvoiceItemId))]
    public InvoiceItem InvoiceItem { get; set; } = null!;

    public int ProductId { get; set; }

    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DutyAmount { get; set; }
    public decimal Amount { get; set; }
}
