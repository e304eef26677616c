// Stands in for the QuestPDF package, which no registry here serves: the layout engine behind
// the fluent calls. Blocks measure themselves for a given width, draw into a SkiaSharp canvas,
// and columns and tables split between pages.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>
/// Lays out and draws a tree of blocks onto a SkiaSharp canvas. Wrappers hold one child through a
/// Slot, while column, row and table blocks hold several. Resolve pushes the inherited text style
/// down to every text run, and a run that never gets it keeps the root style. Height and Width
/// measure a block at a given width, and Draw paints it with a DrawContext that carries the page
/// number and page count. Split cuts a block into the part that fits the space left on a page and
/// the rest: tables cut between rows, columns cut between or inside items, wrappers cut wherever
/// their child does, and other blocks only move whole.
/// </summary>
internal sealed class DrawContext(SKCanvas canvas, int pageNumber, int totalPages)
{
    public SKCanvas Canvas { get; } = canvas;
    public int PageNumber { get; } = pageNumber;
    public int TotalPages { get; } = totalPages;
}

internal abstract class Block
{
    public virtual void Resolve(TextStyle inherited) { }

    /// <summary>Height needed at this width.</summary>
    public abstract float Height(float width);

    /// <summary>Width the content needs when nothing constrains it.</summary>
    public virtual float Width() => 0;

    public abstract void Draw(DrawContext ctx, float x, float y, float width, float height);

    /// <summary>
    /// The part that fits into <paramref name="space"/> and the part left for the next page;
    /// (null, this) when nothing fits.
    /// </summary>
    public virtual (Block? Fit, Block? Next) Split(float width, float space) =>
        Height(width) <= space + 0.01f ? (this, null) : (null, this);

    protected static SKColor ParseColor(string color) => SKColor.Parse(color);
}

/// <summary>
/// The empty place an IContainer stands for; Owner is the block it belongs to.
/// </summary>
internal sealed class Slot(Block? owner = null) : Block, IContainer
{
    public Block? Owner { get; } = owner;
    public Block? Child { get; set; }

    public override void Resolve(TextStyle inherited) => Child?.Resolve(inherited);
    public override float Height(float width) => Child?.Height(width) ?? 0;
    public override float Width() => Child?.Width() ?? 0;
    public override void Draw(DrawContext ctx, float x, float y, float width, float height) => Child?.Draw(ctx, x, y, width, height);
    public override (Block? Fit, Block? Next) Split(float width, float space) => Child == null ? (this, null) : Child.Split(width, space);
}

/// <summary>
/// A block around one child, inset by fixed amounts on each side.
/// </summary>
internal abstract class Wrapper : Block
{
    public Block Inner { get; protected set; }
    protected float Left, Top, Right, Bottom;

    protected Wrapper() => Inner = new Slot(this);

    protected abstract Wrapper CloneWith(Block inner);

    public override void Resolve(TextStyle inherited) => Inner.Resolve(inherited);
    public override float Height(float width) => Inner.Height(width - Left - Right) + Top + Bottom;
    public override float Width() => Inner.Width() + Left + Right;

    public override void Draw(DrawContext ctx, float x, float y, float width, float height) =>
        Inner.Draw(ctx, x + Left, y + Top, width - Left - Right, height - Top - Bottom);

    public override (Block? Fit, Block? Next) Split(float width, float space)
    {
        var (fit, rest) = Inner.Split(width - Left - Right, space - Top - Bottom);
        return (fit == null ? null : CloneWith(fit), rest == null ? null : CloneWith(rest));
    }
}

internal sealed class PaddingBlock : Wrapper
{
    public PaddingBlock(float left, float top, float right, float bottom) => (Left, Top, Right, Bottom) = (left, top, right, bottom);
    protected override Wrapper CloneWith(Block inner) => new PaddingBlock(Left, Top, Right, Bottom) { Inner = inner };
}

