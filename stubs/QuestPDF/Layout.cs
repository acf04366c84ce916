// Stand-in for the QuestPDF layout library, which is not served here: a small element tree that
// measures itself, splits across pages where it overflows, and draws through PdfSharpCore with the
// machine's DejaVu Sans, and another installed font for words it has no glyphs for (such as Japanese).
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>What drawing needs besides the element: the graphics, the page and its direction.</summary>
internal sealed class Ctx
{
    internal XGraphics G = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
    internal float TextSize;
    internal bool RightToLeft;
    internal int PageNumber = 1, TotalPages = 1;
    private readonly Dictionary<(double, bool, bool, string), XFont> _fonts = new();
    private readonly Dictionary<string, string> _families = new();

    internal XFont Font(double size, bool bold, bool italic, string family = "DejaVu Sans")
    {
        if (!_fonts.TryGetValue((size, bold, italic, family), out var font))
        {
            var style = (bold ? XFontStyle.Bold : XFontStyle.Regular) | (italic ? XFontStyle.Italic : XFontStyle.Regular);
            _fonts[(size, bold, italic, family)] = font = new XFont(family, size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }
        return font;
    }

    /// <summary>DejaVu Sans, or the first installed family by name that has the glyphs it lacks for <paramref name="word"/>.</summary>
    internal string Family(string word)
    {
        if (_families.TryGetValue(word, out var family)) return family;
        static bool Has(FontFamily f, char ch) =>
            f.CreateFont(1).TryGetGlyphs(new CodePoint(ch), out var glyphs) && glyphs.All(g => g.GlyphMetrics.GlyphType != GlyphType.Fallback);
        var missing = word.Where(ch => !char.IsWhiteSpace(ch) && !Has(SystemFonts.Get("DejaVu Sans"), ch)).ToList();
        family = missing.Count == 0 ? "DejaVu Sans"
            : SystemFonts.Families.OrderBy(f => f.Name).Where(f => missing.All(ch => Has(f, ch))).Select(f => f.Name).FirstOrDefault() ?? "DejaVu Sans";
        return _families[word] = family;
    }

    internal static XSolidBrush Brush(string? hex) =>
        new(hex == null ? XColors.Black : XColor.FromArgb(Convert.ToInt32(hex.TrimStart('#'), 16) | unchecked((int)0xFF000000)));
}

internal abstract class Element
{
    /// <summary>The size the element takes at most <paramref name="width"/> wide.</summary>
    internal abstract XSize Measure(Ctx c, double width);

    internal abstract void Draw(Ctx c, XRect r);

    /// <summary>
    /// The part that fits in <paramref name="height"/> and the rest for the next page, or null when
    /// nothing fits. With <paramref name="force"/> (top of a page) something is always placed.
    /// </summary>
    internal virtual (Element First, Element? Next)? Split(Ctx c, double width, double height, bool force) =>
        force || Measure(c, width).Height <= height + 0.01 ? (this, null) : null;
}

/// <summary>The place behind an <see cref="IContainer"/>; empty it takes no room.</summary>
internal sealed class Slot : Element, IContainer
{
    internal Element? Child;
    internal Wrapper? Owner;

    internal override XSize Measure(Ctx c, double width) => Child?.Measure(c, width) ?? new XSize(0, 0);
    internal override void Draw(Ctx c, XRect r) => Child?.Draw(c, r);
    internal override (Element First, Element? Next)? Split(Ctx c, double width, double height, bool force) =>
        Child == null ? base.Split(c, width, height, force) : Child.Split(c, width, height, force);
}

internal abstract class Wrapper : Element
{
    internal Slot Inner;

    protected Wrapper() => Inner = new Slot { Owner = this };
}

/// <summary>Padding, background and border, each set by its own extension.</summary>
internal sealed class Box : Wrapper
{
    internal double Left, Top, Right, Bottom, BorderLeft, BorderTop, BorderRight, BorderBottom;
    internal string? Fill, BorderColor;

    internal override XSize Measure(Ctx c, double width)
    {
        var inner = Inner.Measure(c, width - Left - Right);
        return new XSize(inner.Width + Left + Right, inner.Height + Top + Bottom);
    }

