// Stand-in for the QuestPDF layout library, which is not served here: only the members that
// Reports/PdfReportGenerator.cs uses. Colours are the Material Design palette as "#RRGGBB".
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    /// <summary>
    /// Width and Height are internal here, whereas QuestPDF exposes them publicly and also offers
    /// Landscape(); both are in points.
    /// </summary>
    internal readonly float Width, Height;

    internal PageSize(float width, float height) => (Width, Height) = (width, height);
}

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Red
    {
        public const string Lighten5 = "#FFEBEE", Lighten4 = "#FFCDD2", Lighten2 = "#E57373", Medium = "#F44336",
            Darken1 = "#E53935", Darken2 = "#D32F2F", Darken3 = "#C62828";
    }

    public static class Orange
    {
        public const string Lighten5 = "#FFF3E0", Lighten2 = "#FFB74D", Medium = "#FF9800",
            Darken1 = "#FB8C00", Darken2 = "#F57C00";
    }

    public static class Yellow
    {
        public const string Lighten5 = "#FFFDE7", Darken2 = "#FBC02D";
    }

    public static class Green
    {
        public const string Lighten5 = "#E8F5E9", Lighten2 = "#81C784", Medium = "#4CAF50",
            Darken1 = "#43A047", Darken2 = "#388E3C";
    }

    public static class Blue
    {
        public const string Lighten5 = "#E3F2FD", Lighten2 = "#64B5F6", Lighten1 = "#42A5F5",
            Darken1 = "#1E88E5", Darken2 = "#1976D2";
    }

    public static class Purple
    {
        public const string Lighten5 = "#F3E5F5", Lighten2 = "#BA68C8", Darken2 = "#7B1FA2";
    }

    public static class Grey
    {
        public const string Lighten5 = "#FAFAFA", Lighten4 = "#F5F5F5", Lighten3 = "#EEEEEE", Lighten2 = "#E0E0E0",
            Medium = "#9E9E9E", Darken1 = "#757575", Darken2 = "#616161", Darken3 = "#424242";
    }
}
