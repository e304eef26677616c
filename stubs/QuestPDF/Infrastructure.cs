// Stands in for the QuestPDF package, which no registry here serves: the types the invoice
// generator names, written from its calls.
namespace QuestPDF.Infrastructure;

/// <summary>
/// A place in the document that takes exactly one element.
/// </summary>
public interface IContainer { }

public interface IDocumentContainer { }

/// <summary>
/// Page size in points (1/72 inch).
/// </summary>
public sealed record PageSize(float Width, float Height);

/// <summary>
/// Text settings; each unset value is taken from the enclosing style.
/// </summary>
public sealed record TextStyle
{
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal int? Weight { get; init; }
    internal float? Spacing { get; init; }

    public static TextStyle Default { get; } = new();

    internal static TextStyle Root { get; } = new() { Size = 12, Color = "#000000", Weight = 400, Spacing = 0 };

    /// <summary>
    /// This style with the values set in <paramref name="over"/> replacing its own.
    /// </summary>
    internal TextStyle Apply(TextStyle over) => new()
    {
        Size = over.Size ?? Size,
        Color = over.Color ?? Color,
        Weight = over.Weight ?? Weight,
        Spacing = over.Spacing ?? Spacing
    };

    public TextStyle FontSize(float value) => this with { Size = value };
    public TextStyle FontColor(string value) => this with { Color = value };
    public TextStyle Bold() => this with { Weight = 700 };
    public TextStyle SemiBold() => this with { Weight = 600 };
    public TextStyle LetterSpacing(float value) => this with { Spacing = value };
}
