// Stand-in for QuestPDF written for this project: lays content out through PDFsharp.
// This file: the fluent surface the callers compose documents with. Each IContainer is a layout
// slot; the methods below put one element into it (see Layout.cs for how elements are placed).
using PdfSharp.Drawing;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly Action<IDocumentContainer> _compose;

    private Document(Action<IDocumentContainer> compose) => _compose = compose;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    /// <summary>Lays the document out and returns the finished PDF file.</summary>
    public byte[] GeneratePdf()
    {
        var document = new DocumentNode();
        _compose(document);
        return Renderer.Render(document);
    }
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        ((DocumentNode)document).Pages.Add(page);
        handler(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float PageMargin;
    internal TextStyle DefaultStyle = TextStyle.Default;
    internal readonly Box HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    internal PageDescriptor()
    {
    }

    public void Size(PageSize pageSize) => PageSize = pageSize;
    public void Margin(float value) => PageMargin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => DefaultStyle = handler(TextStyle.Default);
    /// <summary>Repeated at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;
    /// <summary>Flows over as many pages as it needs.</summary>
    public IContainer Content() => ContentSlot;
    /// <summary>Repeated at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    private readonly ColumnNode _column;

    internal ColumnDescriptor(ColumnNode column) => _column = column;

    /// <summary>Adds the next item below the previous ones.</summary>
    public IContainer Item()
    {
        var item = new Box();
        _column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    private readonly RowNode _row;

    internal RowDescriptor(RowNode row) => _row = row;

    /// <summary>Takes a share of the width left after constant and auto items.</summary>
    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
    /// <summary>Takes exactly <paramref name="size"/> points.</summary>
    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);
    /// <summary>Takes the width its content needs.</summary>
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    private IContainer Add(RowItemKind kind, float size)
    {
        var item = new Box();
        _row.Items.Add(new RowItem(kind, size, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    private readonly TableNode _table;

    internal TableDescriptor(TableNode table) => _table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(_table));

    /// <summary>Cells repeated at the top of the table on every page it spans.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.HeaderCells));

    /// <summary>Adds the next cell, left to right, starting a new row after the last column.</summary>
    public IContainer Cell() => TableCellDescriptor.Add(_table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableNode _table;

    internal TableColumnsDefinitionDescriptor(TableNode table) => _table = table;

    /// <summary>A column whose width is its share of the table width.</summary>
    public void RelativeColumn(float size = 1) => _table.Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    private readonly List<Box> _cells;

    internal TableCellDescriptor(List<Box> cells) => _cells = cells;

    public IContainer Cell() => Add(_cells);

    internal static IContainer Add(List<Box> cells)
    {
        var cell = new Box();
        cells.Add(cell);
        return cell;
    }
}

public sealed class TextDescriptor
{
    private readonly TextNode _text;

    internal TextDescriptor(TextNode text) => _text = text;

    public TextSpanDescriptor Span(string? text) => _text.Add(text ?? "", SpanKind.Plain);
    public TextSpanDescriptor CurrentPageNumber() => _text.Add("", SpanKind.PageNumber);
    public TextSpanDescriptor TotalPages() => _text.Add("", SpanKind.TotalPages);
}

/// <summary>One run of text; the methods set its style.</summary>
public sealed class TextSpanDescriptor
{
    internal readonly string Text;
    internal readonly SpanKind Kind;
    internal TextStyle Format = TextStyle.Default;

    internal TextSpanDescriptor(string text, SpanKind kind)
    {
        Text = text;
        Kind = kind;
    }

    public TextSpanDescriptor FontSize(float value) => Change(Format.FontSize(value));
    public TextSpanDescriptor FontColor(Color value) => Change(Format.FontColor(value));
    public TextSpanDescriptor Bold() => Change(Format.Bold());
    public TextSpanDescriptor SemiBold() => Change(Format.SemiBold());
    public TextSpanDescriptor Underline() => Change(Format.Underline());
    /// <summary>Applies the values set in <paramref name="style"/> over this span's own.</summary>
    public TextSpanDescriptor Style(TextStyle style) => Change(style.Over(Format));

    private TextSpanDescriptor Change(TextStyle format)
    {
        Format = format;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly LineNode _line;

    internal LineDescriptor(LineNode line) => _line = line;

    public LineDescriptor LineColor(Color color)
    {
        _line.Paint = color;
        return this;
    }
}

public static class ContainerExtensions
{
    public static IContainer Padding(this IContainer container, float value) => Slot(container, new PaddingBox(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Slot(container, new PaddingBox(0, value, 0, 0));
    public static IContainer PaddingLeft(this IContainer container, float value) => Slot(container, new PaddingBox(value, 0, 0, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Slot(container, new PaddingBox(0, value, 0, value));

    /// <summary>Fills the whole space the container is given.</summary>
    public static IContainer Background(this IContainer container, Color color) => Slot(container, new BackgroundBox(color));

    /// <summary>Lines on the container's edges; they take no room from the content.</summary>
    public static IContainer Border(this IContainer container, float value) => Slot(container, new BorderBox(value, value, value, value));
    public static IContainer BorderBottom(this IContainer container, float value) => Slot(container, new BorderBox(0, 0, value, 0));

    /// <summary>Sets the colour of the border this container was made by.</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        if (container is BorderBox border)
            border.Paint = color;
        return container;
    }

    public static IContainer AlignLeft(this IContainer container) => Slot(container, new AlignBox(0f, null));
    public static IContainer AlignCenter(this IContainer container) => Slot(container, new AlignBox(0.5f, null));
    public static IContainer AlignRight(this IContainer container) => Slot(container, new AlignBox(1f, null));
    public static IContainer AlignTop(this IContainer container) => Slot(container, new AlignBox(null, 0f));
    public static IContainer AlignMiddle(this IContainer container) => Slot(container, new AlignBox(null, 0.5f));

    public static IContainer Width(this IContainer container, float value) => Slot(container, new SizeBox(value, null));
    public static IContainer Height(this IContainer container, float value) => Slot(container, new SizeBox(null, value));

    /// <summary>Hands the container to a method that fills it.</summary>
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(new ColumnDescriptor(Put(container, new ColumnNode())));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(new RowDescriptor(Put(container, new RowNode())));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
        handler(new TableDescriptor(Put(container, new TableNode())));

    public static TextSpanDescriptor Text(this IContainer container, string? text) =>
        Put(container, new TextNode()).Add(text ?? "", SpanKind.Plain);

    public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
        handler(new TextDescriptor(Put(container, new TextNode())));

    /// <summary>
    /// An image scaled to fit the space, keeping its proportions. Data that is not a PNG, JPEG or
    /// other image PDFsharp reads throws here, when the call is made.
    /// </summary>
    public static void Image(this IContainer container, byte[] imageData) =>
        Put(container, new ImageNode(XImage.FromStream(new MemoryStream(imageData, writable: false))));

    /// <summary>
    /// An image file, the path taken from the working directory. A file that does not exist leaves
    /// the space empty, so a document still renders without it.
    /// </summary>
    public static void Image(this IContainer container, string filePath) =>
        Put(container, new ImageNode(File.Exists(filePath) ? XImage.FromFile(filePath) : null));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
        new(Put(container, new LineNode(thickness)));

    private static IContainer Slot(IContainer container, Box box) => Put(container, box);

    private static T Put<T>(IContainer container, T node) where T : Node
    {
        ((Box)container).Child = node;
        return node;
    }
}
