// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using System.Globalization;
using System.Xml.Linq;
using PdfSharp.Drawing;

namespace QuestPDF.Elements;

/// <summary>
/// An SVG drawing of filled rectangles (as the barcode labels use), mapped from its viewBox onto the area:
/// stretched where preserveAspectRatio is "none", else scaled evenly and centred.
/// </summary>
internal sealed class SvgBox : Element
{
    private readonly XRect viewBox;
    private readonly bool stretch;
    private readonly List<(XRect Rect, XColor Fill)> rects = [];

    public SvgBox(string svg)
    {
        XElement root = XElement.Parse(svg);
        double[] box = ((string?)root.Attribute("viewBox") ?? $"0 0 {Number(root, "width")} {Number(root, "height")}")
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.Parse(value, CultureInfo.InvariantCulture))
            .ToArray();
        viewBox = new XRect(box[0], box[1], box[2], box[3]);
        stretch = (string?)root.Attribute("preserveAspectRatio") == "none";
        foreach (XElement rect in root.Descendants().Where(e => e.Name.LocalName == "rect"))
        {
            string fill = (string?)rect.Attribute("fill") ?? "#000000";
            if (fill == "none") continue;
            rects.Add((new XRect(Number(rect, "x"), Number(rect, "y"), Number(rect, "width"), Number(rect, "height")), Canvas.Color(fill)));
        }
    }

    /// <summary>Set by FitArea: fill the area's height too, not only its width.</summary>
    public bool FitArea { get; set; }

    private static double Number(XElement element, string name) =>
        double.Parse(((string?)element.Attribute(name) ?? "0").Replace("px", ""), CultureInfo.InvariantCulture);

    public override XSize Measure(Canvas canvas, XSize space)
    {
        if (stretch && !double.IsInfinity(space.Height)) return space;
        double scale = space.Width / viewBox.Width;
        if (FitArea) scale = Math.Min(scale, space.Height / viewBox.Height);
        return new XSize(viewBox.Width * scale, viewBox.Height * scale);
    }

    public override void Draw(Canvas canvas, XRect area)
    {
        XSize size = Measure(canvas, area.Size);
        double scaleX = size.Width / viewBox.Width, scaleY = size.Height / viewBox.Height;
        double left = area.X + (area.Width - size.Width) / 2, top = area.Y + (area.Height - size.Height) / 2;
        foreach ((XRect rect, XColor fill) in rects)
        {
            canvas.Graphics.DrawRectangle(new XSolidBrush(fill),
                left + (rect.X - viewBox.X) * scaleX, top + (rect.Y - viewBox.Y) * scaleY, rect.Width * scaleX, rect.Height * scaleY);
        }
    }
}
