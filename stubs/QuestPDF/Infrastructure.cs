// Stand-in for the QuestPDF layout library, which is not served here: only the members that
// Reports/PdfReportGenerator.cs uses, with the document laid out in Layout.cs and drawn through PdfSharpCore.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum ImageScaling { FitArea }

/// <summary>A place for one element; the extensions in QuestPDF.Fluent fill it.</summary>
public interface IContainer { }

public interface IDocument
{
    byte[] GeneratePdf();
}

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

public sealed class TextStyle
{
    internal float? Size;

    internal TextStyle() { }

    public TextStyle FontSize(float value)
    {
        Size = value;
        return this;
    }
}