    internal override void Draw(Ctx c, XRect r)
    {
        if (Fill != null) c.G.DrawRectangle(Ctx.Brush(Fill), r);
        Inner.Draw(c, new XRect(r.X + Left, r.Y + Top, Math.Max(0, r.Width - Left - Right), Math.Max(0, r.Height - Top - Bottom)));
        var brush = Ctx.Brush(BorderColor);
        // Right to left, the left border goes to the right side.
        double left = c.RightToLeft ? BorderRight : BorderLeft, right = c.RightToLeft ? BorderLeft : BorderRight;
        if (left > 0) c.G.DrawRectangle(brush, r.X, r.Y, left, r.Height);
        if (right > 0) c.G.DrawRectangle(brush, r.Right - right, r.Y, right, r.Height);
        if (BorderTop > 0) c.G.DrawRectangle(brush, r.X, r.Y, r.Width, BorderTop);
        if (BorderBottom > 0) c.G.DrawRectangle(brush, r.X, r.Bottom - BorderBottom, r.Width, BorderBottom);
    }

    internal override (Element First, Element? Next)? Split(Ctx c, double width, double height, bool force)
    {
        var parts = Inner.Split(c, width - Left - Right, height - Top - Bottom, force);
        if (parts == null) return null;
        return (With(parts.Value.First), parts.Value.Next == null ? null : With(parts.Value.Next));
    }

    private Box With(Element child)
    {
        var box = (Box)MemberwiseClone();
        box.Inner = new Slot { Child = child, Owner = box };
        return box;
    }
}

/// <summary>Gives the child its own size and places it in the room it is given.</summary>
internal sealed class Align : Wrapper
{
    internal int? Horizontal;   // 0 centre, 1 right (mirrored right to left)
    internal bool Middle;

    internal override XSize Measure(Ctx c, double width) => Inner.Measure(c, width);

    internal override void Draw(Ctx c, XRect r)
    {
        var size = Inner.Measure(c, r.Width);
        double w = Math.Min(size.Width, r.Width), x = r.X, y = r.Y;
        if (Horizontal == 0) x += (r.Width - w) / 2;
        else if (Horizontal == 1 != c.RightToLeft) x += r.Width - w;
        else if (Horizontal == null && c.RightToLeft) x += r.Width - w;
        if (Middle) y += Math.Max(0, r.Height - size.Height) / 2;
        Inner.Draw(c, new XRect(x, y, w, size.Height));
    }
}

internal sealed class FixedHeight : Wrapper
{
    private readonly double _height;

    internal FixedHeight(double height) => _height = height;

    internal override XSize Measure(Ctx c, double width) => new(Inner.Measure(c, width).Width, _height);
    internal override void Draw(Ctx c, XRect r) => Inner.Draw(c, new XRect(r.X, r.Y, r.Width, _height));
}

/// <summary>Items one below the other, each as wide as the column; breaks between pages.</summary>
internal sealed class Column : Element
{
    internal readonly List<Element> Items = new();

    internal override XSize Measure(Ctx c, double width)
    {
        double w = 0, h = 0;
        foreach (var item in Items)
        {
            var size = item.Measure(c, width);
            w = Math.Max(w, size.Width);
            h += size.Height;
        }
        return new XSize(w, h);
    }

    internal override void Draw(Ctx c, XRect r)
    {
        double y = r.Y;
        foreach (var item in Items)
        {
            double h = item.Measure(c, r.Width).Height;
            item.Draw(c, new XRect(r.X, y, r.Width, h));
            y += h;
        }
    }

    internal override (Element First, Element? Next)? Split(Ctx c, double width, double height, bool force)
    {
        var first = new Column();
        double used = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            double h = Items[i].Measure(c, width).Height;
            if (used + h <= height + 0.01)
            {
                first.Items.Add(Items[i]);
                used += h;
                continue;
            }

            var parts = Items[i].Split(c, width, height - used, force && i == 0);
            if (parts != null) first.Items.Add(parts.Value.First);
            if (first.Items.Count == 0) return null;

            var rest = new Column();
            if (parts == null) rest.Items.Add(Items[i]);
            else if (parts.Value.Next != null) rest.Items.Add(parts.Value.Next);
            rest.Items.AddRange(Items.Skip(i + 1));
            return (first, rest.Items.Count > 0 ? rest : null);
        }
        return (this, null);
    }
}