internal sealed class BackgroundBlock(string color) : Wrapper
{
    protected override Wrapper CloneWith(Block inner) => new BackgroundBlock(color) { Inner = inner };

    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { Color = ParseColor(color), Style = SKPaintStyle.Fill };
        ctx.Canvas.DrawRect(x, y, width, height, paint);
        base.Draw(ctx, x, y, width, height);
    }
}

/// <summary>
/// Lines along some edges, drawn over the child without taking space from it.
/// </summary>
internal sealed class BorderBlock(float left, float bottom) : Wrapper
{
    public string Color { get; set; } = "#000000";
    protected override Wrapper CloneWith(Block inner) => new BorderBlock(left, bottom) { Inner = inner, Color = Color };

    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        base.Draw(ctx, x, y, width, height);
        using var paint = new SKPaint { Color = ParseColor(Color), Style = SKPaintStyle.Fill };
        if (left > 0) ctx.Canvas.DrawRect(x, y, left, height, paint);
        if (bottom > 0) ctx.Canvas.DrawRect(x, y + height - bottom, width, bottom, paint);
    }
}

internal sealed class StyleBlock(TextStyle style) : Wrapper
{
    protected override Wrapper CloneWith(Block inner) => new StyleBlock(style) { Inner = inner };
    public override void Resolve(TextStyle inherited) => Inner.Resolve(inherited.Apply(style));
}

internal sealed class FixedHeightBlock(float height) : Wrapper
{
    protected override Wrapper CloneWith(Block inner) => new FixedHeightBlock(height) { Inner = inner };
    public override float Height(float width) => height;
    public override (Block? Fit, Block? Next) Split(float width, float space) => height <= space + 0.01f ? (this, null) : (null, this);
}

internal sealed class FixedWidthBlock(float width) : Wrapper
{
    protected override Wrapper CloneWith(Block inner) => new FixedWidthBlock(width) { Inner = inner };
    public override float Height(float available) => Inner.Height(Math.Min(width, available));
    public override float Width() => width;
    public override void Draw(DrawContext ctx, float x, float y, float available, float height) =>
        Inner.Draw(ctx, x, y, Math.Min(width, available), height);
    public override (Block? Fit, Block? Next) Split(float available, float space) => base.Split(Math.Min(width, available), space);
}

/// <summary>
/// Gives the child the width it needs and puts it against the right edge.
/// </summary>
internal sealed class AlignRightBlock : Wrapper
{
    protected override Wrapper CloneWith(Block inner) => new AlignRightBlock { Inner = inner };
    float ChildWidth(float width) => Math.Min(Inner.Width(), width);
    public override float Height(float width) => Inner.Height(ChildWidth(width));
    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        var w = ChildWidth(width);
        Inner.Draw(ctx, x + width - w, y, w, height);
    }
    public override (Block? Fit, Block? Next) Split(float width, float space) => Height(width) <= space + 0.01f ? (this, null) : (null, this);
}

internal sealed class LineBlock(float thickness) : Block
{
    public string Color { get; set; } = "#000000";
    public override float Height(float width) => thickness;
    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { Color = ParseColor(Color), Style = SKPaintStyle.Fill };
        ctx.Canvas.DrawRect(x, y, width, thickness, paint);
    }
}

internal sealed class ColumnBlock : Block
{
    public List<Block> Items { get; init; } = new();

