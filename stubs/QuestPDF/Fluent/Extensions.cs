// Stand-in for QuestPDF (not served here): the fluent extension methods 001 calls on containers,
// text spans and text styles.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    internal static Container Slot(this IContainer container) => (Container)container;

    private static IContainer Wrap<T>(IContainer container, T element, Action<T>? set = null) where T : Wrapper
    {
        set?.Invoke(element);
        return container.Slot().Set(element).Inner;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        container.Slot().Set(descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        container.Slot().Set(descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        container.Slot().Set(descriptor.Table);
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        var span = descriptor.Span(text).TextSpan;
        container.Slot().Set(descriptor.Block);
        return new TextBlockDescriptor(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        container.Slot().Set(descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] data) =>
        new(container.Slot().Set(new Elements.Image(data)));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness, Unit unit = Unit.Point) =>
        new(container.Slot().Set(new Line { Thickness = thickness.ToPoints(unit) }));

    public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Padding(), p => p.Left = p.Top = p.Right = p.Bottom = value.ToPoints(unit));

    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Padding(), p => p.Top = value.ToPoints(unit));

    public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Padding(), p => p.Bottom = value.ToPoints(unit));

    public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Padding(), p => p.Top = p.Bottom = value.ToPoints(unit));

    public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Padding(), p => p.Left = p.Right = value.ToPoints(unit));

    public static IContainer AlignLeft(this IContainer container) => Wrap(container, new Alignment { Horizontal = 0 });
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Alignment { Horizontal = 0.5f });
    public static IContainer AlignRight(this IContainer container) => Wrap(container, new Alignment { Horizontal = 1 });
    public static IContainer AlignBottom(this IContainer container) => Wrap(container, new Alignment { Vertical = 1 });

    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Constrained { Width = value.ToPoints(unit) });

    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Constrained { Height = value.ToPoints(unit) });

    public static IContainer Extend(this IContainer container) => Wrap(container, new Extend());

    public static IContainer Background(this IContainer container, Color color) =>
        Wrap(container, new Background { Color = color });

    public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Border { Top = value.ToPoints(unit) });

    public static IContainer BorderBottom(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new Border { Bottom = value.ToPoints(unit) });

    /// <summary>Colours the border just declared on this chain (or a new, lineless one).</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        if (container.Slot().Owner is Border border)
        {
            border.Color = color;
            return container;
        }
        return Wrap(container, new Border { Color = color });
    }
}

public static class TextSpanDescriptorExtensions
{
    private static T Style<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        descriptor.TextSpan.Style = change(descriptor.TextSpan.Style);
        return descriptor;
    }

    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, s => s with { Size = value });
    public static T FontColor<T>(this T d, Color color) where T : TextSpanDescriptor => Style(d, s => s with { Color = color });
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Weight = 700 });
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Weight = 600 });
    public static T Italic<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Italic = true });
    public static T Strikethrough<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Strike = true });
    public static T LineHeight<T>(this T d, float? factor) where T : TextSpanDescriptor => Style(d, s => s with { LineHeight = factor });

    /// <summary>Extra space after each character, as a fraction of the font size.</summary>
    public static T LetterSpacing<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, s => s with { LetterSpacing = value });
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
    public static TextStyle FontColor(this TextStyle style, Color color) => style with { Color = color };
}
