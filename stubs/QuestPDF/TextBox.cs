// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// 006_ElsaNixWebApplication/src/Reporting; the pages are laid out with PDFsharp.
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

    [GeneratedRegex(@"\S+\s*|\s+")]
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
            double x = area.X + (area.Width - LineWidth(line)) * (Alignment ?? (rightToLeft ? 1 : 0));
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

    private static double TrailingSpace(List<Piece> line)
    {
        Piece last = line[^1];
        string trimmed = last.Text.TrimEnd();
        return trimmed.Length == last.Text.Length ? 0 : last.Width * (last.Text.Length - trimmed.Length) / last.Text.Length;
    }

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
                while (word.Length > 0)
                {
                    double wordWidth = canvas.Graphics.MeasureString(word.TrimEnd(), font).Width;
                    if (used > 0 && used + wordWidth > width)
                    {
                        lines.Add([]);
                        used = 0;
                    }
                    // A word wider than a whole line is cut after as many letters as fit (at least one).
                    string part = word;
                    while (part.Length > 1 && canvas.Graphics.MeasureString(part.TrimEnd(), font).Width > width) part = part[..^1];
                    double partWidth = canvas.Graphics.MeasureString(part, font).Width;
                    lines[^1].Add(new Piece(part, font, color, partWidth));
                    used += partWidth;
                    word = word[part.Length..];
                }
            }
        }
        lines.RemoveAll(line => line.Count == 0);
        if (lines.Count <= MaxLines) return lines;

        // Clamped: the last kept line loses letters until the ellipsis fits after it.
        lines.RemoveRange(MaxLines, lines.Count - MaxLines);
        List<Piece> lastLine = lines[^1];
        Piece tail = lastLine[^1];
        double ellipsisWidth = canvas.Graphics.MeasureString(Ellipsis, tail.Font).Width;
        while (lastLine.Count > 0 && LineWidth(lastLine) + ellipsisWidth > width)
        {
            Piece piece = lastLine[^1];
            string shorter = piece.Text[..^1];
            lastLine.RemoveAt(lastLine.Count - 1);
            if (shorter.Length > 0) lastLine.Add(piece with { Text = shorter, Width = canvas.Graphics.MeasureString(shorter, piece.Font).Width });
        }
        string end = lastLine.Count > 0 ? lastLine[^1].Text.TrimEnd() + Ellipsis : Ellipsis;
        if (lastLine.Count > 0) lastLine.RemoveAt(lastLine.Count - 1);
        lastLine.Add(tail with { Text = end, Width = canvas.Graphics.MeasureString(end, tail.Font).Width });
        return lines;
    }

    /// <summary>
    /// Words in runs of one direction (a word without letters or digits takes the paragraph's); a right-to-left
    /// run is read from its end, and in a right-to-left paragraph the order of the runs is reversed too.
    /// </summary>
    private static IEnumerable<Piece> VisualOrder(List<Piece> line, bool rightToLeft)
    {
        var runs = new List<(bool Rtl, List<Piece> Pieces)>();
        foreach (Piece piece in line)
        {
            char strong = piece.Text.FirstOrDefault(char.IsLetterOrDigit);
            bool rtl = strong == default ? rightToLeft : IsRtl(strong);
            if (runs.Count == 0 || runs[^1].Rtl != rtl) runs.Add((rtl, []));
            runs[^1].Pieces.Add(piece);
        }
        foreach ((bool rtl, List<Piece> pieces) in runs.Where(run => run.Rtl)) pieces.Reverse();
        if (rightToLeft) runs.Reverse();
        return runs.SelectMany(run => run.Pieces);
    }

    private static bool IsRtl(char c) => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF' && char.IsLetter(c);
}
