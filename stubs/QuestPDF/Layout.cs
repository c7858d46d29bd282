// Stand-in for QuestPDF written for this project: lays content out through PDFsharp.
// This file: the layout engine. Each element is first measured against the space left on the page
// (Measure changes nothing), then drawn (Draw also records how far it got), so content that does
// not fit is carried over to the next page. The document is laid out twice: once to count the
// pages, once to draw them with "page N of M" known.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>
/// What an element would draw in the space offered: all that is left of it (Full), a part of it
/// (Partial), or nothing, because not even its first piece fits (Wrap).
/// </summary>
internal enum Fit { Full, Partial, Wrap }

internal readonly record struct Plan(float Width, float Height, Fit Fit)
{
    public static readonly Plan Wrap = new(0, 0, Fit.Wrap);
    public static readonly Plan Empty = new(0, 0, Fit.Full);
}

internal abstract class Node
{
    protected const float Epsilon = 0.01f;

    public abstract Plan Measure(Context context, float width, float height);

    /// <summary>Draws what Measure with the same space would report, and moves past it.</summary>
    public abstract void Draw(Context context, float x, float y, float width, float height);

    /// <summary>Starts over, for content drawn again (headers, footers, table cells, second pass).</summary>
    public virtual void Reset()
    {
    }
}

/// <summary>A slot holding at most one element; the decorators below are slots that change it.</summary>
internal class Box : Node, IContainer
{
    public Node? Child;

    public override Plan Measure(Context context, float width, float height) =>
        Child?.Measure(context, width, height) ?? Plan.Empty;

    public override void Draw(Context context, float x, float y, float width, float height) =>
        Child?.Draw(context, x, y, width, height);

    public override void Reset() => Child?.Reset();
}

internal sealed class PaddingBox(float left, float top, float right, float bottom) : Box
{
    public override Plan Measure(Context context, float width, float height)
    {
        if (height - top - bottom < -Epsilon)
            return Plan.Wrap;
        var inner = base.Measure(context, Math.Max(0, width - left - right), height - top - bottom);
        return inner.Fit == Fit.Wrap ? Plan.Wrap : new Plan(inner.Width + left + right, inner.Height + top + bottom, inner.Fit);
    }

    public override void Draw(Context context, float x, float y, float width, float height) =>
        base.Draw(context, x + left, y + top, Math.Max(0, width - left - right), height - top - bottom);
}

internal sealed class BackgroundBox(Color paint) : Box
{
    public override void Draw(Context context, float x, float y, float width, float height)
    {
        context.Fill(paint, x, y, width, height);
        base.Draw(context, x, y, width, height);
    }
}

internal sealed class BorderBox(float top, float right, float bottom, float left) : Box
{
    public Color Paint = Colors.Black;

    public override void Draw(Context context, float x, float y, float width, float height)
    {
        base.Draw(context, x, y, width, height);
        if (top > 0) context.Stroke(Paint, top, x, y, x + width, y);
        if (bottom > 0) context.Stroke(Paint, bottom, x, y + height, x + width, y + height);
        if (left > 0) context.Stroke(Paint, left, x, y, x, y + height);
        if (right > 0) context.Stroke(Paint, right, x + width, y, x + width, y + height);
    }
}

/// <summary>Gives the content only the size it needs and places it: 0 = left/top, 1 = right/bottom.</summary>
internal sealed class AlignBox(float? horizontal, float? vertical) : Box
{
    public override void Draw(Context context, float x, float y, float width, float height)
    {
        var plan = Measure(context, width, height);
        if (plan.Fit == Fit.Wrap)
            return;
        var innerWidth = horizontal is null ? width : plan.Width;
        var innerHeight = vertical is null ? height : plan.Height;
        base.Draw(context, x + (width - innerWidth) * (horizontal ?? 0), y + (height - innerHeight) * (vertical ?? 0), innerWidth, innerHeight);
    }
}

internal sealed class SizeBox(float? fixedWidth, float? fixedHeight) : Box
{
    public override Plan Measure(Context context, float width, float height)
    {
        if (fixedHeight > height + Epsilon)
            return Plan.Wrap;
        var innerWidth = Math.Min(fixedWidth ?? width, width);
        var inner = base.Measure(context, innerWidth, fixedHeight ?? height);
        return inner.Fit == Fit.Wrap ? Plan.Wrap : new Plan(fixedWidth is null ? inner.Width : innerWidth, fixedHeight ?? inner.Height, inner.Fit);
    }

