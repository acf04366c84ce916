// Stand-in for the QuestPDF layout library, which is not served here: only the members that
// Reports/PdfReportGenerator.cs uses, building the element tree of Layout.cs.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class Document
{
    public static IDocument Create(Action<IDocumentContainer> handler)
    {
        var document = new PdfDocumentModel();
        handler(document);
        return document;
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginValue;
    internal float TextSize = 12;
    internal bool RightToLeft;
    internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    internal PageDescriptor() { }

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => MarginValue = value;
    /// <summary>
    /// Only the font size of the returned style is kept here, whereas QuestPDF's TextStyle also
    /// carries settings such as weight and colour and applies all of them.
    /// </summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextSize = handler(new TextStyle()).Size ?? TextSize;
    public void ContentFromRightToLeft() => RightToLeft = true;
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public static class ContainerExtensions
{
    private static IContainer Wrap(IContainer container, Wrapper wrapper)
    {
        ((Slot)container).Child = wrapper;
        return wrapper.Inner;
    }

    private static IContainer Box(IContainer container, Action<Box> set)
    {
        var box = new Box();
        set(box);
        return Wrap(container, box);
    }

    public static IContainer Height(this IContainer c, float value) => Wrap(c, new FixedHeight(value));
    public static IContainer Padding(this IContainer c, float value) => Box(c, b => b.Left = b.Top = b.Right = b.Bottom = value);
    public static IContainer PaddingTop(this IContainer c, float value) => Box(c, b => b.Top = value);
    public static IContainer PaddingVertical(this IContainer c, float value) => Box(c, b => b.Top = b.Bottom = value);
    public static IContainer Background(this IContainer c, string color) => Box(c, b => b.Fill = color);
    public static IContainer Border(this IContainer c, float value) => Box(c, b => b.BorderLeft = b.BorderTop = b.BorderRight = b.BorderBottom = value);
    public static IContainer BorderLeft(this IContainer c, float value) => Box(c, b => b.BorderLeft = value);

    /// <summary>Colours the border that the container was opened by.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        ((Box)((Slot)c).Owner!).BorderColor = color;
        return c;
    }

    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Align { Horizontal = 0 });
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new Align { Horizontal = 1 });
    public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new Align { Middle = true });

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new Column();
        ((Slot)c).Child = column;
        handler(new ColumnDescriptor(column));
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new Row();
        ((Slot)c).Child = row;
        handler(new RowDescriptor(row));
    }

    /// <summary>
    /// The scaling argument is ignored; Picture always fits the image in its room with its
    /// proportions kept, which matches FitArea, the one value defined here.
    /// </summary>
    public static void Image(this IContainer c, byte[] imageData, ImageScaling scaling) => ((Slot)c).Child = new Picture(imageData);

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
    {
        var line = new Line { Thickness = thickness };
        ((Slot)c).Child = line;
        return new LineDescriptor(line);
    }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var element = new Text();
        ((Slot)c).Child = element;
        return new TextDescriptor(element).Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var element = new Text();
        ((Slot)c).Child = element;
        handler(new TextDescriptor(element));
    }
}

public sealed class ColumnDescriptor
{
    private readonly Column _column;

    internal ColumnDescriptor(Column column) => _column = column;

    public IContainer Item()
    {
        var slot = new Slot();
        _column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    private readonly Row _row;

    internal RowDescriptor(Row row) => _row = row;

    public IContainer ConstantItem(float width) => Add(width, 0);
    public IContainer RelativeItem(float size) => Add(0, size);

    private Slot Add(float constant, float relative)
    {
        var slot = new Slot();
        _row.Items.Add((slot, constant, relative));
        return slot;
    }
}

public sealed class LineDescriptor
{
    private readonly Line _line;

    internal LineDescriptor(Line line) => _line = line;

    public void LineColor(string color) => _line.Color = color;
}

public sealed class TextDescriptor
{
    private readonly Text _text;

    internal TextDescriptor(Text text) => _text = text;

    public TextSpanDescriptor Span(string text) => Add(_ => text);
    public TextSpanDescriptor CurrentPageNumber() => Add(c => c.PageNumber.ToString());
    public TextSpanDescriptor TotalPages() => Add(c => c.TotalPages.ToString());

    private TextSpanDescriptor Add(Func<Ctx, string> text)
    {
        var span = new Span { Value = text };
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly Span _span;

    internal TextSpanDescriptor(Span span) => _span = span;

    public TextSpanDescriptor FontSize(float value) { _span.Size = value; return this; }
    public TextSpanDescriptor FontColor(string color) { _span.Color = color; return this; }
    public TextSpanDescriptor Bold() { _span.Bold = true; return this; }
    public TextSpanDescriptor Italic() { _span.Italic = true; return this; }
}