/// <summary>Items side by side: constant widths first, the rest shared by relative size.</summary>
internal sealed class Row : Element
{
    internal readonly List<(Slot Slot, double Constant, double Relative)> Items = new();

    private double[] Widths(double width)
    {
        double free = Math.Max(0, width - Items.Sum(i => i.Constant)), parts = Items.Sum(i => i.Relative);
        return Items.Select(i => i.Constant + (parts > 0 ? free * i.Relative / parts : 0)).ToArray();
    }

    internal override XSize Measure(Ctx c, double width)
    {
        var widths = Widths(width);
        double h = Items.Select((item, i) => item.Slot.Measure(c, widths[i]).Height).DefaultIfEmpty(0).Max();
        return new XSize(widths.Sum(), h);
    }

    internal override void Draw(Ctx c, XRect r)
    {
        var widths = Widths(r.Width);
        double x = c.RightToLeft ? r.Right : r.X;
        for (int i = 0; i < Items.Count; i++)
        {
            if (c.RightToLeft) x -= widths[i];
            Items[i].Slot.Draw(c, new XRect(x, r.Y, widths[i], r.Height));
            if (!c.RightToLeft) x += widths[i];
        }
    }
}

internal sealed class Line : Element
{
    internal double Thickness;
    internal string? Color;

    internal override XSize Measure(Ctx c, double width) => new(width, Thickness);
    internal override void Draw(Ctx c, XRect r) => c.G.DrawRectangle(Ctx.Brush(Color), r.X, r.Y, r.Width, Thickness);
}

/// <summary>An image scaled to fit its room, keeping its proportions, centred.</summary>
internal sealed class Picture : Element
{
    private readonly XImage _image;

    internal Picture(byte[] data) => _image = XImage.FromStream(() => new MemoryStream(data));

    internal override XSize Measure(Ctx c, double width) => new(width, width * _image.PixelHeight / _image.PixelWidth);

    internal override void Draw(Ctx c, XRect r)
    {
        double scale = Math.Min(r.Width / _image.PixelWidth, r.Height / _image.PixelHeight);
        double w = _image.PixelWidth * scale, h = _image.PixelHeight * scale;
        c.G.DrawImage(_image, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }
}

internal sealed class Span
{
    internal Func<Ctx, string> Value = _ => "";
    internal float? Size;
    internal string? Color;
    internal bool Bold, Italic;
}

/// <summary>Spans wrapped at spaces (or inside a word longer than the line), left or right aligned.</summary>
internal sealed class Text : Element
{
    internal readonly List<Span> Spans = new();

    private sealed class TextLine
    {
        internal readonly List<(string Text, XFont Font, Span Span, double Width)> Words = new();
        internal double Width, Height, Ascent;
    }

    private List<TextLine> Layout(Ctx c, double width)
    {
        var lines = new List<TextLine> { new() };
        foreach (var span in Spans)
        {
            var font = c.Font(span.Size ?? c.TextSize, span.Bold, span.Italic);
            Fit(lines[^1], font);
            foreach (var piece in Regex.Split(Shape(span.Value(c)), "( )"))
            {
                var word = piece;
                while (word.Length > 0)
                {
                    var line = lines[^1];
                    if (word == " " && line.Words.Count == 0) break;
                    // DejaVu Sans has no oblique Arabic, so Arabic words stay upright.
                    var f = c.Font(span.Size ?? c.TextSize, span.Bold, span.Italic && !word.Any(IsArabic), c.Family(word));
                    double w = c.G.MeasureString(word, f).Width;
                    if (word != " " && line.Words.Count > 0 && line.Width + w > width)
                    {
                        while (line.Words.Count > 0 && line.Words[^1].Text == " ")
                        {
                            line.Width -= line.Words[^1].Width;
                            line.Words.RemoveAt(line.Words.Count - 1);
                        }
                        lines.Add(line = new TextLine());
                    }
                    Fit(line, f);
                    int n = word.Length;
                    while (n > 1 && line.Width + w > width) w = c.G.MeasureString(word[..--n], f).Width;
                    line.Words.Add((word[..n], f, span, w));
                    line.Width += w;
                    word = word[n..];
                }
            }
        }
        return lines;
    }

