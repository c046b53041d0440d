namespace ElsaNix.Web.Domain.Models.Import;

/// <summary>
/// One data row of an imported sheet. A null cell means the column was absent or blank, so the
/// stored value is left as it is. Errors holds the reader's and the validator's messages.
/// </summary>
public abstract class ImportRow
{
    public int RowNumber { get; set; }
    public List<string> Errors { get; } = new();
}

public class ProductImportRow : ImportRow
{
    public string? Barcode { get; set; }
    public string? Name { get; set; }
    public decimal? Price { get; set; }
    public decimal? PurchasePrice { get; set; }
    public string? Category { get; set; }
    public bool? TaxExempt { get; set; }
    public string? Description { get; set; }
    public int? MinStock { get; set; }
    public int? Stock { get; set; }
}

public class CustomerImportRow : ImportRow
{
    public int? Id { get; set; }
    public string? FullName { get; set; }
    public string? Mobile { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
}

public class SupplierImportRow : ImportRow
{
    public int? Id { get; set; }
    public string? Name { get; set; }
    public string? Mobile { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
}
