using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Sales;

/// <summary>
/// Soft-deletable like Supplier: invoices and account transactions keep pointing at the row. The
/// default (cash) customer is the one with IsDefault set.
/// </summary>
[Table("Customers", Schema = "Sales")]
public class Customer : IAuditableEntity, ISoftDeletable
{
    public const int FullNameMaxLength = 200;
    public const int PhoneMaxLength = 20;
    public const int NationalIdMaxLength = 20;
    public const int AddressMaxLength = 1000;

    [Key]
    public int Id { get; set; }

    [Required, MaxLength(FullNameMaxLength)]
    public string FullName { get; set; } = "";

    [MaxLength(PhoneMaxLength)]
    public string? Mobile { get; set; }

    [MaxLength(NationalIdMaxLength)]
    public string? NationalId { get; set; }

    [MaxLength(AddressMaxLength)]
    public string? Address { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsDefault { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }
}

/// <summary>
/// One money movement with a customer outside an invoice. DocumentNo is computed from Kind and Id:
/// a Receipt with Id 15 reads RC-15, any other kind CP-15.
/// </summary>
[Table("CustomerTransactions", Schema = "Sales")]
public class CustomerTransaction : IAuditableEntity
{
    public const int NoteMaxLength = 200;

    [Key]
    public int Id { get; set; }

    public int CustomerId { get; set; }
    [ForeignKey(nameof(CustomerId))]
    public Customer Customer { get; set; } = null!;
    public int SellerId { get; set; }
    public int BranchId { get; set; }

    public CustomerTransactionKind Kind { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }

    [MaxLength(50)]
    public string? Reference { get; set; }
    [MaxLength(100)]
    public string? BankName { get; set; }
    public DateTime? DueDate { get; set; }

    public ChequeStatus? ChequeStatus { get; set; }
    public DateTime? ChequeStatusAt { get; set; }

    [MaxLength(NoteMaxLength)]
    public string? Note { get; set; }

    [NotMapped]
    public string DocumentNo => $"{(Kind == CustomerTransactionKind.Receipt ? "RC" : "CP")}-{Id}";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
