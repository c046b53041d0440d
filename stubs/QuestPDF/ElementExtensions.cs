// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    /// <summary>
    /// Only Unit.Millimetre is converted here, and every other unit is taken as points, whereas
    /// QuestPDF converts each of its units, such as centimetres and inches, to points.
    /// </summary>
    internal static float ToPoints(this float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;

    /// <summary>Puts the element into the container; a container holds one.</summary>
    private static T Set<T>(this IContainer container, T element) where T : Element
    {
        var slot = (Container)container;
        if (slot.Child != null) throw new InvalidOperationException("This container already holds an element.");
        element.RightToLeft = slot.RightToLeft;
        if (element is Decorator decorator) decorator.Inner.RightToLeft = slot.RightToLeft;
        slot.Child = element;
        return element;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer ContentFromRightToLeft(this IContainer container)
    {
        ((Container)container).RightToLeft = true;
        return container;
    }

    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Padding { Top = value.ToPoints(unit) }).Inner;

    public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Padding { Top = value.ToPoints(unit), Bottom = value.ToPoints(unit) }).Inner;

    public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Padding { Left = value.ToPoints(unit), Right = value.ToPoints(unit) }).Inner;

    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Constrained { MinWidth = value.ToPoints(unit), MaxWidth = value.ToPoints(unit) }).Inner;

    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Constrained { MinHeight = value.ToPoints(unit), MaxHeight = value.ToPoints(unit) }).Inner;

    public static IContainer MaxWidth(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Constrained { MaxWidth = value.ToPoints(unit) }).Inner;

    public static IContainer MaxHeight(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Constrained { MaxHeight = value.ToPoints(unit) }).Inner;

    public static IContainer AlignCenter(this IContainer container) => container.Set(new Align { Horizontal = 0.5 }).Inner;

    public static IContainer AlignRight(this IContainer container) => container.Set(new Align { Horizontal = 1 }).Inner;

    public static IContainer AlignMiddle(this IContainer container) => container.Set(new Align { Vertical = 0.5 }).Inner;

    public static IContainer Border(this IContainer container, float value, Unit unit = Unit.Point) =>
        container.Set(new Border { Thickness = value.ToPoints(unit) }).Inner;

    /// <summary>Colours the border that the container sits in.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (container is not Container { Parent: Border border }) throw new InvalidOperationException("BorderColor follows Border.");
        border.Color = color;
        return container;
    }

    public static void LineHorizontal(this IContainer container, float size, Unit unit = Unit.Point) =>
        container.Set(new HorizontalLine(size.ToPoints(unit)));

    public static void Image(this IContainer container, Image image) => container.Set(new ImageBox(image));

    public static SvgImageDescriptor Svg(this IContainer container, string svg) => new(container.Set(new SvgBox(svg)));

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        container.Set(descriptor.Column);
        handler(descriptor);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        container.Set(descriptor.Row);
        handler(descriptor);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor { RightToLeft = ((Container)container).RightToLeft };
        handler(descriptor);
        container.Set(new Table(descriptor.Columns.Columns, descriptor.HeaderCells.Cells, descriptor.Cells));
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        TextBox box = container.Set(new TextBox());
        box.Spans.Add((text ?? "", TextStyle.Default));
        return new TextBlockDescriptor(box);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        container.Set(descriptor.Text);
        handler(descriptor);
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);

    public static TextStyle FontFamily(this TextStyle style, string value) => style.With(family: value);

    public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor
    {
        descriptor.Restyle(style => style.With(size: value));
        return descriptor;
    }

    public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor
    {
        descriptor.Restyle(style => style.With(color: color));
        return descriptor;
    }

    public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor
    {
        descriptor.Restyle(style => style.With(weight: 600));
        return descriptor;
    }

    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor
    {
        descriptor.Restyle(style => style.With(weight: 700));
        return descriptor;
    }
}
