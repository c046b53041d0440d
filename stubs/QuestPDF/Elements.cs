// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>What measuring and drawing need: the page's graphics and default text style.</summary>
internal sealed class Canvas(XGraphics graphics, TextStyle defaultStyle)
{
    private readonly Dictionary<(string, double, bool), XFont> fonts = [];

    public XGraphics Graphics { get; } = graphics;
    public TextStyle DefaultStyle { get; } = defaultStyle;

    public XFont Font(string family, double size, bool bold)
    {
        if (!fonts.TryGetValue((family, size, bold), out XFont? font))
        {
            font = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            fonts[(family, size, bold)] = font;
        }
        return font;
    }

    /// <summary>Reads #RRGGBB or #AARRGGBB.</summary>
    public static XColor Color(string? hex)
    {
        if (hex is not { Length: 7 or 9 } || hex[0] != '#') return XColors.Black;
        uint argb = Convert.ToUInt32(hex[1..], 16);
        return XColor.FromArgb((int)(hex.Length == 7 ? argb | 0xFF000000 : argb));
    }
}

/// <summary>
/// A laid-out box. Measure gives the size it takes within the space offered; Draw paints it in an area;
/// Split cuts it where a page ends: the part that fits (null when none does) and the part left over.
/// </summary>
internal abstract class Element
{
    public bool RightToLeft { get; set; }

    public abstract XSize Measure(Canvas canvas, XSize space);

    public abstract void Draw(Canvas canvas, XRect area);

    public virtual (Element? Now, Element? Later) Split(Canvas canvas, XSize space) =>
        Measure(canvas, space).Height <= space.Height + 0.01 ? (this, null) : (null, this);
}

/// <summary>A slot with at most one child; empty it takes no room.</summary>
internal sealed class Container : Element, IContainer
{
    public Element? Child { get; set; }

    /// <summary>The decorator whose inner slot this is.</summary>
    public Decorator? Parent { get; init; }

    public override XSize Measure(Canvas canvas, XSize space) => Child?.Measure(canvas, space) ?? new XSize(0, 0);

    public override void Draw(Canvas canvas, XRect area) => Child?.Draw(canvas, area);

    public override (Element? Now, Element? Later) Split(Canvas canvas, XSize space) =>
        Child == null ? (this, null) : Child.Split(canvas, space);
}

/// <summary>An element that wraps the one it holds in Inner.</summary>
internal abstract class Decorator : Element
{
    protected Decorator() => Inner = new Container { Parent = this };

    public Container Inner { get; }
}

internal sealed class Padding : Decorator
{
    public double Left, Top, Right, Bottom;

    public override XSize Measure(Canvas canvas, XSize space)
    {
        XSize inner = Inner.Measure(canvas, Shrink(space));
        return new XSize(inner.Width + Left + Right, inner.Height + Top + Bottom);
    }

    public override void Draw(Canvas canvas, XRect area) =>
        Inner.Draw(canvas, new XRect(area.X + Left, area.Y + Top, Math.Max(0, area.Width - Left - Right), Math.Max(0, area.Height - Top - Bottom)));

    public override (Element? Now, Element? Later) Split(Canvas canvas, XSize space)
    {
        (Element? now, Element? later) = Inner.Split(canvas, Shrink(space));
        return (Wrap(now), Wrap(later));
    }

    private XSize Shrink(XSize space) => new(Math.Max(0, space.Width - Left - Right), Math.Max(0, space.Height - Top - Bottom));

    private Padding? Wrap(Element? part)
    {
        if (part == null) return null;
        var padding = new Padding { Left = Left, Top = Top, Right = Right, Bottom = Bottom };
        padding.Inner.Child = part;
        return padding;
    }
}

/// <summary>Width/Height/MaxWidth/MaxHeight: bounds on the size of what it holds.</summary>
internal sealed class Constrained : Decorator
{
    public double MinWidth, MinHeight;
    public double MaxWidth = double.PositiveInfinity, MaxHeight = double.PositiveInfinity;

