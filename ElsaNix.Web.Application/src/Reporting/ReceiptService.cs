/*
 * Builds a one-page A6 PDF receipt from an invoice DTO with QuestPDF and returns the PDF bytes.
 * The constructor reads the storage options and registers the first configured font file that
 * exists, and the receipt text then uses that font. GenerateAsync reads several optional invoice
 * values by case-insensitive reflection and falls back to computed or placeholder values when they
 * are missing. It then lays out a header with an optional logo, an item table, a summary with
 * payments, an optional QR code and a print-time footer. All the work runs synchronously.
 */
using System.Reflection;
using System.Globalization;
using ElsaNix.Web.Application.Reporting.Interfaces;
using ElsaNix.Web.Application.Storage;
using ElsaNix.Web.Application.Dtos.Sales;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace ElsaNix.Web.Application.Reporting;

public class ReceiptService : IReceiptService
{
    /// <summary>
    /// Falls back to a default-constructed options object when the options wrapper or its Value is
    /// null, so the path helpers below can always read it.
    /// </summary>
    private readonly ReceiptStorageOptions _opt;
    /// <summary>
    /// Stays null when no configured font file is found, and the page then keeps QuestPDF's default
    /// family.
    /// </summary>
    private readonly string? _fontFamilyName; // e.g., "IranYekan"

    public ReceiptService(IOptions<ReceiptStorageOptions> options)
    {
        _opt = options?.Value ?? new ReceiptStorageOptions();
        // Must run after _opt is set, because font lookup reads the web root and font folder from
        // it.
        _fontFamilyName = EnsureFontsRegistered();
    }

