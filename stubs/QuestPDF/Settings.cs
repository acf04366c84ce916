// Stand-in for the QuestPDF layout library, which is not served here: only the members that
// Reports/PdfReportGenerator.cs uses, with the document laid out in Layout.cs and drawn through PdfSharpCore.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Kept for the caller; the stand-in needs no license.</summary>
    public static LicenseType? License { get; set; }
}
