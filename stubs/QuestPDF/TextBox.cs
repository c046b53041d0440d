// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>
/// A paragraph of styled spans, wrapped at spaces (and inside a word too long for a line), optionally
/// clamped to a number of lines with an ellipsis. Right-to-left words are put in visual order, but their
/// letters are not shaped (joined).
/// </summary>
internal sealed partial class TextBox : Element
{
    private sealed record Piece(string Text, XFont Font, XColor Color, double Width);

    public List<(string Text, TextStyle Style)> Spans { get; } = [];
    public double? Alignment { get; set; }
    public int MaxLines { get; set; } = int.MaxValue;
    public string Ellipsis { get; set; } = "";

    [GeneratedRegex(@"\S+|\s+")]
    private static partial Regex Words();

    public override XSize Measure(Canvas canvas, XSize space)
    {
        List<List<Piece>> lines = Layout(canvas, space.Width);
        return new XSize(lines.Select(LineWidth).DefaultIfEmpty(0).Max(), lines.Sum(LineHeight));
    }

    public override void Draw(Canvas canvas, XRect area)
    {
        bool rightToLeft = RightToLeft || IsRtl(Spans.SelectMany(span => span.Text).FirstOrDefault(char.IsLetter));
        double y = area.Y;
        foreach (List<Piece> line in Layout(canvas, area.Width))
        {
            // The spaces ending a right-to-left line fall on its left, so the line starts that much sooner.
            double x = area.X + (area.Width - LineWidth(line)) * (Alignment ?? (rightToLeft ? 1 : 0)) - (rightToLeft ? TrailingSpace(line) : 0);
            double baseline = y + line.Max(piece => piece.Font.GetHeight() * piece.Font.CellAscent / piece.Font.CellSpace);
            foreach (Piece piece in VisualOrder(line, rightToLeft))
            {
                string text = piece.Text.Any(IsRtl) ? new string(piece.Text.Reverse().ToArray()) : piece.Text;
                canvas.Graphics.DrawString(text, piece.Font, new XSolidBrush(piece.Color), x, baseline);
                x += piece.Width;
            }
            y += LineHeight(line);
        }
    }

    private static double LineWidth(List<Piece> line) => line.Sum(piece => piece.Width) - TrailingSpace(line);

    private static double LineHeight(List<Piece> line) => line.Max(piece => piece.Font.GetHeight());

    private static double TrailingSpace(List<Piece> line) =>
        line.AsEnumerable().Reverse().TakeWhile(piece => string.IsNullOrWhiteSpace(piece.Text)).Sum(piece => piece.Width);

    private List<List<Piece>> Layout(Canvas canvas, double width)
    {
        var lines = new List<List<Piece>> { new() };
        double used = 0;
        foreach ((string text, TextStyle style) in Spans)
        {
            TextStyle resolved = style.Over(canvas.DefaultStyle);
            XFont font = canvas.Font(resolved.Family ?? "default", resolved.Size ?? 12, (resolved.Weight ?? 400) >= 600);
            XColor color = Canvas.Color(resolved.Color);
            foreach (Match match in Words().Matches(text))
            {
                string word = match.Value;
                double wordWidth = canvas.Graphics.MeasureString(word, font).Width;
                // Spaces hang at the end of a line; a word that does not fit starts the next one.
                if (used > 0 && used + wordWidth > width && !string.IsNullOrWhiteSpace(word))
                {
                    lines.Add([]);
                    used = 0;
                }
                // A word wider than a whole line is cut after as many letters as fit (at least one).
                while (used == 0 && wordWidth > width && word.Length > 1 && !string.IsNullOrWhiteSpace(word))
                {
                    int cut = word.Length - 1;
                    while (cut > 1 && canvas.Graphics.MeasureString(word[..cut], font).Width > width) cut--;
                    lines[^1].Add(new Piece(word[..cut], font, color, canvas.Graphics.MeasureString(word[..cut], font).Width));
                    lines.Add([]);
                    word = word[cut..];
                    wordWidth = canvas.Graphics.MeasureString(word, font).Width;
                }
                lines[^1].Add(new Piece(word, font, color, wordWidth));
                used += wordWidth;
            }
        }
        lines.RemoveAll(line => line.Count == 0);
        if (lines.Count <= MaxLines) return lines;

        // Clamped: the last kept line loses letters, and the spaces it ends with, until the ellipsis fits after it.
        lines.RemoveRange(MaxLines, lines.Count - MaxLines);
        List<Piece> lastLine = lines[^1];
        Piece last = lastLine[^1];
        double ellipsisWidth = canvas.Graphics.MeasureString(Ellipsis, last.Font).Width;
        while (lastLine.Count > 0 && (LineWidth(lastLine) + ellipsisWidth > width || string.IsNullOrWhiteSpace(lastLine[^1].Text)))
        {
            last = lastLine[^1];
            lastLine.RemoveAt(lastLine.Count - 1);
            if (last.Text.Length > 1) lastLine.Add(last with { Text = last.Text[..^1], Width = canvas.Graphics.MeasureString(last.Text[..^1], last.Font).Width });
        }
        Piece end = lastLine.Count > 0 ? lastLine[^1] : last with { Text = "" };
        if (lastLine.Count > 0) lastLine.RemoveAt(lastLine.Count - 1);
        lastLine.Add(end with { Text = end.Text + Ellipsis, Width = canvas.Graphics.MeasureString(end.Text + Ellipsis, end.Font).Width });
        return lines;
    }

    /// <summary>
    /// Words in runs of one direction; spaces and signs between two words of one direction take it, others
    /// the paragraph's. A right-to-left run is read from its end, and in a right-to-left paragraph so is the
    /// order of the runs.
    /// </summary>
    private static IEnumerable<Piece> VisualOrder(List<Piece> line, bool rightToLeft)
    {
        bool?[] strong = line.Select(piece => piece.Text.FirstOrDefault(char.IsLetterOrDigit) is var c && c != default ? IsRtl(c) : (bool?)null).ToArray();
        var runs = new List<(bool Rtl, List<Piece> Pieces)>();
        for (int i = 0; i < line.Count; i++)
        {
            bool before = strong.Take(i).LastOrDefault(d => d.HasValue) ?? rightToLeft;
            bool after = strong.Skip(i + 1).FirstOrDefault(d => d.HasValue) ?? rightToLeft;
            bool rtl = strong[i] ?? (before == after ? before : rightToLeft);
            if (runs.Count == 0 || runs[^1].Rtl != rtl) runs.Add((rtl, []));
            runs[^1].Pieces.Add(line[i]);
        }
        foreach ((bool rtl, List<Piece> pieces) in runs.Where(run => run.Rtl)) pieces.Reverse();
        if (rightToLeft) runs.Reverse();
        return runs.SelectMany(run => run.Pieces);
    }

    private static bool IsRtl(char c) => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF' && char.IsLetter(c);
}