    public override XSize Measure(Canvas canvas, XSize space)
    {
        XSize inner = Inner.Measure(canvas, new XSize(Math.Min(space.Width, MaxWidth), Math.Min(space.Height, MaxHeight)));
        return new XSize(Math.Clamp(inner.Width, MinWidth, MaxWidth), Math.Clamp(inner.Height, MinHeight, MaxHeight));
    }

    public override void Draw(Canvas canvas, XRect area) =>
        Inner.Draw(canvas, new XRect(area.X, area.Y, Math.Max(MinWidth, Math.Min(area.Width, MaxWidth)), Math.Max(MinHeight, Math.Min(area.Height, MaxHeight))));
}

/// <summary>Places what it holds at its own size; an axis left null keeps the whole area.</summary>
internal sealed class Align : Decorator
{
    /// <summary>0 left/top, 0.5 centre, 1 right/bottom.</summary>
    public double? Horizontal, Vertical;

    public override XSize Measure(Canvas canvas, XSize space) => Inner.Measure(canvas, space);

    public override void Draw(Canvas canvas, XRect area)
    {
        XSize size = Inner.Measure(canvas, area.Size);
        double width = Horizontal.HasValue ? Math.Min(size.Width, area.Width) : area.Width;
        double height = Vertical.HasValue ? Math.Min(size.Height, area.Height) : area.Height;
        Inner.Draw(canvas, new XRect(
            area.X + (area.Width - width) * (Horizontal ?? 0),
            area.Y + (area.Height - height) * (Vertical ?? 0),
            width, height));
    }
}

internal sealed class Border : Decorator
{
    public double Thickness;
    public string? Color;

    public override XSize Measure(Canvas canvas, XSize space) => Inner.Measure(canvas, space);

    public override void Draw(Canvas canvas, XRect area)
    {
        Inner.Draw(canvas, area);
        canvas.Graphics.DrawRectangle(new XPen(Canvas.Color(Color), Thickness), area);
    }
}

internal sealed class HorizontalLine(double thickness) : Element
{
    public override XSize Measure(Canvas canvas, XSize space) => new(0, thickness);

    public override void Draw(Canvas canvas, XRect area)
    {
        double y = area.Y + thickness / 2;
        canvas.Graphics.DrawLine(new XPen(XColors.Black, thickness), area.Left, y, area.Right, y);
    }
}

/// <summary>A raster image scaled, with its proportions kept, to fit the space.</summary>
internal sealed class ImageBox(Infrastructure.Image image) : Element
{
    public override XSize Measure(Canvas canvas, XSize space)
    {
        XImage picture = image.Picture;
        // The image is scaled to fit both the width and the height of the space, and Draw then
        // centres it, whereas QuestPDF's Image by default scales to fit the available width only.
        double scale = Math.Min(space.Width / picture.PointWidth, space.Height / picture.PointHeight);
        return new XSize(picture.PointWidth * scale, picture.PointHeight * scale);
    }

    public override void Draw(Canvas canvas, XRect area)
    {
        XSize size = Measure(canvas, area.Size);
        XImage picture = image.Picture;
        picture.Interpolate = false;
        canvas.Graphics.DrawImage(picture, area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height);
    }
}

/// <summary>Items stacked top to bottom; a page break falls between items or inside one that splits.</summary>
internal sealed class Column(List<Element> items) : Element
{
    public List<Element> Items { get; } = items;

    public override XSize Measure(Canvas canvas, XSize space)
    {
        double width = 0, height = 0;
        foreach (Element item in Items)
        {
            XSize size = item.Measure(canvas, new XSize(space.Width, double.PositiveInfinity));
            width = Math.Max(width, size.Width);
            height += size.Height;
        }
        return new XSize(width, height);
    }

    public override void Draw(Canvas canvas, XRect area)
    {
        double y = area.Y;
        foreach (Element item in Items)
        {
            double height = item.Measure(canvas, new XSize(area.Width, double.PositiveInfinity)).Height;
            item.Draw(canvas, new XRect(area.X, y, area.Width, height));
            y += height;
        }
    }

