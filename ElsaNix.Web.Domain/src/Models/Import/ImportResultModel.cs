namespace ElsaNix.Web.Domain.Models.Import;

/// <summary>
/// The outcome of one import: row counts, the categories created on the way, the row errors and
/// notes. Saved is true only when the import was committed and nothing failed.
/// </summary>
public class ImportResultModel
{
    public bool Saved { get; set; }
    public int Total { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public List<string> NewCategories { get; } = new();
    public List<ImportRowError> Errors { get; } = new();
    public List<string> Notes { get; } = new();
}

/// <summary>One message about one sheet row.</summary>
public record ImportRowError(int Row, string Message);
