// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
}

public static class PageSizes
{
    public static PageSize A4 { get; } = new(210f.ToPoints(Unit.Millimetre), 297f.ToPoints(Unit.Millimetre));
    public static PageSize A6 { get; } = new(105f.ToPoints(Unit.Millimetre), 148f.ToPoints(Unit.Millimetre));
}

/// <summary>Colours as #RRGGBB strings.</summary>
public static class Colors
{
    public static class Grey
    {
        public const string Lighten2 = "#E0E0E0";
        public const string Darken2 = "#616161";
    }
}