    public override void Resolve(TextStyle inherited) => Items.ForEach(i => i.Resolve(inherited));
    public override float Height(float width) => Items.Sum(i => i.Height(width));
    public override float Width() => Items.Count == 0 ? 0 : Items.Max(i => i.Width());

    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        foreach (var item in Items)
        {
            var h = item.Height(width);
            item.Draw(ctx, x, y, width, h);
            y += h;
        }
    }

    public override (Block? Fit, Block? Next) Split(float width, float space)
    {
        var used = 0f;
        for (int i = 0; i < Items.Count; i++)
        {
            var h = Items[i].Height(width);
            if (used + h <= space + 0.01f) { used += h; continue; }

            var (fit, rest) = Items[i].Split(width, space - used);
            var fitting = Items.Take(i).ToList();
            if (fit != null) fitting.Add(fit);
            if (fitting.Count == 0) return (null, this);
            var remaining = Items.Skip(i + 1).ToList();
            if (fit == null) remaining.Insert(0, Items[i]);
            else if (rest != null) remaining.Insert(0, rest);
            return (new ColumnBlock { Items = fitting }, remaining.Count == 0 ? null : new ColumnBlock { Items = remaining });
        }
        return (this, null);
    }
}

/// <summary>
/// Items side by side: fixed widths first, then the widths automatic items need, then the rest
/// shared by weight. Every item is drawn with the height of the tallest.
/// </summary>
internal sealed class RowBlock : Block
{
    public List<(Slot Item, float? Constant, float Relative)> Items { get; } = new();

    float[] Widths(float width)
    {
        var widths = Items.Select(i => i.Constant ?? (i.Relative == 0 ? i.Item.Width() : 0)).ToArray();
        var free = Math.Max(0, width - widths.Sum());
        var weights = Items.Sum(i => i.Relative);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Relative > 0) widths[i] = free * Items[i].Relative / weights;
        return widths;
    }

    public override void Resolve(TextStyle inherited) => Items.ForEach(i => i.Item.Resolve(inherited));
    public override float Width() => Items.Sum(i => i.Constant ?? i.Item.Width());

    public override float Height(float width)
    {
        var widths = Widths(width);
        return Items.Select((item, i) => item.Item.Height(widths[i])).DefaultIfEmpty(0).Max();
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(ctx, x, y, widths[i], height);
            x += widths[i];
        }
    }
}

/// <summary>
/// Cells fill the columns left to right; the header rows repeat on every page the table spans.
/// </summary>
internal sealed class TableBlock : Block
{
    public List<(float? Constant, float Relative)> Columns { get; init; } = new();
    public List<Slot> HeaderCells { get; init; } = new();
    public List<Slot> Cells { get; init; } = new();

    float[] Widths(float width)
    {
        var free = Math.Max(0, width - Columns.Sum(c => c.Constant ?? 0));
        var weights = Columns.Sum(c => c.Relative);
        return Columns.Select(c => c.Constant ?? free * c.Relative / weights).ToArray();
    }

    List<List<Slot>> Rows(List<Slot> cells) => cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList()).ToList();

    float RowHeight(List<Slot> row, float[] widths) => row.Select((c, i) => c.Height(widths[i])).DefaultIfEmpty(0).Max();

    public override void Resolve(TextStyle inherited)
    {
        HeaderCells.ForEach(c => c.Resolve(inherited));
        Cells.ForEach(c => c.Resolve(inherited));
    }

    public override float Height(float width)
    {
        var widths = Widths(width);
        return Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(r, widths));
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var h = RowHeight(row, widths);
            var cx = x;
            for (int i = 0; i < row.Count; i++)
            {
                row[i].Draw(ctx, cx, y, widths[i], h);
                cx += widths[i];
            }
            y += h;
        }
    }

    public override (Block? Fit, Block? Next) Split(float width, float space)
    {
        var widths = Widths(width);
        var used = Rows(HeaderCells).Sum(r => RowHeight(r, widths));
        var rows = Rows(Cells);
        int count = 0;
        while (count < rows.Count && used + RowHeight(rows[count], widths) <= space + 0.01f)
            used += RowHeight(rows[count++], widths);

        if (count == rows.Count) return (this, null);
        if (count == 0) return (null, this);
        var split = count * Columns.Count;
        return (new TableBlock { Columns = Columns, HeaderCells = HeaderCells, Cells = Cells.Take(split).ToList() },
                new TableBlock { Columns = Columns, HeaderCells = HeaderCells, Cells = Cells.Skip(split).ToList() });
    }
}

