/*
 * Customer and cheque shapes: a request whose name may be blank, a customer row with active and
 * default flags, a cheque row that covers both received and paid cheques, and a request that moves
 * a cheque to a new status.
 */
namespace ElsaNix.Web.Application.Dtos.Sales;

/// <summary>نام خالی مشتری «مشتری نقدی» ثبت می‌شود.</summary>
public class CustomerRequestDto
{
    public string? FullName { get; set; }
    public string? Mobile { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
}

public class CustomerResponseDto
{
    public int Id { get; set; }
    public string FullName { get; set; } = "";
    public string? Mobile { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>
/// چک دریافتی یا پرداختی؛ Source، Direction و Status اعداد enumهای دامنه‌اند.
/// </summary>
public class ChequeDto
{
    public int Source { get; set; }
    public int Direction { get; set; }
    public int Id { get; set; }
    /// <summary>
    /// The supplier fields and the customer fields are all nullable, so one ChequeDto type can
    /// carry either a supplier link or a customer link, with the other pair left empty.
    /// </summary>
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public int? PurchaseId { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public bool HasAccount { get; set; }
    public string DocumentNo { get; set; } = "";
    public int? InvoiceId { get; set; }
    public int BranchId { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public string? BankName { get; set; }
    public DateTime? DueDate { get; set; }
    public int Status { get; set; }
    public DateTime? StatusAt { get; set; }
    public DateTime ReceivedAt { get; set; }
}

/// <summary>وضعیت تازهٔ چک: ۲ وصول‌شده، ۳ برگشتی.</summary>
public class ChequeStatusRequestDto
{
    /// <summary>
    /// The summary names only 2 and 3; this DTO describes no other value.
    /// </summary>
    public int Status { get; set; }
}
