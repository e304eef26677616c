// Stands in for the QuestPDF package, which no registry here serves: the fluent calls the invoice
// generator makes, building the blocks of Layout.cs, and the PDF written through SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    readonly List<PageDescriptor> _pages;

    Document(List<PageDescriptor> pages) => _pages = pages;

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container.Pages);
    }

    public void GeneratePdf(string path)
    {
        using var stream = File.Create(path);
        using var pdf = SKDocument.CreatePdf(stream);
        foreach (var page in _pages)
            page.Render(pdf);
        pdf.Close();
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = new();
}

/// <summary>
/// One page template: the header and footer repeat on every page, the content flows over as many
/// pages as it needs.
/// </summary>
public sealed class PageDescriptor
{
    PageSize _size = Helpers.PageSizes.A4;
    float _margin;
    TextStyle _style = TextStyle.Default;
    readonly Slot _header = new(), _content = new(), _footer = new();

    public void Size(PageSize size) => _size = size;
    public void Margin(float value) => _margin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(TextStyle.Default);
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    internal void Render(SKDocument pdf)
    {
        var style = TextStyle.Root.Apply(_style);
        foreach (var slot in new[] { _header, _content, _footer })
            slot.Resolve(style);

        var width = _size.Width - 2 * _margin;
        var headerHeight = _header.Height(width);
        var footerHeight = _footer.Height(width);
        var space = _size.Height - 2 * _margin - headerHeight - footerHeight;

        var parts = new List<Block>();
        Block? rest = _content;
        while (rest != null)
        {
            var (fit, next) = rest.Split(width, space);
            // Something too tall for an empty page is drawn as it is rather than split forever.
            if (fit == null) (fit, next) = (rest, null);
            parts.Add(fit);
            rest = next;
        }

        for (int i = 0; i < parts.Count; i++)
        {
            // Page number and total pages count only this page template's pages. In QuestPDF they
            // run across the whole document when it is built from several Page calls.
            var ctx = new DrawContext(pdf.BeginPage(_size.Width, _size.Height), i + 1, parts.Count);
            _header.Draw(ctx, _margin, _margin, width, headerHeight);
            parts[i].Draw(ctx, _margin, _margin + headerHeight, width, parts[i].Height(width));
            _footer.Draw(ctx, _margin, _size.Height - _margin - footerHeight, width, footerHeight);
            pdf.EndPage();
        }
    }
}

public sealed class ColumnDescriptor
{
    internal ColumnBlock Block { get; } = new();

    public IContainer Item()
    {
        var slot = new Slot();
        Block.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal RowBlock Block { get; } = new();

    IContainer Add(float? constant, float relative)
    {
        var slot = new Slot();
        Block.Items.Add((slot, constant, relative));
        return slot;
    }

    public IContainer RelativeItem(float size = 1) => Add(null, size);
    public IContainer ConstantItem(float size) => Add(size, 0);
    public IContainer AutoItem() => Add(null, 0);
}

public sealed class TableDescriptor
{
    internal TableBlock Block { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Block.Columns));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Block.HeaderCells));

    public IContainer Cell() => new TableCellDescriptor(Block.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly List<(float? Constant, float Relative)> _columns;
    internal TableColumnsDefinitionDescriptor(List<(float? Constant, float Relative)> columns) => _columns = columns;

    public void ConstantColumn(float width) => _columns.Add((width, 0));
    public void RelativeColumn(float size = 1) => _columns.Add((null, size));
}

public sealed class TableCellDescriptor
{
    readonly List<Slot> _cells;
    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        _cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    internal TextBlock Block { get; } = new();

    TextSpanDescriptor Add(TextBlock.Run run)
    {
        Block.Runs.Add(run);
        return new TextSpanDescriptor(run);
    }

    public TextSpanDescriptor Span(string? text) => Add(new TextBlock.Run { Text = text ?? "" });
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextBlock.Run { Placeholder = ctx => ctx.PageNumber.ToString() });
    public TextSpanDescriptor TotalPages() => Add(new TextBlock.Run { Placeholder = ctx => ctx.TotalPages.ToString() });
}

public sealed class TextSpanDescriptor
{
    readonly TextBlock.Run _run;
    internal TextSpanDescriptor(TextBlock.Run run) => _run = run;

    TextSpanDescriptor With(Func<TextStyle, TextStyle> change)
    {
        _run.Style = change(_run.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float value) => With(s => s.FontSize(value));
    public TextSpanDescriptor FontColor(string value) => With(s => s.FontColor(value));
    public TextSpanDescriptor Bold() => With(s => s.Bold());
    public TextSpanDescriptor SemiBold() => With(s => s.SemiBold());
    public TextSpanDescriptor LetterSpacing(float value) => With(s => s.LetterSpacing(value));
}

public sealed class LineDescriptor
{
    readonly LineBlock _line;
    internal LineDescriptor(LineBlock line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public static class ContainerExtensions
{
    static T Place<T>(IContainer container, T block) where T : Block
    {
        ((Slot)container).Child = block;
        return block;
    }

    static IContainer Wrap(IContainer container, Wrapper wrapper) => (IContainer)Place(container, wrapper).Inner;

    public static IContainer Padding(this IContainer c, float value) => Wrap(c, new PaddingBlock(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new PaddingBlock(0, value, 0, 0));
    public static IContainer PaddingLeft(this IContainer c, float value) => Wrap(c, new PaddingBlock(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer c, float value) => Wrap(c, new PaddingBlock(0, 0, value, 0));
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Wrap(c, new PaddingBlock(value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new PaddingBlock(0, value, 0, value));
    public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundBlock(color));
    public static IContainer Height(this IContainer c, float value) => Wrap(c, new FixedHeightBlock(value));
    public static IContainer Width(this IContainer c, float value) => Wrap(c, new FixedWidthBlock(value));
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignRightBlock());
    public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, new BorderBlock(0, value));
    public static IContainer BorderLeft(this IContainer c, float value) => Wrap(c, new BorderBlock(value, 0));

    /// <summary>
    /// Colours the border this container sits directly inside.
    /// </summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (((Slot)c).Owner is BorderBlock border) border.Color = color;
        return c;
    }

    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler) =>
        Wrap(c, new StyleBlock(handler(TextStyle.Default)));

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Place(c, descriptor.Block);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Place(c, descriptor.Block);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Place(c, descriptor.Block);
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Place(c, new LineBlock(thickness)));

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var descriptor = new TextDescriptor();
        Place(c, descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Place(c, descriptor.Block);
    }
}
