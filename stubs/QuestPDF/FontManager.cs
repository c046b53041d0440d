// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace QuestPDF.Drawing;

/// <summary>Fonts that text styles can name by family.</summary>
public static class FontManager
{
    /// <summary>Registers a TrueType font under the family name written in the font file.</summary>
    public static void RegisterFont(Stream stream)
    {
        FontFiles.Init();
        byte[] data = ReadAll(stream);
        FontFiles.Register(new XGlyphTypeface(XFontSource.GetOrCreateFrom(data)).FamilyName, data);
    }

    public static void RegisterFontWithCustomName(string fontName, Stream stream) => FontFiles.Register(fontName, ReadAll(stream));

    private static byte[] ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}

/// <summary>
/// PDFsharp's font resolver: a registered family by its name, anything else the machine's sans-serif font
/// (DejaVu Sans where it is installed, as from Debian's fonts-dejavu-core). Bold is simulated where a family
/// has no bold file.
/// </summary>
internal sealed class FontFiles : IFontResolver
{
    private const string MachineRegular = "machine:regular";
    private const string MachineBold = "machine:bold";
    private static readonly FontFiles Instance = new();
    private static readonly Dictionary<string, byte[]> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<(string? Regular, string? Bold)> Machine = new(FindMachineFonts);

    /// <summary>Installs the resolver before PDFsharp touches a font; runs once.</summary>
    internal static void Init()
    {
        if (GlobalFontSettings.FontResolver != Instance) GlobalFontSettings.FontResolver = Instance;
    }

    internal static void Register(string family, byte[] data)
    {
        Init();
        lock (Registered) Registered[family] = data;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        lock (Registered)
        {
            if (Registered.ContainsKey(familyName)) return new FontResolverInfo("registered:" + familyName, isBold, isItalic);
        }
        bool boldFile = isBold && Machine.Value.Bold != null;
        return new FontResolverInfo(boldFile ? MachineBold : MachineRegular, isBold && !boldFile, isItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        if (faceName.StartsWith("registered:", StringComparison.Ordinal))
        {
            lock (Registered) return Registered[faceName["registered:".Length..]];
        }
        string? path = faceName == MachineBold ? Machine.Value.Bold : Machine.Value.Regular;
        return File.ReadAllBytes(path ?? throw new InvalidOperationException(
            "No TrueType font was found on this machine (looked in /usr/share/fonts and the system font folder); install one, e.g. Debian's fonts-dejavu-core."));
    }

    private static (string?, string?) FindMachineFonts()
    {
        string[] files = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" }
            .Where(dir => dir.Length > 0 && Directory.Exists(dir))
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.ttf", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive }))
            .OrderBy(file => file, StringComparer.Ordinal)
            .ToArray();
        string? Find(params string[] names) => names
            .Select(name => files.FirstOrDefault(file => Path.GetFileName(file).Equals(name, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(file => file != null);
        string? regular = Find("DejaVuSans.ttf", "LiberationSans-Regular.ttf", "arial.ttf") ?? files.FirstOrDefault();
        string? bold = Find("DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf");
        return (regular, regular == null ? null : bold);
    }
}