    public override void Draw(Context context, float x, float y, float width, float height) =>
        base.Draw(context, x, y, Math.Min(fixedWidth ?? width, width), fixedHeight ?? height);
}

/// <summary>Items one below the other; the page may break between items or inside one.</summary>
internal sealed class ColumnNode : Node
{
    public readonly List<Box> Items = [];
    private int _next;

    public override Plan Measure(Context context, float width, float height)
    {
        float used = 0, widest = 0;
        for (var i = _next; i < Items.Count; i++)
        {
            var plan = Items[i].Measure(context, width, height - used);
            if (plan.Fit == Fit.Wrap)
                return i == _next ? Plan.Wrap : new Plan(widest, used, Fit.Partial);
            widest = Math.Max(widest, plan.Width);
            used += plan.Height;
            if (plan.Fit == Fit.Partial)
                return new Plan(widest, used, Fit.Partial);
        }
        return new Plan(widest, used, Fit.Full);
    }

    public override void Draw(Context context, float x, float y, float width, float height)
    {
        float used = 0;
        while (_next < Items.Count)
        {
            var plan = Items[_next].Measure(context, width, height - used);
            if (plan.Fit == Fit.Wrap)
                return;
            Items[_next].Draw(context, x, y + used, width, plan.Height);
            used += plan.Height;
            if (plan.Fit == Fit.Partial)
                return;
            _next++;
        }
    }

    public override void Reset()
    {
        _next = 0;
        Items.ForEach(item => item.Reset());
    }
}

internal enum RowItemKind { Relative, Constant, Auto }

internal sealed record RowItem(RowItemKind Kind, float Size, Box Box);

/// <summary>
/// Items side by side: constant items take their size, auto items the width their content needs,
/// relative items share what is left. The row is as tall as its tallest item.
/// </summary>
internal sealed class RowNode : Node
{
    public readonly List<RowItem> Items = [];
    private readonly HashSet<int> _done = [];

    public override Plan Measure(Context context, float width, float height)
    {
        var widths = Widths(context, width, height);
        float tallest = 0;
        var fit = Fit.Full;
        for (var i = 0; i < Items.Count; i++)
        {
            if (_done.Contains(i))
                continue;
            var plan = Items[i].Box.Measure(context, widths[i], height);
            if (plan.Fit == Fit.Wrap)
                return Plan.Wrap;
            tallest = Math.Max(tallest, plan.Height);
            if (plan.Fit == Fit.Partial)
                fit = Fit.Partial;
        }
        var used = Items.Any(item => item.Kind == RowItemKind.Relative) ? width : widths.Sum();
        return new Plan(used, tallest, fit);
    }

    public override void Draw(Context context, float x, float y, float width, float height)
    {
        var widths = Widths(context, width, height);
        for (var i = 0; i < Items.Count; i++)
        {
            var plan = _done.Contains(i) ? Plan.Wrap : Items[i].Box.Measure(context, widths[i], height);
            if (plan.Fit != Fit.Wrap)
            {
                Items[i].Box.Draw(context, x, y, widths[i], height);
                if (plan.Fit == Fit.Full)
                    _done.Add(i);
            }
            x += widths[i];
        }
    }

    public override void Reset()
    {
        _done.Clear();
        Items.ForEach(item => item.Box.Reset());
    }

    private float[] Widths(Context context, float width, float height)
    {
        var widths = new float[Items.Count];
        float taken = 0, shares = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Constant)
                taken += widths[i] = Items[i].Size;
            else if (Items[i].Kind == RowItemKind.Relative)
                shares += Items[i].Size;
        }
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Auto && !_done.Contains(i))
                taken += widths[i] = Items[i].Box.Measure(context, Math.Max(0, width - taken), height).Width;
        }
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Relative && shares > 0)
                widths[i] = Math.Max(0, width - taken) * Items[i].Size / shares;
        }
        return widths;
    }
}

/// <summary>
/// Cells fill the columns left to right, a new row after the last column. Rows are kept whole;
/// the header rows are drawn again at the top of every page the table reaches.
/// </summary>
internal sealed class TableNode : Node
{
    public readonly List<float> Columns = [];
    public readonly List<Box> HeaderCells = [];
    public readonly List<Box> Cells = [];
    private int _nextRow;
    private float _laidOutWidth = -1;
    private Box[][] _headerRows = [], _rows = [];
    private float[] _headerHeights = [], _heights = [];

