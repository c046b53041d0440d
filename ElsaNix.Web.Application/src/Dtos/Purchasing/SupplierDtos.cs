/*
 * Supplier shapes: a request to create or edit a supplier, a listing row with its balance, and an
 * account statement whose entries each carry a debit, a credit and the running balance. IsActive
 * defaults to true, so a request that omits it creates an active supplier.
 */
namespace ElsaNix.Web.Application.Dtos.Purchasing;

public class SupplierRequestDto
{
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>تأمین‌کننده با ماندهٔ حسابش (مثبت = ما بدهکاریم).</summary>
public class SupplierResponseDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
    public decimal Balance { get; set; }
}

public class SupplierAccountDto
{
    public int SupplierId { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public decimal Balance { get; set; }

    /// <summary>گردش حساب.</summary>
    public List<SupplierAccountEntryDto> Entries { get; set; } = new();
}

/// <summary>یک سطر گردش؛ Balance ماندهٔ پس از همین سطر است.</summary>
public class SupplierAccountEntryDto
{
    public DateTime Date { get; set; }
    public int Type { get; set; }
    public string DocumentNo { get; set; } = "";
    /// <summary>
    /// PurchaseId and TransactionId are both nullable, so one statement row can point at a
    /// purchase, at a transaction, or at neither.
    /// </summary>
    public int? PurchaseId { get; set; }
    public int? TransactionId { get; set; }
    public int? Method { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
}