    private static void Fit(TextLine line, XFont font)
    {
        line.Height = Math.Max(line.Height, font.GetHeight());
        line.Ascent = Math.Max(line.Ascent, font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm);
    }

    internal override XSize Measure(Ctx c, double width)
    {
        var lines = Layout(c, width);
        return new XSize(Math.Min(width, lines.Max(l => l.Width)), lines.Sum(l => l.Height));
    }

    internal override void Draw(Ctx c, XRect r)
    {
        double y = r.Y;
        foreach (var line in Layout(c, r.Width))
        {
            // Words run along the page direction, from its starting edge; runs of the other
            // direction are turned round.
            double x = c.RightToLeft ? r.Right : r.X;
            foreach (var (word, dir) in Order(line, c.RightToLeft))
            {
                if (c.RightToLeft) x -= word.Width;
                if (word.Text != " ") c.G.DrawString(dir < 0 ? Visual(word.Text) : word.Text, word.Font, Ctx.Brush(word.Span.Color), x, y + line.Ascent);
                if (!c.RightToLeft) x += word.Width;
            }
            y += line.Height;
        }
    }

    private static bool IsArabic(char ch) => ch is >= '\u0600' and <= '\u06FF' or >= '\uFE70' and <= '\uFEFC';

    // How many presentation forms (isolated, final, initial, medial) each letter from U+0621 to
    // U+064A has, in the order of U+FE80 onwards; the tatweel joins on both sides and keeps its form.
    private const string FormCounts = "12222424244444222244444444000000" + "4444444224";

    private static int Forms(char ch) =>
        ch == '\u0640' ? 4 : ch is >= '\u0621' and <= '\u064A' ? FormCounts[ch - 0x621] - '0' : 0;

    /// <summary>The letter next to <paramref name="i"/> in direction <paramref name="step"/>, past marks such as harakat.</summary>
    private static char Neighbour(string text, int i, int step)
    {
        for (i += step; i >= 0 && i < text.Length; i += step)
            if (char.GetUnicodeCategory(text[i]) != System.Globalization.UnicodeCategory.NonSpacingMark) return text[i];
        return ' ';
    }

    /// <summary>
    /// Arabic letters in their joined forms: final when the letter before joins forward, initial
    /// when the letter after joins back, medial for both; lam before alef becomes their ligature.
    /// The text keeps its reading order.
    /// </summary>
    private static string Shape(string text)
    {
        var shaped = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            int forms = Forms(ch), alef = ch == '\u0644' && i + 1 < text.Length ? "\u0622\u0623\u0625\u0627".IndexOf(text[i + 1]) : -1;
            bool joinsBefore = forms > 1 && Forms(Neighbour(text, i, -1)) == 4;
            if (alef >= 0)
            {
                shaped.Append((char)(0xFEF5 + 2 * alef + (joinsBefore ? 1 : 0)));
                i++;
            }
            else if (forms == 0 || ch == '\u0640') shaped.Append(ch);
            else
            {
                bool joinsAfter = forms == 4 && Forms(Neighbour(text, i, 1)) > 1;
                shaped.Append((char)(0xFE80 + FormCounts[..(ch - 0x621)].Sum(n => n - '0') + (joinsBefore ? 1 : 0) + (joinsAfter ? 2 : 0)));
            }
        }
        return shaped.ToString();
    }