    public override Plan Measure(Context context, float width, float height)
    {
        if (Columns.Count == 0)
            return Plan.Empty;
        LayOut(context, width);
        var used = _headerHeights.Sum();
        var row = _nextRow;
        while (row < _rows.Length && used + _heights[row] <= height + Epsilon)
            used += _heights[row++];
        if (used > height + Epsilon || (row == _nextRow && row < _rows.Length))
            return Plan.Wrap;
        return new Plan(width, used, row == _rows.Length ? Fit.Full : Fit.Partial);
    }

    public override void Draw(Context context, float x, float y, float width, float height)
    {
        if (Columns.Count == 0)
            return;
        LayOut(context, width);
        var widths = ColumnWidths(width);
        var top = y;
        for (var i = 0; i < _headerRows.Length; i++)
            top += DrawRow(context, _headerRows[i], widths, x, top, _headerHeights[i]);
        while (_nextRow < _rows.Length && top - y + _heights[_nextRow] <= height + Epsilon)
        {
            top += DrawRow(context, _rows[_nextRow], widths, x, top, _heights[_nextRow]);
            _nextRow++;
        }
    }

    public override void Reset()
    {
        _nextRow = 0;
        _laidOutWidth = -1;
    }

    private void LayOut(Context context, float width)
    {
        if (Math.Abs(width - _laidOutWidth) < Epsilon)
            return;
        _laidOutWidth = width;
        var widths = ColumnWidths(width);
        _headerRows = HeaderCells.Chunk(Columns.Count).ToArray();
        _rows = Cells.Chunk(Columns.Count).ToArray();
        _headerHeights = _headerRows.Select(row => RowHeight(context, row, widths)).ToArray();
        _heights = _rows.Select(row => RowHeight(context, row, widths)).ToArray();
    }

    private float[] ColumnWidths(float width)
    {
        var total = Columns.Sum();
        return Columns.Select(size => total > 0 ? width * size / total : 0).ToArray();
    }

    private static float RowHeight(Context context, Box[] cells, float[] widths)
    {
        float tallest = 0;
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i].Reset();
            tallest = Math.Max(tallest, cells[i].Measure(context, widths[i], float.PositiveInfinity).Height);
        }
        return tallest;
    }

    private static float DrawRow(Context context, Box[] cells, float[] widths, float x, float y, float height)
    {
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i].Reset();
            cells[i].Draw(context, x, y, widths[i], height);
            x += widths[i];
        }
        return height;
    }
}

internal enum SpanKind { Plain, PageNumber, TotalPages }

/// <summary>Spans wrapped into lines at spaces (inside a word only when it is wider than a line).</summary>
internal sealed class TextNode : Node
{
    private static readonly Regex Tokens = new(@"\s+|\S+", RegexOptions.Compiled);
    private readonly List<TextSpanDescriptor> _spans = [];
    private int _nextLine;
    private (float Width, int Page, int TotalPages, List<Line> Lines)? _laidOut;

    public TextSpanDescriptor Add(string text, SpanKind kind)
    {
        var span = new TextSpanDescriptor(text, kind);
        _spans.Add(span);
        return span;
    }

    public override Plan Measure(Context context, float width, float height)
    {
        var lines = Lines(context, width);
        float used = 0;
        var next = _nextLine;
        while (next < lines.Count && used + lines[next].Height <= height + Epsilon)
            used += lines[next++].Height;
        if (next == _nextLine && next < lines.Count)
            return Plan.Wrap;
        return new Plan(lines.Max(line => line.Ink), used, next == lines.Count ? Fit.Full : Fit.Partial);
    }

    public override void Draw(Context context, float x, float y, float width, float height)
    {
        var lines = Lines(context, width);
        var top = y;
        while (_nextLine < lines.Count && top - y + lines[_nextLine].Height <= height + Epsilon)
        {
            var line = lines[_nextLine++];
            var left = x;
            var baseline = top + line.Ascent;
            foreach (var run in line.Runs)
            {
                context.Write(run.Text, run.Font, run.Paint, left, baseline);
                if (run.Underline)
                {
                    var underline = baseline + (float)run.Font.Size / 8;
                    context.Stroke(run.Paint, (float)run.Font.Size / 16, left, underline, left + run.Width, underline);
                }
                left += run.Width;
            }
            top += line.Height;
        }
    }

    public override void Reset() => _nextLine = 0;

