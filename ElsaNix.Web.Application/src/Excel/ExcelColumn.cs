namespace ElsaNix.Web.Application.Excel;

/// <summary>
/// One column of an import/export template.
/// </summary>
public sealed record ExcelColumn(
    string Key,
    string Header,
    ExcelKind Kind,
    string Help,
    double Width = 18,
    bool Required = false,
    bool Digits = false,
    bool ExportOnly = false)
{
    /// <summary>
    /// Required columns get a trailing asterisk, so "Name" becomes "Name *".
    /// </summary>
    public string HeaderText => Required ? $"{Header} *" : Header;
}
