// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal Column Column { get; } = new([]);

    public IContainer Item()
    {
        var item = new Container { RightToLeft = Column.RightToLeft };
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal Row Row { get; } = new();

    public IContainer RelativeItem(float size = 1) => Add(null, size);

    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(size.ToPoints(unit), 0);

    private Container Add(double? width, double weight)
    {
        var item = new Container { RightToLeft = Row.RightToLeft };
        Row.Items.Add((width, weight, item));
        return item;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<double> Columns { get; } = [];

    public void RelativeColumn(float size = 1) => Columns.Add(size);
}

public class TableCellDescriptor
{
    internal List<Container> Cells { get; } = [];
    internal bool RightToLeft { get; set; }

    public IContainer Cell()
    {
        var cell = new Container { RightToLeft = RightToLeft };
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor : TableCellDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

    public void Header(Action<TableCellDescriptor> handler)
    {
        HeaderCells.RightToLeft = RightToLeft;
        handler(HeaderCells);
    }
}

/// <summary>One run of text with its own style.</summary>
public class TextSpanDescriptor
{
    internal TextSpanDescriptor(TextBox text, int index)
    {
        Text = text;
        Index = index;
    }

    internal TextBox Text { get; }
    internal int Index { get; }

    internal void Restyle(Func<TextStyle, TextStyle> change) => Text.Spans[Index] = (Text.Spans[Index].Text, change(Text.Spans[Index].Style));
}

/// <summary>A paragraph of one span, as Text(string) makes it.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(TextBox text) : base(text, 0)
    {
    }

    public TextBlockDescriptor AlignCenter()
    {
        Text.Alignment = 0.5;
        return this;
    }

    public TextBlockDescriptor ClampLines(int maxLines, string ellipsis = "…")
    {
        Text.MaxLines = maxLines;
        Text.Ellipsis = ellipsis;
        return this;
    }
}

/// <summary>A paragraph built from spans.</summary>
public sealed class TextDescriptor
{
    internal TextBox Text { get; } = new();

    public TextSpanDescriptor Span(string? text)
    {
        Text.Spans.Add((text ?? "", TextStyle.Default));
        return new TextSpanDescriptor(Text, Text.Spans.Count - 1);
    }
}

public sealed class SvgImageDescriptor
{
    internal SvgImageDescriptor(SvgBox svg) => Svg = svg;

    internal SvgBox Svg { get; }

    public void FitArea() => Svg.FitArea = true;
}
