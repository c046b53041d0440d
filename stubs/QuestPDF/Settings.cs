// Stand-in for QuestPDF (not used here: paid licence), written from its callers in
// ElsaNix.Web.Application/src/Reporting; the pages are laid out with PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>The licence type the caller declares; no document is generated before it is set.</summary>
    public static LicenseType? License { get; set; }
}
