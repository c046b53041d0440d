namespace ElsaNix.Web.Application.Dtos.Import;

/// <summary>
/// نتیجهٔ پیش‌نمایش یا ثبت ورود از اکسل؛ Saved فقط وقتی true است که چیزی ثبت شده باشد.
/// </summary>
public class ImportResultDto
{
    public bool Saved { get; set; }
    public int Total { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public List<string> NewCategories { get; set; } = new();
    public List<ImportRowErrorDto> Errors { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>Row شمارهٔ سطر در برگهٔ اکسل است.</summary>
public class ImportRowErrorDto
{
    public int Row { get; set; }
    public string Message { get; set; } = "";
}