    private List<Line> Lines(Context context, float width)
    {
        if (_laidOut is { } done && done.Width == width && done.Page == context.Page && done.TotalPages == context.TotalPages)
            return done.Lines;
        var lines = new List<Line> { new(false) };
        foreach (var span in _spans)
        {
            var style = context.Resolve(span.Format);
            var font = context.Font(style);
            var text = span.Kind switch
            {
                SpanKind.PageNumber => context.Page.ToString(),
                SpanKind.TotalPages => context.TotalPages.ToString(),
                _ => span.Text
            };
            var paragraphs = text.Replace("\r\n", "\n").Split('\n');
            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0)
                    lines.Add(new Line(false));
                lines[^1].Grow(font);
                foreach (Match token in Tokens.Matches(paragraphs[p]))
                    Place(context, lines, token.Value, font, style, width);
            }
        }
        _laidOut = (width, context.Page, context.TotalPages, lines);
        return lines;
    }

    private static void Place(Context context, List<Line> lines, string word, XFont font, TextStyle style, float width)
    {
        var blank = char.IsWhiteSpace(word[0]);
        if (blank && lines[^1].Wrapped && lines[^1].Runs.Count == 0)
            return;
        var size = context.Measure(word, font);
        if (!blank && lines[^1].Ink > 0 && lines[^1].Width + size > width + Epsilon)
            lines.Add(new Line(true).Grow(font));
        while (!blank && size > width + Epsilon && word.Length > 1)
        {
            var count = 1;
            while (count < word.Length - 1 && context.Measure(word[..(count + 1)], font) <= width + Epsilon)
                count++;
            lines[^1].Append(word[..count], context.Measure(word[..count], font), font, style, false);
            lines.Add(new Line(true).Grow(font));
            word = word[count..];
            size = context.Measure(word, font);
        }
        lines[^1].Append(word, size, font, style, blank);
    }

    private sealed record Run(string Text, XFont Font, Color Paint, bool Underline, float Width);

    private sealed class Line(bool wrapped)
    {
        public readonly List<Run> Runs = [];
        public readonly bool Wrapped = wrapped;
        public float Width, Ink, Ascent, Descent;

        public float Height => Ascent + Descent;

        public Line Grow(XFont font)
        {
            Ascent = Math.Max(Ascent, Context.Ascent(font));
            Descent = Math.Max(Descent, Context.Descent(font));
            return this;
        }

        public void Append(string text, float width, XFont font, TextStyle style, bool blank)
        {
            var run = new Run(text, font, style.Paint!.Value, style.IsUnderline == true, width);
            if (Runs.Count > 0 && Runs[^1] is var last && last.Font == font && last.Paint.Argb == run.Paint.Argb && last.Underline == run.Underline)
                Runs[^1] = last with { Text = last.Text + text, Width = last.Width + width };
            else
                Runs.Add(run);
            Grow(font);
            Width += width;
            if (!blank)
                Ink = Width;
        }
    }
}

/// <summary>An image scaled to fit the space it is given, keeping its proportions.</summary>
internal sealed class ImageNode(XImage? image) : Node
{
    public override Plan Measure(Context context, float width, float height)
    {
        if (image is null)
            return Plan.Empty;
        if (height <= Epsilon)
            return Plan.Wrap;
        var scale = Math.Min(width / (float)image.PointWidth, height / (float)image.PointHeight);
        return new Plan((float)image.PointWidth * scale, (float)image.PointHeight * scale, Fit.Full);
    }

    public override void Draw(Context context, float x, float y, float width, float height)
    {
        var plan = Measure(context, width, height);
        if (image is not null && plan.Fit == Fit.Full)
            context.Picture(image, x, y, plan.Width, plan.Height);
    }
}

internal sealed class LineNode(float thickness) : Node
{
    public Color Paint = Colors.Black;

    public override Plan Measure(Context context, float width, float height) =>
        thickness > height + Epsilon ? Plan.Wrap : new Plan(width, thickness, Fit.Full);

    public override void Draw(Context context, float x, float y, float width, float height) =>
        context.Stroke(Paint, thickness, x, y + thickness / 2, x + width, y + thickness / 2);
}

internal sealed class DocumentNode : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = [];
}

/// <summary>The page being laid out, and the PDFsharp calls that measure and paint.</summary>
internal sealed class Context(XGraphics measurer)
{
    private static readonly TextStyle Base = TextStyle.Default.FontSize(12).FontColor(Colors.Black).FontFamily("DejaVu Sans");
    private readonly Dictionary<(string, float, bool, bool), XFont> _fonts = [];

    /// <summary>Null while the pages are only counted.</summary>
    public XGraphics? Graphics;
    public int Page, TotalPages;
    public TextStyle PageStyle = TextStyle.Default;

    public TextStyle Resolve(TextStyle style) => style.Over(PageStyle).Over(Base);

