// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
}

public enum Unit
{
    Point,
    Millimetre,
}

/// <summary>A slot that takes one element, built with the extension methods of QuestPDF.Fluent.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Text settings; unset values are taken from the page's default style, then from the built-in ones.</summary>
public sealed class TextStyle
{
    internal float? Size { get; private init; }
    internal string? Family { get; private init; }
    internal int? Weight { get; private init; }
    internal string? Color { get; private init; }

    public static TextStyle Default { get; } = new();

    internal TextStyle With(float? size = null, string? family = null, int? weight = null, string? color = null) => new()
    {
        Size = size ?? Size,
        Family = family ?? Family,
        Weight = weight ?? Weight,
        Color = color ?? Color,
    };

    /// <summary>This style with the values it leaves unset taken from <paramref name="under"/>.</summary>
    internal TextStyle Over(TextStyle under) => under.With(Size, Family, Weight, Color);
}
