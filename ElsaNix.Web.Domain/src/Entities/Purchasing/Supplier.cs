/*
 * Supplier master data, plus SupplierTransaction for money movements with a supplier. Each
 * transaction has a kind, a payment method and an amount, optional reference, bank and cheque data
 * (due date, status and status time), a note, and a document number derived from kind and Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Purchasing;

[Table("Suppliers", Schema = "Purchasing")]
public class Supplier : IAuditableEntity, ISoftDeletable
{
    public const int NameMaxLength = 200;
    /// <summary>
    /// Phone and national id are each capped at 20 characters.
    /// </summary>
    public const int PhoneMaxLength = 20;
    public const int NationalIdMaxLength = 20;
    public const int AddressMaxLength = 1000;
    public const int NoteMaxLength = 500;

    [Key]
    public int Id { get; set; }

    /// <summary>
    /// DataAnnotations Required rejects an empty string by default, so this "" default must be
    /// replaced before validation passes.
    /// </summary>
    [Required, MaxLength(NameMaxLength)]
    public string Name { get; set; } = "";

    public bool IsActive { get; set; } = true;

    [MaxLength(PhoneMaxLength)]
    public string? Mobile { get; set; }

    [MaxLength(NationalIdMaxLength)]
    public string? NationalId { get; set; }

    [MaxLength(AddressMaxLength)]
    public string? Address { get; set; }

    [MaxLength(NoteMaxLength)]
    public string? Note { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }
}

[Table("SupplierTransactions", Schema = "Purchasing")]
public class SupplierTransaction : IAuditableEntity
{
    public const int NoteMaxLength = 200;

    [Key]
    public int Id { get; set; }

    public int SupplierId { get; set; }
    [ForeignKey(nameof(SupplierId))]
    public Supplier Supplier { get; set; } = null!;
    public int SellerId { get; set; }
    public int BranchId { get; set; }

    /// <summary>
    /// Kind also drives DocumentNo: Payment gives the prefix SP and every other kind gives SR. Id
    /// 42 as a Payment reads SP-42, and before the first save Id is 0, giving SP-0.
    /// </summary>
    public SupplierTransactionKind Kind { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }

    [MaxLength(50)]
    public string? Reference { get; set; }
    [MaxLength(100)]
    public string? BankName { get; set; }
    /// <summary>
    /// DueDate and the two cheque status fields are nullable, and nothing in this class ties them
    /// to Method.
    /// </summary>
    public DateTime? DueDate { get; set; }

    public ChequeStatus? ChequeStatus { get; set; }
    public DateTime? ChequeStatusAt { get; set; }

    /// <summary>ملاحظة المستخدم.</summary>
    [MaxLength(NoteMaxLength)]
    public string? Note { get; set; }

    /// <summary>رقم المستند بالنظام.</summary>
    public string DocumentNo => $"{(Kind == SupplierTransactionKind.Payment ? "SP" : "SR")}-{Id}";

    /// <summary>
    /// CreatedAt defaults to construction time in UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
