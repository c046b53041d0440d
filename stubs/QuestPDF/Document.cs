// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> pages = [];

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page);
    }

    /// <summary>Lays each page description out on as many PDF pages as its content needs.</summary>
    public byte[] GeneratePdf()
    {
        if (Settings.License is null) throw new InvalidOperationException("Set QuestPDF.Settings.License to the licence type that applies before generating a document.");
        FontFiles.Init();
        using var pdf = new PdfDocument();
        foreach (PageDescriptor page in pages) page.Render(pdf);
        using var output = new MemoryStream();
        pdf.Save(output);
        return output.ToArray();
    }
}

public sealed class PageDescriptor
{
    private readonly Container header = new(), content = new(), footer = new();
    private PageSize size = PageSizes.A4;
    private double margin;
    private TextStyle textStyle = TextStyle.Default;

    public void Size(PageSize pageSize) => size = pageSize;

    public void Margin(float value, Unit unit = Unit.Point) => margin = value.ToPoints(unit);

    public void DefaultTextStyle(TextStyle style) => textStyle = style;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => textStyle = handler(textStyle);

    public IContainer Header() => header;

    public IContainer Content() => content;

    public IContainer Footer() => footer;

    /// <summary>Header and footer repeat on every sheet; the content continues where the last sheet ended.</summary>
    internal void Render(PdfDocument pdf)
    {
        Element? rest = content;
        do
        {
            PdfPage sheet = pdf.AddPage();
            sheet.Width = XUnit.FromPoint(size.Width);
            sheet.Height = XUnit.FromPoint(size.Height);
            using XGraphics graphics = XGraphics.FromPdfPage(sheet);
            var canvas = new Canvas(graphics, textStyle);
            var inner = new XRect(margin, margin, size.Width - 2 * margin, size.Height - 2 * margin);
            double headerHeight = header.Measure(canvas, inner.Size).Height;
            double footerHeight = footer.Measure(canvas, inner.Size).Height;
            var body = new XRect(inner.X, inner.Y + headerHeight, inner.Width, Math.Max(0, inner.Height - headerHeight - footerHeight));
            (Element? now, Element? later) = rest.Split(canvas, body.Size);
            // Content that fits on no sheet is drawn anyway, overflowing this one.
            if (now == null) (now, later) = (rest, null);
            header.Draw(canvas, new XRect(inner.X, inner.Y, inner.Width, headerHeight));
            // When the content fit on no sheet, this stub draws it past the body area, unlike
            // QuestPDF, which stops with a layout exception.
            now.Draw(canvas, body);
            footer.Draw(canvas, new XRect(inner.X, inner.Bottom - footerHeight, inner.Width, footerHeight));
            rest = later;
        }
        while (rest != null);
    }
}
