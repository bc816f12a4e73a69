// Stand-in for QuestPDF (not served here): the infrastructure types that 001 names — document
// interfaces, units, colours, text style and the settings objects. Written from 001's calls.
using SkiaSharp;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Evaluation, Community, Professional, Enterprise }

public enum Unit { Point, Meter, Centimetre, Millimetre, Feet, Inch, Mill }

public enum ImageFormat { Jpeg, Png, Webp }

/// <summary>A document composes its pages into the container; metadata and settings are informative.</summary>
public interface IDocument
{
    DocumentMetadata GetMetadata();
    DocumentSettings GetSettings();
    void Compose(IDocumentContainer container);
}

/// <summary>Receives the page sets of a document, in call order.</summary>
public interface IDocumentContainer { }

/// <summary>A slot holding one element; the fluent extensions fill it.</summary>
public interface IContainer { }

public sealed class DocumentMetadata
{
    public static DocumentMetadata Default => new();
}

public sealed class DocumentSettings
{
    public static DocumentSettings Default => new();
}

public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public int RasterDpi { get; set; } = 288;
}

/// <summary>A colour as "#RRGGBB" or "#AARRGGBB"; converts to and from string.</summary>
public readonly struct Color
{
    private readonly string? _hex;
    private Color(string hex) => _hex = hex;

    public static implicit operator Color(string hex) => new(hex);
    public static implicit operator string(Color color) => color.ToString();
    public override string ToString() => _hex ?? "#000000";

    internal SKColor ToSkia() => SKColor.TryParse(ToString(), out var c) ? c : SKColors.Black;
}

/// <summary>
/// Text style: every value left null is inherited from the enclosing default style (span → text →
/// page → built-in defaults).
/// </summary>
public sealed record TextStyle
{
    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal Color? Color { get; init; }
    internal int? Weight { get; init; }
    internal bool? Italic { get; init; }
    internal bool? Strike { get; init; }
    internal float? LineHeight { get; init; }
    internal float? LetterSpacing { get; init; }

    internal static readonly TextStyle Empty = new();

    /// <summary>Built-in defaults: 12 pt, black, regular.</summary>
    internal static readonly TextStyle Defaults = new()
    {
        Family = "Lato", Size = 12, Color = "#000000", Weight = 400, Italic = false, Strike = false,
        LineHeight = 1, LetterSpacing = 0
    };

    /// <summary>This style's values, falling back to <paramref name="parent"/> where unset.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Family = Family ?? parent.Family,
        Size = Size ?? parent.Size,
        Color = Color ?? parent.Color,
        Weight = Weight ?? parent.Weight,
        Italic = Italic ?? parent.Italic,
        Strike = Strike ?? parent.Strike,
        LineHeight = LineHeight ?? parent.LineHeight,
        LetterSpacing = LetterSpacing ?? parent.LetterSpacing
    };
}

internal static class UnitConversion
{
    public static float ToPoints(this float value, Unit unit) => unit switch
    {
        Unit.Point => value,
        Unit.Meter => value * 100 * 72 / 2.54f,
        Unit.Centimetre => value * 72 / 2.54f,
        Unit.Millimetre => value * 72 / 25.4f,
        Unit.Feet => value * 72 * 12,
        Unit.Inch => value * 72,
        Unit.Mill => value * 72 / 1000f,
        _ => value
    };
}