    /// <summary>
    /// A word that runs right to left in drawing order: its letters and signs turned round
    /// (brackets mirrored, marks drawn before their letter so they fall on it), while runs of
    /// Latin letters, digits and their signs keep reading left to right.
    /// </summary>
    private static string Visual(string word) =>
        string.Concat(Regex.Split(word, @"([\x21-\x7E-[()\[\]{}<>]]+)").Reverse().Select((piece, i) =>
            i % 2 == 1 ? piece : string.Concat(piece.Reverse().Select(ch => "()[]{}<>".IndexOf(ch) is var k and >= 0 ? ")(][}{><"[k] : ch))));

    /// <summary>
    /// A small part of the bidirectional rules, word by word: Arabic words run right to left and
    /// other letters left to right; numbers follow the letters before them, and spaces and signs
    /// between words of one direction take it (the page's direction otherwise).
    /// </summary>
    private static IEnumerable<((string Text, XFont Font, Span Span, double Width) Word, int Dir)> Order(TextLine line, bool rightToLeft)
    {
        int pageDir = rightToLeft ? -1 : 1, before = pageDir, n = line.Words.Count;
        var dir = new int[n];
        for (int i = 0; i < n; i++)
        {
            string w = line.Words[i].Text;
            if (w.Any(IsArabic)) dir[i] = before = -1;
            else if (w.Any(char.IsLetter)) dir[i] = before = 1;
            else if (w.Any(char.IsDigit)) dir[i] = before;
        }
        for (int i = 0; i < n; i++)
        {
            if (dir[i] != 0) continue;
            int prev = dir.Take(i).LastOrDefault(d => d != 0), next = dir.Skip(i).FirstOrDefault(d => d != 0);
            dir[i] = prev == next && prev != 0 ? prev : pageDir;
        }
        var order = Enumerable.Range(0, n).ToArray();
        for (int i = 0, j; i < n; i = j + 1)
        {
            for (j = i; j < n && dir[j] != pageDir; j++) { }
            Array.Reverse(order, i, j - i);
        }
        return order.Select(i => (line.Words[i], dir[i]));
    }
}

/// <summary>Lays each page's content out across as many pages as it needs, then draws them.</summary>
internal sealed class PdfDocumentModel : IDocument, IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    public byte[] GeneratePdf()
    {
        var c = new Ctx();
        var laidOut = new List<(PageDescriptor Page, Element Content, double Header, double Footer)>();
        foreach (var page in _pages)
        {
            c.TextSize = page.TextSize;
            double width = page.PageSize.Width - 2 * page.MarginValue;
            double header = page.HeaderSlot.Measure(c, width).Height, footer = page.FooterSlot.Measure(c, width).Height;
            double room = page.PageSize.Height - 2 * page.MarginValue - header - footer;
            Element? rest = page.ContentSlot;
            while (rest != null)
            {
                var parts = rest.Split(c, width, room, true)!.Value;
                laidOut.Add((page, parts.First, header, footer));
                rest = parts.Next;
            }
        }

        var pdf = new PdfDocument();
        c.TotalPages = laidOut.Count;
        for (int i = 0; i < laidOut.Count; i++)
        {
            var (page, content, header, footer) = laidOut[i];
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var g = XGraphics.FromPdfPage(pdfPage);
            c.G = g;
            c.PageNumber = i + 1;
            c.TextSize = page.TextSize;
            c.RightToLeft = page.RightToLeft;
            // PdfSharpCore leaves the hamza of composed letters (أ إ ؤ ئ) out of the embedded font
            // unless the hamza is drawn itself: draw it once, off the page, in both weights.
            if (i == 0) foreach (var bold in new[] { false, true }) g.DrawString("\u0654", c.Font(10, bold, false), XBrushes.Transparent, -100, -100);
            double m = page.MarginValue, width = page.PageSize.Width - 2 * m, bottom = page.PageSize.Height - m;
            page.HeaderSlot.Draw(c, new XRect(m, m, width, header));
            content.Draw(c, new XRect(m, m + header, width, bottom - footer - m - header));
            page.FooterSlot.Draw(c, new XRect(m, bottom - footer, width, footer));
        }

        using var stream = new MemoryStream();
        pdf.Save(stream);
        return stream.ToArray();
    }
}
