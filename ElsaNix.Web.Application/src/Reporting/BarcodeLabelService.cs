/*
 * Builds a PDF of barcode labels for products chosen either by id or by one category.
 * GenerateAsync validates the request and loads the products. It turns each barcode into an SVG
 * with a printed width, expands copies into rows whose labels share one column count, and lays out
 * eight rows per A4 page. A Persian font is registered once per process through shared static
 * state, and the default text style is used if the font file is missing.
 */
using ElsaNix.Web.Application.Dtos.Inventory;
using Microsoft.Extensions.Options;
using ElsaNix.Web.Application.Validators;
using ElsaNix.Web.Application.Storage;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Repositories.Inventory;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ElsaNix.Web.Application.Reporting;

/// <summary>
/// PDF برچسب بارکد کالا: کالای انتخابی یا متعلق به یک دسته، با نام و بارکد و تعداد دلخواه نسخه.
/// </summary>
public sealed class BarcodeLabelService
{
    private readonly IProductRepository products;
    private readonly IOptions<ReceiptStorageOptions> storage;
    // عرض کل هر سطر؛ هر نوار عمودی بارکد ۰٫۳۰ mm عرض دارد.
    private const float PageContentWidth = 189f; // A4 با حاشیه داخلی 9 mm
    private const float LabelHeight = 32f; // 8 سطر در هر صفحه A4
    private const float ModuleWidth = 0.3f;
    private const int RowsPerPage = 8;
    /// <summary>
    /// Static, so the lock and the registered flag are shared by every instance, and registration
    /// happens at most once per process.
    /// </summary>
    private static readonly object FontLock = new();
    private static bool fontRegistered;

    public BarcodeLabelService(IProductRepository products, IOptions<ReceiptStorageOptions> storage)
    {
        this.products = products;
        this.storage = storage;
    }

    /// <summary>
    /// Width is the printed barcode width in millimetres, and Columns picks how many labels fit
    /// across PageContentWidth. Example: 200 modules × 0.3 = 60 mm gives 3 columns, so each cell is
    /// 63 mm wide and leaves 61 mm after the 1 mm side padding.
    /// </summary>
    private sealed record Label(string Name, string Code, float Width, string Svg)
    {
        public int Columns => Width switch
        {
            <= 60 => 3,
            <= 91.5f => 2,
            _ => 1,
        };
    }