    public XFont Font(TextStyle style)
    {
        var key = (style.Family!, style.Size!.Value, style.IsBold == true, style.IsItalic == true);
        if (!_fonts.TryGetValue(key, out var font))
        {
            var face = (key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (key.Item4 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
            _fonts[key] = font = new XFont(key.Item1, key.Item2, face);
        }
        return font;
    }

    public float Measure(string text, XFont font) => (float)measurer.MeasureString(text, font).Width;

    public static float Ascent(XFont font) => (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm);

    public static float Descent(XFont font) => (float)(font.Size * Math.Abs(font.Metrics.Descent) / font.Metrics.UnitsPerEm);

    public void Fill(Color paint, float x, float y, float width, float height) =>
        Graphics?.DrawRectangle(new XSolidBrush(ToXColor(paint)), x, y, width, height);

    public void Stroke(Color paint, float thickness, float x1, float y1, float x2, float y2) =>
        Graphics?.DrawLine(new XPen(ToXColor(paint), thickness), x1, y1, x2, y2);

    public void Write(string text, XFont font, Color paint, float x, float baseline) =>
        Graphics?.DrawString(text, font, new XSolidBrush(ToXColor(paint)), x, baseline, XStringFormats.BaseLineLeft);

    public void Picture(XImage image, float x, float y, float width, float height) =>
        Graphics?.DrawImage(image, x, y, width, height);

    private static XColor ToXColor(Color paint) => XColor.FromArgb(unchecked((int)paint.Argb));
}

internal static class Renderer
{
    public static byte[] Render(DocumentNode document)
    {
        SystemFonts.Install();
        var measurer = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var context = new Context(measurer);
        context.TotalPages = LayOut(document, context, null);
        using var pdf = new PdfDocument();
        LayOut(document, context, pdf);
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>Lays every page out, drawing into <paramref name="pdf"/> when given; returns the page count.</summary>
    private static int LayOut(DocumentNode document, Context context, PdfDocument? pdf)
    {
        context.Page = 0;
        foreach (var page in document.Pages)
        {
            context.PageStyle = page.DefaultStyle;
            page.ContentSlot.Reset();
            var margin = page.PageMargin;
            var width = page.PageSize.Width - 2 * margin;
            var height = page.PageSize.Height - 2 * margin;
            Plan plan;
            do
            {
                context.Page++;
                using var graphics = pdf is null ? null : XGraphics.FromPdfPage(AddPage(pdf, page.PageSize));
                context.Graphics = graphics;
                page.HeaderSlot.Reset();
                page.FooterSlot.Reset();
                var header = page.HeaderSlot.Measure(context, width, height).Height;
                var footer = page.FooterSlot.Measure(context, width, height).Height;
                var room = height - header - footer;
                plan = page.ContentSlot.Measure(context, width, room);
                if (plan.Fit == Fit.Wrap)
                    room = RoomForOversizedPiece(context, page.ContentSlot, width, room);
                // If the piece still does not fit at 100,000 points, the plan stays Wrap and the
                // loop ends. The rest of the content is then left out with no error, where
                // QuestPDF would throw.
                plan = page.ContentSlot.Measure(context, width, room);
                page.HeaderSlot.Draw(context, margin, margin, width, header);
                page.ContentSlot.Draw(context, margin, margin + header, width, room);
                page.FooterSlot.Draw(context, margin, margin + height - footer, width, footer);
                context.Graphics = null;
            }
            while (plan.Fit == Fit.Partial);
        }
        return context.Page;
    }

    /// <summary>
    /// The content's next piece is taller than a whole page: the least room in which it fits, so
    /// that piece alone is drawn on this page, running past its bottom edge, and the rest of the
    /// document follows on the next pages.
    /// </summary>
    private static float RoomForOversizedPiece(Context context, Box content, float width, float room)
    {
        float tooSmall = room, enough = Math.Max(room, 1) * 2;
        while (enough < 100_000 && content.Measure(context, width, enough).Fit == Fit.Wrap)
            (tooSmall, enough) = (enough, enough * 2);
        for (var step = 0; step < 20; step++)
        {
            var middle = (tooSmall + enough) / 2;
            if (content.Measure(context, width, middle).Fit == Fit.Wrap)
                tooSmall = middle;
            else
                enough = middle;
        }
        return enough;
    }

    private static PdfPage AddPage(PdfDocument pdf, PageSize size)
    {
        var page = pdf.AddPage();
        page.Width = XUnit.FromPoint(size.Width);
        page.Height = XUnit.FromPoint(size.Height);
        return page;
    }
}
