using System.Text;

namespace ElsaNix.Web.Application.Reporting;

/// <summary>
/// A Code 128 barcode of printable ASCII text: code set B for text, code set C for runs of digits. Widths
/// are counted in modules (the narrowest bar), quiet zones of ten modules included.
/// </summary>
public sealed class LinearBarcode
{
    private const int QuietZone = 10;
    private const int StartB = 104, StartC = 105, CodeB = 100, CodeC = 99, Stop = 106;
    private const int BarHeight = 50;

    // Bar, space, bar, space, bar, space widths of each symbol value 0–105, then the stop symbol (it ends with a bar).
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private readonly List<int> symbols;

    private LinearBarcode(List<int> symbols)
    {
        this.symbols = symbols;
        Total = QuietZone * 2 + symbols.Sum(symbol => Patterns[symbol].Sum(width => width - '0'));
    }

    /// <summary>Width of the whole barcode in modules.</summary>
    public int Total { get; }

    /// <summary>
    /// Encodes the text, or returns null when it is empty or holds a character outside printable ASCII.
    /// A run of four or more digits, or a text of an even number of digits only, is packed two digits to a
    /// symbol in code set C; an odd digit left over goes in code set B.
    /// </summary>
    public static LinearBarcode? Create(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Any(c => c is < ' ' or > '~')) return null;
        var symbols = new List<int>();
        char? set = null;
        for (int i = 0; i < text.Length;)
        {
            int digits = 0;
            while (i + digits < text.Length && char.IsAsciiDigit(text[i + digits])) digits++;
            if (digits >= 4 || (digits == text.Length && digits % 2 == 0))
            {
                if (set != 'C') symbols.Add(set == null ? StartC : CodeC);
                set = 'C';
                for (; digits >= 2; digits -= 2, i += 2) symbols.Add((text[i] - '0') * 10 + (text[i + 1] - '0'));
            }
            else
            {
                if (set != 'B') symbols.Add(set == null ? StartB : CodeB);
                set = 'B';
                symbols.Add(text[i++] - ' ');
            }
        }
        // The check symbol is the start value plus each later symbol times its position, modulo 103.
        int check = symbols[0];
        for (int position = 1; position < symbols.Count; position++) check += position * symbols[position];
        symbols.Add(check % 103);
        symbols.Add(Stop);
        return new LinearBarcode(symbols);
    }

    /// <summary>
    /// The bars as SVG rectangles, one unit per module. The drawing stretches to the box it is placed in, so
    /// the box's width sets the module width and its height the bars' height.
    /// </summary>
    public string ToSvg()
    {
        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Total} {BarHeight}\" preserveAspectRatio=\"none\">");
        int x = QuietZone;
        foreach (int symbol in symbols)
        {
            string pattern = Patterns[symbol];
            for (int i = 0; i < pattern.Length; i++)
            {
                int width = pattern[i] - '0';
                if (i % 2 == 0) svg.Append($"<rect x=\"{x}\" y=\"0\" width=\"{width}\" height=\"{BarHeight}\"/>");
                x += width;
            }
        }
        return svg.Append("</svg>").ToString();
    }
}