    /// <summary>
    /// Throws ArgumentNullException for a null invoice; otherwise the PDF is rendered on the
    /// calling thread and the returned task is already complete.
    /// </summary>
    public Task<byte[]> GenerateAsync(InvoiceResponseDto invoice, CancellationToken ct)
    {
        if (invoice is null) throw new ArgumentNullException(nameof(invoice));

        // QuestPDF config
        QuestPDF.Settings.License = LicenseType.Community;

        // Pull values defensively via reflection (so DTO changes won't break)
        var items = invoice.Items ?? Enumerable.Empty<InvoiceItemResponseDto>();

        // The fallback applies only when no Subtotal property exists or it can't be read. Each
        // item then adds its LineTotal if positive, else UnitPrice × Qty; for example, LineTotal
        // 0, UnitPrice 12.5 and Qty 2 add 25.
        decimal subtotal = TryGetNullableStruct<decimal>(invoice, "Subtotal") ?? items.Sum(i => i.LineTotal > 0 ? i.LineTotal : (i.UnitPrice * i.Qty));
        decimal discount = TryGetNullableStruct<decimal>(invoice, "Discount") ?? 0m;
        decimal tax      = invoice.TaxAmount;
        decimal duty     = invoice.DutyAmount;
        // Fallback example: subtotal 100, discount 10, tax 9, duty 2 and delivery 5 give a payable
        // of 106.
        decimal payable  = TryGetNullableStruct<decimal>(invoice, "Payable") ?? (subtotal - discount + tax + duty + invoice.DeliveryCharge);

        string sellerName = TryGetRef<string>(invoice, "SellerName") ?? "Seller";
        string? customerName = TryGetRef<string>(invoice, "CustomerName");
        string branchName  = TryGetRef<string>(invoice, "BranchName")  ?? "Branch";

        // Uses InvoiceNo if present, then Id if it converts to int, and otherwise "-".
        string invoiceNo   = TryGetRef<string>(invoice, "InvoiceNo") ?? TryGetNullableStruct<int>(invoice, "Id")?.ToString() ?? "-";
        // Prefers InvoiceDate, then CreatedAt, and falls back to the current UTC time.
        DateTime invoiceDate = TryGetNullableStruct<DateTime>(invoice, "InvoiceDate")
                             ?? TryGetNullableStruct<DateTime>(invoice, "CreatedAt")
                             ?? DateTime.UtcNow;
        string invoiceDateText = Domain.Time.PersianDate.FromUtc(invoiceDate, withTime: true);

        // The invoice's own QRContent wins even when it is blank. A blank value then skips the QR
        // block further down. Otherwise the composed text looks like "INV|42|106|<date text>".
        string qrContent   = TryGetRef<string>(invoice, "QRContent")
                             ?? $"INV|{invoiceNo}|{payable}|{invoiceDateText}";

        // Optional logo on the first file that exists
        byte[]? logoBytes = LoadLogoBytes();

        var pdf = Document.Create(container =>
        {
            container.Page(page =>
            {
                // A6 page with a margin of 10 QuestPDF units; the default text is 10 pt.
                page.Size(PageSizes.A6);
                page.Margin(10);
                var style = TextStyle.Default.FontSize(10);
                if (!string.IsNullOrWhiteSpace(_fontFamilyName))
                    style = style.FontFamily(_fontFamilyName);   // use the Persian font family
                page.DefaultTextStyle(style);

                page.Header().Column(col =>
                {
                    if (logoBytes is not null)
                    {
                        var logoImage = Image.FromBinaryData(logoBytes);
                        // The logo is kept within a 103 × 103 box, whatever its pixel size.
                        col.Item().AlignCenter().Element(e => e.MaxWidth(103).MaxHeight(103).Image(logoImage));
                    }

                    col.Item().Text(sellerName).Bold().FontSize(12).AlignCenter();

                    col.Item().Text(branchName).SemiBold().AlignCenter();
                    col.Item().Text($"Invoice #{invoiceNo}  |  {invoiceDateText}").AlignCenter();
                    if (!string.IsNullOrWhiteSpace(customerName))
                        col.Item().Text($"Customer: {customerName}").AlignCenter();

                    col.Item().LineHorizontal(1);
                });

                page.Content().Column(col =>
                {
                    // Items
                    col.Item().Table(t =>
                    {
                        // Four columns in the ratio 5:3:4:4, so the item name gets 5/16 of the
                        // width.
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(5);
                            c.RelativeColumn(3);
                            c.RelativeColumn(4);
                            c.RelativeColumn(4);
                        });

                        t.Header(h =>
                        {
                            h.Cell().Text("Item").SemiBold();
                            h.Cell().AlignRight().Text("Qty").SemiBold();
                            h.Cell().AlignRight().Text("Price").SemiBold();
                            h.Cell().AlignRight().Text("Total").SemiBold();
                        });

                        foreach (var it in items)
                        {
                            // A positive item discount is appended to the name, for example "Tea
                            // (-1,500)".
                            t.Cell().Text(it.Discount > 0 ? $"{it.ProductName} (-{FormatAmount(it.Discount)})" : it.ProductName);
                            t.Cell().AlignRight().Text(it.Qty.ToString(CultureInfo.InvariantCulture));
                            t.Cell().AlignRight().Text(FormatAmount(it.UnitPrice));
                            // Same rule as the subtotal fallback, so the rows add up to a computed
                            // subtotal.
                            t.Cell().AlignRight().Text(FormatAmount(it.LineTotal > 0 ? it.LineTotal : (it.UnitPrice * it.Qty)));
                        }
                    });

                    // Summary
                    col.Item().PaddingTop(6).Column(sum =>
                    {
                        sum.Item().LineHorizontal(1);

                        sum.Item().Row(r =>
                        {
                            r.RelativeItem().Text("Subtotal:");
                            r.RelativeItem().AlignRight().Text(FormatAmount(subtotal));
                        });

                        // Discount, VAT, duty and delivery rows appear only when their amount is
                        // positive; zero or negative amounts are left out. The Payable row always
                        // appears.
                        if (discount > 0)
                        {
                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text("Discount:");
                                r.RelativeItem().AlignRight().Text(FormatAmount(discount));
                            });
                        }

                        if (tax > 0)
                        {
                            sum.Item().Row(r =>
                            {
                                // The percent shows at most two decimals, so 9 prints "9%" and 9.5
                                // prints "9.5%".
                                r.RelativeItem().Text($"VAT {invoice.TaxPercent:0.##}%:");
                                r.RelativeItem().AlignRight().Text(FormatAmount(tax));
                            });
                        }

                        if (duty > 0)
                        {
                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text($"Duty {invoice.DutyPercent:0.##}%:");
                                r.RelativeItem().AlignRight().Text(FormatAmount(duty));
                            });
                        }

                        if (invoice.DeliveryCharge > 0)
                        {
                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text("Delivery:");
                                r.RelativeItem().AlignRight().Text(FormatAmount(invoice.DeliveryCharge));
                            });
                        }

                        sum.Item().Row(r =>
                        {
                            r.RelativeItem().Text("Payable:").Bold();
                            r.RelativeItem().AlignRight().Text(FormatAmount(payable)).Bold();
                        });

                        // Payments
                        foreach (var p in invoice.Payments ?? new List<InvoicePaymentDto>())
                        {
                            // Builds labels such as "Cheque #123 (date)". The reference and due
                            // date are added only when present.
                            var label = $"{PaymentMethodLabel(p.Method)}";
                            if (!string.IsNullOrWhiteSpace(p.Reference))
                                label += $" #{p.Reference}";
                            if (p.DueDate is { } due)
                                label += $" ({Domain.Time.PersianDate.Format(due, withTime: false)})";

                            sum.Item().Row(r =>
                            {
                                r.RelativeItem().Text(label + ":").FontSize(9);
                                r.RelativeItem().AlignRight().Text(FormatAmount(p.Amount)).FontSize(9);
                            });
                        }
                    });

                    // QR code
                    if (!string.IsNullOrWhiteSpace(qrContent))
                    {
                        var qrBytes = GenerateQrPng(qrContent);
                        var qrImage = Image.FromBinaryData(qrBytes);

                        // The PNG is rendered at 10 pixels per module and then fitted into a 96 ×
                        // 96 box.
                        col.Item().PaddingTop(8).AlignCenter().Element(e => e
                            .Width(96)
                            .Height(96)
                            .Image(qrImage));

                        col.Item().AlignCenter().Text("Scan for details").FontSize(8).FontColor(Colors.Grey.Darken2);
                    }
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Printed at ").FontSize(8);
                    // Shows the time of generation, not the invoice date.
                    x.Span(Domain.Time.PersianDate.FromUtc(DateTime.UtcNow, withTime: true)).FontSize(8).SemiBold();
                });
            });
        });

        return Task.FromResult(pdf.GeneratePdf());
    }

    // -------- helpers --------

    private static Nullable<T> TryGetNullableStruct<T>(object obj, string propertyName) where T : struct
    {
        // Looks up a public instance property while ignoring case, so "subtotal" also matches.
        // Returns null when the property is missing, its value is null, or the value can't be
        // converted. For example, a string "12.5" converts to 12.5 using invariant culture.
        var p = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (p is null) return null;
        var v = p.GetValue(obj);
        if (v is null) return null;

        try
        {
            return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    private static T? TryGetRef<T>(object obj, string propertyName) where T : class
    {
        // Uses the same case-insensitive lookup as TryGetNullableStruct.
        var p = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (p is null) return null;
        var v = p.GetValue(obj);
        if (v is null) return null;

        try
        {
            // A value that is already a T is returned as is. Other values go through
            // Convert.ChangeType, so for string an int 42 becomes "42". A failed conversion gives
            // null.
            return v as T ?? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    private byte[]? LoadLogoBytes()
    {
        try
        {
            // An unset WebRootPath leaves the path relative to the process's current directory.
            // The folder defaults to "Images".
            var baseDir = Path.Combine(_opt.WebRootPath ?? "", _opt.ImagesFolder ?? "Images");
            // Files are tried in the configured order and the first one found is used. Any I/O
            // error below means no logo.
            foreach (var f in _opt.LogoFiles ?? Array.Empty<string>())
            {
                var path = Path.Combine(baseDir, f);
                if (File.Exists(path)) return File.ReadAllBytes(path);
            }
        }
        catch
        {
            // ignore - just skip the logo if unavailable
        }
        return null;
    }

    // returns the family name of the registered font
    private string? EnsureFontsRegistered()
    {
        // Unlike the logo lookup, errors here are not caught, so an unreadable font file makes the
        // constructor throw.
        var baseDir = Path.Combine(_opt.WebRootPath ?? "", _opt.FontsFolder ?? "Fonts");

        foreach (var f in _opt.PersianFontFiles ?? Array.Empty<string>())
        {
            var path = Path.Combine(baseDir, f);
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                // The family name is the file name without its extension, so "Vazir-Regular.ttf"
                // registers as "Vazir-Regular". Only the first existing file is registered.
                var familyBase = Path.GetFileNameWithoutExtension(path);
                QuestPDF.Drawing.FontManager.RegisterFontWithCustomName(familyBase, stream);
                return familyBase;
            }
        }
        return null;
    }

    private static byte[] GenerateQrPng(string content)
    {
        using var gen = new QRCodeGenerator();
        // Uses error-correction level Q.
        using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q, forceUtf8: false, utf8BOM: false);
        var qr = new PngByteQRCode(data);
        return qr.GetGraphic(pixelsPerModule: 10);
    }

    // small helpers
    internal static string FormatAmount(decimal d) => d.ToString("#,0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any code other than 1 to 4, including 0, is labelled "Paid".
    /// </summary>
    internal static string PaymentMethodLabel(int method) => method switch
    {
        1 => "Cash",
        2 => "Card",
        3 => "On credit",
        4 => "Cheque",
        _ => "Paid"
    };
}
