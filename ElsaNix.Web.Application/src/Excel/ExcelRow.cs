/*
 * Holds one data row read from a worksheet and converts its cells only when asked. ExcelSheet.Read
 * fills the row through Set, which drops text cells that normalize to nothing, so IsEmpty lets the
 * reader skip blank rows. Text, Money, Integer and YesNo each look up a column key and return null
 * when the cell is absent. On an unusable value they append a message naming the column header to
 * Errors instead of throwing, so one row can collect several problems.
 */
using System.Globalization;
using ClosedXML.Excel;
using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.Application.Excel;

/// <summary>ردیف خوانده‌شده از فایل ورودی؛ مقدار هر ستون با کلید آن.</summary>
/// <remarks>
/// خطای تبدیل هر خانه در Errors می‌ماند تا جدا به کاربر برگردانده شود.
/// </remarks>
public sealed class ExcelRow
{
    /// <summary>
    /// Keyed by column key; a second Set with the same key replaces the earlier cell.
    /// </summary>
    private readonly Dictionary<string, (ExcelColumn Column, XLCellValue Value)> _cells = new();

    public ExcelRow(int rowNumber)
    {
        RowNumber = rowNumber;
    }

    public int RowNumber { get; }
    public List<string> Errors { get; } = new();

    internal bool IsEmpty => _cells.Count == 0;
    internal void Set(ExcelColumn column, XLCellValue value)
    {
        // خانهٔ متنی که پس از پاک‌سازی چیزی در آن نمانده خالی حساب می‌شود.
        if (value.IsText && ExcelSheet.NormalizeText(value.GetText()).Length == 0) return;
        _cells[column.Key] = (column, value);
    }

    /// <summary>متن تمیز؛ عدد، بله/خیر و تاریخ هم به متن تبدیل می‌شوند.</summary>
    public string? Text(string key)
    {
        if (!_cells.TryGetValue(key, out var cell)) return null;
        var text = cell.Value.Type switch
        {
            XLDataType.Text => cell.Value.GetText(),
            XLDataType.Number => Math.Abs(cell.Value.GetNumber()) < 1_000_000_000_000_000
                // عدد معمولی بدون نماد علمی به متن برمی‌گردد.
                ? ((decimal)cell.Value.GetNumber()).ToString("0.##########", CultureInfo.InvariantCulture)
                : cell.Value.GetNumber().ToString("R", CultureInfo.InvariantCulture),
            XLDataType.Boolean => cell.Value.GetBoolean() ? "بله" : "خیر",
            XLDataType.DateTime => cell.Value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => null,
        };
        // Other cell types, such as error or time-span cells, give null here, and the problem is
        // recorded rather than thrown.
        if (text == null)
        {
            Errors.Add($"خانه‌ی «{cell.Column.Header}» مقدار نامعتبر دارد");
            return null;
        }
        text = ExcelSheet.NormalizeText(text);
        // For Digits columns, Persian and Arabic digits become Latin ones after the text has been
        // cleaned.
        if (cell.Column.Digits) text = ExcelSheet.LatinDigits(text);
        return text.Length == 0 ? null : text;
    }

    public decimal? Money(string key)
    {
        if (!_cells.TryGetValue(key, out var cell)) return null;
        double number;
        if (cell.Value.IsNumber)
        {
            number = cell.Value.GetNumber();
        }
        else if (cell.Value.IsText)
        {
            // Text amounts are cleaned and their digits made Latin, then the comma and thousands
            // separators, the rial word and spaces are stripped. For example, "۱٬۲۵۰ ریال" becomes
            // "1250".
            var text = ExcelSheet.LatinDigits(ExcelSheet.NormalizeText(cell.Value.GetText()))
                .Replace(",", "").Replace("٬", "").Replace("،", "").Replace("ریال", "").Replace(" ", "");
            // Only a leading sign and a decimal point are allowed, so exponents or any leftover
            // symbols fail to parse.
            if (!double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
            {
                Errors.Add($"«{cell.Column.Header}» عدد نیست");
                return null;
            }
        }
        else
        {
            Errors.Add($"«{cell.Column.Header}» عدد نیست");
            return null;
        }
        // Rejects NaN, infinities and magnitudes at or above MaxMoney before the decimal cast.
        if (double.IsNaN(number) || Math.Abs(number) >= ExcelSheet.MaxMoney)
        {
            Errors.Add($"«{cell.Column.Header}» بیش از حد بزرگ است");
            return null;
        }
        // Rounds to two decimals, with midpoints going to even: 10.456 gives 10.46 and 0.125 gives
        // 0.12.
        return Math.Round((decimal)number, 2);
    }

    public int? Integer(string key)
    {
        // Reuses Money's parsing, so separators and Persian digits work here too. Any Money error
        // is already recorded when this comes back null.
        var value = Money(key);
        if (value == null) return null;
        // The check runs on Money's rounded value. A fraction such as 2.5, or a value outside int
        // range, is rejected, while 2.004 rounds to 2.00 and passes as 2.
        if (value != decimal.Truncate(value.Value) || value > int.MaxValue || value < int.MinValue)
        {
            // The key is present here, because Money returns non-null only for an existing cell.
            Errors.Add($"«{_cells[key].Column.Header}» باید عدد صحیح باشد");
            return null;
        }
        return (int)value;
    }

    public bool? YesNo(string key)
    {
        if (!_cells.TryGetValue(key, out var cell)) return null;
        // Real boolean cells are used as they are. Anything else goes through Text and is
        // lower-cased, so a number cell 1 becomes "1", which is in Yes, and "YES" matches "yes".
        if (cell.Value.IsBoolean) return cell.Value.GetBoolean();
        var text = Text(key)?.ToLowerInvariant();
        // A null from Text has already recorded any error for an invalid cell type.
        if (text == null) return null;
        if (Yes.Contains(text)) return true;
        if (No.Contains(text)) return false;
        Errors.Add($"«{cell.Column.Header}» باید «بله» یا «خیر» باشد");
        return null;
    }

    /// <summary>
    /// Ordinal sets that are compared against lower-cased, normalized text. A value in neither set
    /// records an error.
    /// </summary>
    private static readonly HashSet<string> Yes = new(StringComparer.Ordinal) { "بله", "آره", "آری", "هست", "دارد", "معاف", "yes", "y", "true", "1", "✓", "✔", "x" };
    private static readonly HashSet<string> No = new(StringComparer.Ordinal) { "خیر", "نه", "نیست", "ندارد", "مشمول", "no", "n", "false", "0" };
}
