using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Purchasing;

/// <summary>A supplier with its account balance (positive = we owe the supplier).</summary>
public class SupplierListItemModel
{
    public Supplier Supplier { get; set; } = null!;
    public decimal Balance { get; set; }
}

/// <summary>A supplier's account card: its details, the balance and the ledger lines under it.</summary>
public class SupplierAccountModel
{
    public int SupplierId { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public decimal Balance { get; set; }
    public List<SupplierAccountEntryModel> Entries { get; set; } = new();
}

/// <summary>
/// One ledger line. Credit raises what we owe the supplier and Debit lowers it; Balance is the
/// running balance, set when the statement is ordered.
/// </summary>
public class SupplierAccountEntryModel
{
    public DateTime Date { get; set; }
    public SupplierAccountEntryType Type { get; set; }
    public string DocumentNo { get; set; } = "";
    public int? PurchaseId { get; set; }
    public int? TransactionId { get; set; }
    public PaymentMethod? Method { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
}