/// <summary>
/// Runs of styled text, wrapped at spaces. Page numbers are filled in when the page is drawn.
/// </summary>
internal sealed class TextBlock : Block
{
    internal sealed class Run
    {
        public string Text { get; init; } = "";
        public Func<DrawContext, string>? Placeholder { get; init; }
        public TextStyle Style { get; set; } = TextStyle.Default;
        public TextStyle Resolved { get; set; } = TextStyle.Root;
    }

    public List<Run> Runs { get; } = new();

    public override void Resolve(TextStyle inherited) => Runs.ForEach(r => r.Resolved = inherited.Apply(r.Style));

    static readonly Dictionary<int, SKTypeface> Typefaces = new();

    static SKPaint Paint(TextStyle style)
    {
        var weight = style.Weight ?? 400;
        if (!Typefaces.TryGetValue(weight, out var typeface))
            Typefaces[weight] = typeface = SKTypeface.FromFamilyName(null, new SKFontStyle(weight, 5, SKFontStyleSlant.Upright));
        return new SKPaint
        {
            Typeface = typeface,
            TextSize = style.Size ?? 12,
            Color = ParseColor(style.Color ?? "#000000"),
            IsAntialias = true
        };
    }

    static float Measure(SKPaint paint, string text, float spacing) => paint.MeasureText(text) + spacing * paint.TextSize * text.Length;

    /// <summary>
    /// Words placed on lines: (line, x, text, style).
    /// </summary>
    List<(int Line, float X, string Text, TextStyle Style)> Place(float width, DrawContext? ctx, out List<float> lineSizes)
    {
        var placed = new List<(int, float, string, TextStyle)>();
        lineSizes = new List<float> { 0 };
        float x = 0;
        foreach (var run in Runs)
        {
            var text = run.Placeholder == null ? run.Text : ctx == null ? "00" : run.Placeholder(ctx);
            using var paint = Paint(run.Resolved);
            var spacing = run.Resolved.Spacing ?? 0;
            foreach (var word in System.Text.RegularExpressions.Regex.Split(text, @"(?<= )"))
            {
                if (word.Length == 0) continue;
                var w = Measure(paint, word, spacing);
                if (x > 0 && x + Measure(paint, word.TrimEnd(), spacing) > width + 0.01f)
                {
                    lineSizes.Add(0);
                    x = 0;
                }
                placed.Add((lineSizes.Count - 1, x, word, run.Resolved));
                lineSizes[^1] = Math.Max(lineSizes[^1], paint.TextSize);
                x += w;
            }
        }
        return placed;
    }

    public override float Height(float width)
    {
        Place(width, null, out var sizes);
        return sizes.Sum(s => s * 1.2f);
    }

    public override float Width()
    {
        float total = 0;
        foreach (var run in Runs)
        {
            using var paint = Paint(run.Resolved);
            total += Measure(paint, run.Placeholder == null ? run.Text : "00", run.Resolved.Spacing ?? 0);
        }
        return total;
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height)
    {
        var placed = Place(width, ctx, out var sizes);
        foreach (var (line, wx, text, style) in placed)
        {
            using var paint = Paint(style);
            var baseline = y + sizes.Take(line).Sum(s => s * 1.2f) + sizes[line] * 1.2f - paint.FontMetrics.Descent - sizes[line] * 0.1f;
            var spacing = (style.Spacing ?? 0) * paint.TextSize;
            if (spacing == 0)
            {
                ctx.Canvas.DrawText(text, x + wx, baseline, paint);
                continue;
            }
            var cx = x + wx;
            foreach (var ch in text)
            {
                ctx.Canvas.DrawText(ch.ToString(), cx, baseline, paint);
                cx += paint.MeasureText(ch.ToString()) + spacing;
            }
        }
    }
}
