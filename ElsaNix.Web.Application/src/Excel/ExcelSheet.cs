/*
 * Builds and parses xlsx workbooks with ClosedXML. Write produces a right-to-left data sheet with
 * styled headers, one row per object array, and a second guide sheet of notes and column help.
 * WriteReport produces a single sheet with a title, an optional subtitle, summary pairs and a
 * table. Read opens an uploaded stream, matches header cells to ExcelColumn definitions by
 * normalized text, and checks that Required columns are present. It then returns ExcelRow objects
 * holding raw cell values, which are converted to types later. NormalizeText and LatinDigits are
 * shared with ExcelRow, so values get the same cleanup as headers.
 */
using System.Globalization;
using ClosedXML.Excel;
using ElsaNix.Web.Domain.Exceptions;

namespace ElsaNix.Web.Application.Excel;

/// <summary>
/// اکسل همان فایلی است که کسب‌و‌کارها خودشان باز و پُر می‌کنند و بر می‌گردانند.
/// </summary>
public static class ExcelSheet
{
    /// <summary>حداکثر حجم فایل ورودی.</summary>
    public const long MaxFileBytes = 5L * 1024 * 1024;

    /// <summary>نوع محتوای فایل xlsx.</summary>
    public const string ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// Write adds the data sheet before this one, so for files it produced, Read's fallback to the
    /// first worksheet lands on the data sheet.
    /// </summary>
    private const string GuideSheet = "راهنما";

    /// <summary>
    /// Holds 1e15, the bound ExcelRow.Money checks. Absolute values at or above
    /// it are rejected.
    /// </summary>
    internal const double MaxMoney = 1e15;

    // ==================== نوشتن ====================