    public override (Element? Now, Element? Later) Split(Canvas canvas, XSize space)
    {
        double used = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            double height = Items[i].Measure(canvas, new XSize(space.Width, double.PositiveInfinity)).Height;
            if (used + height <= space.Height + 0.01)
            {
                used += height;
                continue;
            }
            (Element? now, Element? later) = Items[i].Split(canvas, new XSize(space.Width, space.Height - used));
            List<Element> first = Items.Take(i).Concat(now == null ? [] : [now]).ToList();
            List<Element> rest = (later == null ? [] : new List<Element> { later }).Concat(Items.Skip(i + 1)).ToList();
            return (first.Count == 0 ? null : new Column(first), rest.Count == 0 ? null : new Column(rest));
        }
        return (this, null);
    }
}

/// <summary>Items side by side: constant ones at their width, relative ones share what is left by weight.</summary>
internal sealed class Row : Element
{
    public List<(double? Width, double Weight, Container Item)> Items { get; } = [];

    private double[] Widths(double available)
    {
        double fixedWidth = Items.Sum(item => item.Width ?? 0);
        double weights = Items.Sum(item => item.Width.HasValue ? 0 : item.Weight);
        double share = weights > 0 ? Math.Max(0, available - fixedWidth) / weights : 0;
        return Items.Select(item => item.Width ?? item.Weight * share).ToArray();
    }

    public override XSize Measure(Canvas canvas, XSize space)
    {
        double[] widths = Widths(space.Width);
        double height = Items.Select((item, i) => item.Item.Measure(canvas, new XSize(widths[i], space.Height)).Height).DefaultIfEmpty(0).Max();
        return new XSize(widths.Sum(), height);
    }

    public override void Draw(Canvas canvas, XRect area)
    {
        double[] widths = Widths(area.Width);
        double x = area.X;
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(canvas, new XRect(x, area.Y, widths[i], area.Height));
            x += widths[i];
        }
    }
}

/// <summary>Cells filled row by row over relative columns; the header rows repeat on each page.</summary>
internal sealed class Table(List<double> columns, List<Container> header, List<Container> cells) : Element
{
    private IEnumerable<Container[]> Rows(List<Container> list) => list.Chunk(Math.Max(1, columns.Count));

    private double[] Widths(double available) => columns.Select(weight => available * weight / columns.Sum()).ToArray();

    private double RowHeight(Canvas canvas, Container[] row, double[] widths) =>
        row.Select((cell, i) => cell.Measure(canvas, new XSize(widths[i], double.PositiveInfinity)).Height).Max();

    public override XSize Measure(Canvas canvas, XSize space)
    {
        double[] widths = Widths(space.Width);
        return new XSize(space.Width, Rows(header).Concat(Rows(cells)).Sum(row => RowHeight(canvas, row, widths)));
    }

    public override void Draw(Canvas canvas, XRect area)
    {
        double[] widths = Widths(area.Width);
        double y = area.Y;
        foreach (Container[] row in Rows(header).Concat(Rows(cells)))
        {
            double height = RowHeight(canvas, row, widths), x = area.X;
            for (int i = 0; i < row.Length; i++)
            {
                row[i].Draw(canvas, new XRect(x, y, widths[i], height));
                x += widths[i];
            }
            y += height;
        }
    }

    public override (Element? Now, Element? Later) Split(Canvas canvas, XSize space)
    {
        double[] widths = Widths(space.Width);
        double used = Rows(header).Sum(row => RowHeight(canvas, row, widths));
        int fitting = 0;
        foreach (Container[] row in Rows(cells))
        {
            used += RowHeight(canvas, row, widths);
            if (used > space.Height + 0.01) break;
            fitting++;
        }
        int taken = fitting * Math.Max(1, columns.Count);
        if (taken >= cells.Count) return (this, null);
        return (fitting == 0 ? null : new Table(columns, header, cells.Take(taken).ToList()), new Table(columns, header, cells.Skip(taken).ToList()));
    }
}