    public async Task<byte[]> GenerateAsync(BarcodeLabelsRequestDto request, CancellationToken ct)
    {
        if (request.Copies is < 1 or > 500)
        {
            throw new DomainValidationException("تعداد نسخه‌ها باید بین ۱ و ۵۰۰ باشد.");
        }
        int[] ids = request.ProductIds?.Distinct().ToArray() ?? [];
        // The first comparison is true when ids are empty and no category is given, or when both
        // are given, so exactly one source must be supplied; non-positive ids are rejected too.
        if (ids.Length == 0 == !request.CategoryId.HasValue || ids.Any(id => id <= 0))
        {
            throw new DomainValidationException("کالاها یا یک دسته‌بندی را برای چاپ انتخاب کنید.");
        }
        if (request.FillSingleSheet && (ids.Length != 1 || request.Copies != 1))
        {
            throw new DomainValidationException("برای پر کردن یک برگه، فقط یک کالا انتخاب کنید.");
        }
        if (request.CategoryId.HasValue && request.Copies != 1)
        {
            throw new DomainValidationException("چاپ بر اساس دسته‌بندی برای هر کالا یک برچسب دارد.");
        }
        // Integer division caps the total labels at MaxItems: with 3 copies, 500 / 3 = 166 ids
        // pass, and 167 ids would need 501 labels.
        if (ids.Length > ValidationMessages.MaxItems / request.Copies)
        {
            throw new DomainValidationException("در هر درخواست حداکثر ۵۰۰ برچسب چاپ می‌شود. انتخاب یا تعداد نسخه‌ها را کم کنید.");
        }

        List<Product> items = await products.GetForLabelsAsync(ids, request.CategoryId, ct);
        if (items.Count == 0) throw new DomainValidationException("کالای فعالی برای چاپ پیدا نشد.");
        // Only explicit ids are checked against the result count; a category may return any
        // non-zero number of products.
        if (ids.Length > 0 && items.Count != ids.Length)
        {
            throw new DomainValidationException("بعضی از کالاهای انتخابی حذف یا غیرفعال شده‌اند.");
        }

        Label[] labels = items.Select(product =>
        {
            LinearBarcode barcode = LinearBarcode.Create(product.Barcode)
                ?? throw new DomainValidationException($"بارکد کالای «{product.Name}» برای چاپ خطی معتبر نیست. از حروف انگلیسی، اعداد انگلیسی یا نشانه‌های قابل چاپ استفاده کنید.");
            return new Label(product.Name, product.Barcode, barcode.Total * ModuleWidth, barcode.ToSvg());
        }).ToArray();

        var rows = new List<List<Label>>();
        List<Label>? row = null;
        foreach (Label label in labels)
        {
            // Filling a sheet prints rows per page times columns copies, so one product with 3
            // columns gives 8 × 3 = 24 labels, exactly one page.
            int copies = request.FillSingleSheet ? RowsPerPage * label.Columns : request.Copies;
            for (int copy = 0; copy < copies; copy++)
            {
                // A new row starts when the current one is full or when the label's column count
                // differs, so every row holds labels of one width.
                if (row == null || row.Count == label.Columns || row[0].Columns != label.Columns)
                {
                    row = [];
                    rows.Add(row);
                }
                row.Add(label);
            }
        }
        QuestPDF.Settings.License = LicenseType.Community;
        bool font = RegisterFont();

        return QuestPDF.Fluent.Document.Create(document =>
        {
            // Eight rows of 32 mm take 256 mm, which fits in the 279 mm left on A4 after the 9 mm
            // margins.
            foreach (List<Label>[] pageRows in rows.Chunk(RowsPerPage))
            {
                ct.ThrowIfCancellationRequested();
                document.Page(page =>
                {
                    // حاشیه داخلی ۹ میلی‌متر سمت چپ و راست، در امتداد دقیق PageContentWidth.
                    page.Size(PageSizes.A4);
                    page.Margin(9, Unit.Millimetre);
                    // Falls back to the default text style when the font file was not found.
                    page.DefaultTextStyle(style => font ? style.FontFamily("BarcodeLabelsPersian") : style);
                    page.Content().Column(column =>
                    {
                        foreach (List<Label> items in pageRows)
                        column.Item().Height(LabelHeight, Unit.Millimetre).Row(line =>
                        {
                            foreach (Label label in items)
                            line.ConstantItem(PageContentWidth / label.Columns, Unit.Millimetre).Border(0.35f).BorderColor(Colors.Grey.Lighten2).PaddingHorizontal(1, Unit.Millimetre).AlignMiddle().Column(content =>
                            {
                                content.Item().AlignCenter().ContentFromRightToLeft().Text(label.Name).FontSize(9).ClampLines(1, "…");
                                // The barcode box is fixed to the computed width and 19 mm height,
                                // and FitArea scales the SVG into that box.
                                content.Item().PaddingVertical(1, Unit.Millimetre).AlignCenter().Width(label.Width, Unit.Millimetre).Height(19, Unit.Millimetre).Svg(label.Svg).FitArea();
                                content.Item().AlignCenter().Text(label.Code).FontSize(8);
                            });
                        });
                    });
                });
            }
        }).GeneratePdf();
    }

    // فونت فارسی را از پوشه فونت‌های تنظیمات ثبت می‌کند؛ در نبود فایل false برمی‌گرداند.
    private bool RegisterFont()
    {
        lock (FontLock)
        {
            if (fontRegistered) return true;
            // Null settings fall back to an empty root and the Fonts folder, and the font file
            // name is fixed here.
            string path = Path.Combine(storage.Value.WebRootPath ?? "", storage.Value.FontsFolder ?? "Fonts", "Vazirmatn-Regular.ttf");
            // Returns without setting the flag, so a later call tries again once the file exists.
            if (!File.Exists(path)) return false;
            using FileStream stream = File.OpenRead(path);
            FontManager.RegisterFontWithCustomName("BarcodeLabelsPersian", stream);
            fontRegistered = true;
            return true;
        }
    }
}