    public static byte[] Write(
        string sheetName,
        IReadOnlyList<ExcelColumn> columns,
        IEnumerable<object?[]> rows,
        IReadOnlyList<string> guideLines)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        // In right-to-left mode, column 1 appears at the right edge of the sheet.
        sheet.RightToLeft = true;

        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var header = sheet.Cell(1, i + 1);
            header.Value = column.HeaderText;
            header.Style.Font.Bold = true;
            // Export-only columns get a grey header and are ignored by Read; importable ones get
            // light blue.
            header.Style.Fill.BackgroundColor = column.ExportOnly
                ? XLColor.FromHtml("#EEEEEE")
                : XLColor.FromHtml("#DDEBF7");
            // The number format applies to the whole column, so cells a user types in later get it
            // too.
            var cells = sheet.Column(i + 1);
            cells.Width = column.Width;
            // اعداد را با جداکننده می‌گذاریم و شماره حساب را نه؛ در غیر این صورت اکسل
            // صفرهای ابتدایی و قالب آن را برمی‌دارد و وقتی فایل بازگردانده شود قبض با
            // شماره دیگری پیدا می‌شود.
            cells.Style.NumberFormat.Format = column.Kind switch
            {
                ExcelKind.Money => "#,##0",
                ExcelKind.Integer => "0",
                _ => "@",
            };
        }

        // Row 1 holds the headers. lastRow is increased before each data row, so the first array
        // lands in row 2.
        var lastRow = 1;
        foreach (var row in rows)
        {
            lastRow++;
            // Values beyond columns.Count are ignored, and shorter arrays leave their trailing
            // cells empty.
            for (var i = 0; i < columns.Count && i < row.Length; i++)
            {
                var cell = sheet.Cell(lastRow, i + 1);
                switch (row[i])
                {
                    case null:
                        break;
                    case string s:
                        cell.Value = s;
                        break;
                    case bool b:
                        // These are the same yes/no words YesNo accepts, so exported flags read
                        // back as booleans.
                        cell.Value = b ? "بله" : "خیر";
                        break;
                    case int n:
                        cell.Value = n;
                        break;
                    case decimal d:
                        // Decimals are stored as numeric doubles so the column's "#,##0" format
                        // applies to them.
                        cell.Value = (double)d;
                        break;
                    default:
                        // Any other type, such as DateTime or long, is written as
                        // invariant-culture text.
                        cell.Value = Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        // Keeps the header row visible while scrolling.
        sheet.SheetView.FreezeRows(1);
        // The range spans at least rows 1–2, so an export with no rows still gets a filter.
        sheet.Range(1, 1, Math.Max(lastRow, 2), columns.Count).SetAutoFilter();

        // Called after the data sheet is added, so the guide becomes the second sheet.
        WriteGuide(workbook, sheetName, columns, guideLines);

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // The byte array is copied out before the stream and workbook are disposed at the end of
        // scope.
        return stream.ToArray();
    }

    /// <summary>
    /// گزارش یک بخش با عنوان، خلاصه و جدول ستون‌ها.
    /// </summary>
    public static byte[] WriteReport(
        string sheetName,
        string title,
        string subtitle,
        IReadOnlyList<(string Title, string Value)> summary,
        IReadOnlyList<(string Header, ExcelKind Kind)> columns,
        IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        sheet.RightToLeft = true;
        // line tracks the last row used, and each block moves it forward before writing.
        var line = 1;

        sheet.Cell(line, 1).Value = title;
        sheet.Cell(line, 1).Style.Font.Bold = true;
        sheet.Cell(line, 1).Style.Font.FontSize = 14;
        // The subtitle takes row 2 only when it is present; otherwise summary pairs start at row
        // 2.
        if (!string.IsNullOrWhiteSpace(subtitle)) sheet.Cell(++line, 1).Value = subtitle;

        foreach (var (key, value) in summary)
        {
            line++;
            sheet.Cell(line, 1).Value = key;
            sheet.Cell(line, 1).Style.Font.Bold = true;
            sheet.Cell(line, 2).Value = value;
        }

        // Leaves one blank row before the header. For example, a title with three summary lines
        // ends at row 4, so the header lands in row 6.
        line += 2;
        var headerLine = line;
        for (var i = 0; i < columns.Count; i++)
        {
            var header = sheet.Cell(line, i + 1);
            header.Value = columns[i].Header;
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
            // Text columns are 30 wide and all other kinds are 16.
            sheet.Column(i + 1).Width = columns[i].Kind == ExcelKind.Text ? 30 : 16;
        }

        foreach (var values in rows)
        {
            line++;
            for (var i = 0; i < columns.Count && i < values.Count; i++)
            {
                var cell = sheet.Cell(line, i + 1);
                switch (values[i])
                {
                    case null:
                        break;
                    // Only decimals are stored as numbers. Number kind shows up to two decimals,
                    // and other kinds show whole grouped values, so 1234.5 displays as 1,234.5 or
                    // 1,235.
                    case decimal d:
                        cell.Value = (double)d;
                        cell.Style.NumberFormat.Format = columns[i].Kind == ExcelKind.Number ? "#,##0.##" : "#,##0";
                        break;
                    // Everything else, including int and DateTime, becomes invariant-culture text
                    // rather than a number.
                    default:
                        cell.Value = Convert.ToString(values[i], CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        // Freezing through headerLine keeps the title, summary and header visible while scrolling.
        if (columns.Count > 0)
        {
            sheet.SheetView.FreezeRows(headerLine);
            // The filter range covers at least the header and one row below it, even when there
            // are no rows.
            sheet.Range(headerLine, 1, Math.Max(line, headerLine + 1), columns.Count).SetAutoFilter();
        }

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Adds the guide sheet: a bold title, one bullet row per note, a blank row, then a table of
    /// each column's header text and help.
    /// </summary>
    private static void WriteGuide(XLWorkbook workbook, string sheetName, IReadOnlyList<ExcelColumn> columns, IReadOnlyList<string> lines)
    {
        var guide = workbook.Worksheets.Add(GuideSheet);
        guide.RightToLeft = true;
        guide.Column(1).Width = 26;
        guide.Column(2).Width = 90;
        guide.Column(2).Style.Alignment.WrapText = true;

        var line = 1;
        guide.Cell(line, 1).Value = $"راهنمای برگه‌ی «{sheetName}»";
        guide.Cell(line, 1).Style.Font.Bold = true;
        foreach (var text in lines)
        {
            line++;
            guide.Cell(line, 1).Value = "•";
            guide.Cell(line, 2).Value = text;
        }

        // Skips one row, so a blank line separates the notes from the column table.
        line += 2;
        guide.Cell(line, 1).Value = "ستون";
        guide.Cell(line, 2).Value = "توضیح";
        guide.Range(line, 1, line, 2).Style.Font.Bold = true;
        foreach (var column in columns)
        {
            line++;
            guide.Cell(line, 1).Value = column.HeaderText;
            guide.Cell(line, 2).Value = column.Help;
        }
    }

    // ==================== خواندن ====================

    /// <summary>برگه را بر اساس نام سطر اول می‌خواند؛ ستون ناشناخته و ستون کمکی را رد می‌کند.</summary>
    public static List<ExcelRow> Read(Stream stream, string sheetName, IReadOnlyList<ExcelColumn> columns, int maxRows)
    {
        XLWorkbook workbook;
        try
        {
            // Any failure to open the stream is turned into a single validation error.
            workbook = new XLWorkbook(stream);
        }
        catch (Exception)
        {
            // فایل xls قدیمی هم همین پیغام می‌شود.
            throw new DomainValidationException("فایل اکسل معتبر نیست؛ فقط فایل xlsx پذیرفته می‌شود (فایل xls قدیمی را در اکسل با Save As به xlsx تبدیل کنید)");
        }

        using (workbook)
        {
            // Tab names are compared after normalization, so spacing or Arabic letter forms do not
            // matter. If none matches, the first worksheet is used.
            var sheet = workbook.Worksheets.FirstOrDefault(w => NormalizeHeader(w.Name) == NormalizeHeader(sheetName))
                        ?? workbook.Worksheets.First();
            // The first used row is taken as the header, so blank rows above the table are
            // allowed.
            var header = sheet.FirstRowUsed() ?? throw new DomainValidationException("فایل خالی است");

            // Importable columns must have distinct normalized headers, otherwise ToDictionary
            // throws.
            var byHeader = columns.Where(c => !c.ExportOnly).ToDictionary(c => NormalizeHeader(c.Header));
            var found = new Dictionary<int, ExcelColumn>(); // شماره ستون اکسل -> ستون
            // Unknown header cells are ignored. If a header appears twice, only the first one
            // encountered is mapped.
            foreach (var cell in header.CellsUsed())
            {
                if (byHeader.TryGetValue(NormalizeHeader(cell.GetString()), out var column) && !found.ContainsValue(column))
                    found[cell.Address.ColumnNumber] = column;
            }

            // Reports all missing required columns together in one message.
            var missing = columns.Where(c => c.Required && !found.ContainsValue(c)).Select(c => $"«{c.Header}»").ToList();
            if (missing.Count > 0)
                throw new DomainValidationException($"ستون {string.Join("، ", missing)} در سطر اول فایل پیدا نشد؛ از فایل نمونه استفاده کنید");

            var rows = new List<ExcelRow>();
            var last = sheet.LastRowUsed().RowNumber();
            for (var number = header.RowNumber() + 1; number <= last; number++)
            {
                var row = new ExcelRow(number);
                foreach (var (index, column) in found)
                {
                    var cell = sheet.Cell(number, index);
                    // Blank cells are never stored, and Set also drops text that normalizes to
                    // empty.
                    if (!cell.Value.IsBlank) row.Set(column, cell.Value);
                }
                // Rows with no stored cell are skipped and do not count toward maxRows.
                if (row.IsEmpty) continue; // ردیف کاملاً خالی
                // The check runs before adding, so exactly maxRows non-empty rows are accepted.
                // With maxRows 500, the 501st non-empty row throws.
                if (rows.Count == maxRows) throw new DomainValidationException($"هر فایل حداکثر {maxRows} ردیف دارد؛ فایل را چند تکه کنید");
                rows.Add(row);
            }

            return rows;
        }
    }

    /// <summary>
    /// سرستون در فایل گاهی با فاصله، نشانگر «*» و نیم‌فاصله نوشته می‌شود؛ همه‌ی
    /// این‌ها را پیش از مقایسه پاک می‌کنیم. «ي» و «ك» عربی هم «ی» و «ک» می‌شوند که اگر
    /// فایل را با ویرایشگر عربی ساخته باشند هم همان ستون پیدا شود.
    /// </summary>
    internal static string NormalizeHeader(string text)
        => new(NormalizeText(text).Where(ch => !char.IsWhiteSpace(ch) && ch != '*' && ch != '\u200C').ToArray());

    /// <summary>ی و ک عربی به فارسی، فاصلهٔ ثابت به فاصلهٔ عادی و حذف فاصلهٔ دو سر متن.</summary>
    internal static string NormalizeText(string text)
        => text.Replace('ي', 'ی').Replace('ك', 'ک').Replace('\u00A0', ' ').Trim();

    /// <summary>
    /// Maps Persian (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) digits to ASCII by offset and
    /// leaves other characters as they are. The length never changes.
    /// </summary>
    internal static string LatinDigits(string text)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var digit = chars[i];
            // The offset from the zero digit gives the value: '۷' minus '۰' is 7, so '0' + 7 gives
            // '7'.
            if (digit is >= '۰' and <= '۹') chars[i] = (char)('0' + (digit - '۰'));
            else if (digit is >= '٠' and <= '٩') chars[i] = (char)('0' + (digit - '٠'));
            // ممیز عربی به نقطه.
            else if (digit == '٫') chars[i] = '.';
        }
        return new string(chars);
    }
}
