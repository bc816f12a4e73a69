// Stand-in for QuestPDF (not served here): the layout core. Each element measures itself against
// the space it is offered (fits whole, fits in part, or not at all) and draws what it measured;
// an element drawn in part keeps its place and continues on the next page, and one drawn whole
// starts again from the top (so headers and footers repeat).
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal readonly record struct Size(float Width, float Height);

internal enum SpaceKind { Empty, Full, Partial, Wrap }

internal readonly record struct Space(float Width, float Height, SpaceKind Kind)
{
    public static readonly Space Empty = new(0, 0, SpaceKind.Empty);
    public static readonly Space Wrap = new(0, 0, SpaceKind.Wrap);
    public static Space Full(float w, float h) => new(w, h, SpaceKind.Full);
    public static Space Partial(float w, float h) => new(w, h, SpaceKind.Partial);

    public bool Fits => Kind is SpaceKind.Full or SpaceKind.Empty;
}

/// <summary>What the page being laid out offers to every element: canvas (null while counting pages), page numbers, default style.</summary>
internal sealed class RenderContext
{
    [ThreadStatic] private static RenderContext? _current;
    public static RenderContext Current => _current ??= new RenderContext();

    public SKCanvas? Canvas { get; set; }
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }
    public bool Continuous { get; set; }
    public TextStyle PageStyle { get; set; } = TextStyle.Empty;

    /// <summary>Runs <paramref name="draw"/> with the origin moved by (x, y).</summary>
    public void At(float x, float y, Action draw)
    {
        if (Canvas is null) { draw(); return; }
        Canvas.Save();
        Canvas.Translate(x, y);
        draw();
        Canvas.Restore();
    }
}

internal abstract class Element
{
    internal const float Epsilon = 0.01f;

    public abstract Space Measure(Size available);

    /// <summary>Draws what <see cref="Measure"/> reported for the same space and moves on past it.</summary>
    public abstract void Draw(Size available);

    /// <summary>True when the element only fills the space left over in its column.</summary>
    public virtual bool Extends => false;

    protected static RenderContext Context => RenderContext.Current;
}

/// <summary>The slot behind <see cref="IContainer"/>: holds at most one child.</summary>
internal class Container : Element, IContainer
{
    public Element? Child { get; set; }
    public Element? Owner { get; init; }

    public override Space Measure(Size available) => Child?.Measure(available) ?? Space.Empty;
    public override void Draw(Size available) => Child?.Draw(available);
    public override bool Extends => Child?.Extends ?? false;

    public T Set<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }
}

/// <summary>An element that wraps one inner slot.</summary>
internal abstract class Wrapper : Element
{
    protected Wrapper() => Inner = new Container { Owner = this };

    public Container Inner { get; }
    public override bool Extends => Inner.Extends;
}

internal sealed class Padding : Wrapper
{
    public float Left, Top, Right, Bottom;

    private Size InnerSize(Size a) => new(a.Width - Left - Right, a.Height - Top - Bottom);

    public override Space Measure(Size available)
    {
        var inner = InnerSize(available);
        if (inner.Width < -Epsilon || inner.Height < -Epsilon)
            return Space.Wrap;
        var s = Inner.Measure(inner);
        return s.Kind switch
        {
            SpaceKind.Wrap => Space.Wrap,
            SpaceKind.Empty => Space.Full(Left + Right, Top + Bottom),
            _ => s with { Width = s.Width + Left + Right, Height = s.Height + Top + Bottom }
        };
    }

    public override void Draw(Size available) => Context.At(Left, Top, () => Inner.Draw(InnerSize(available)));
}

/// <summary>Gives the child its natural size and places it (horizontal 0/0.5/1, vertical 0/1).</summary>
internal sealed class Alignment : Wrapper
{
    public float? Horizontal, Vertical;

    public override Space Measure(Size available) => Inner.Measure(available);

    public override void Draw(Size available)
    {
        var s = Inner.Measure(available);
        if (s.Kind == SpaceKind.Wrap) return;
        var size = new Size(Horizontal is null ? available.Width : s.Width, Vertical is null ? available.Height : s.Height);
        var x = (available.Width - size.Width) * (Horizontal ?? 0);
        var y = (available.Height - size.Height) * (Vertical ?? 0);
        Context.At(x, y, () => Inner.Draw(size));
    }
}

/// <summary>Fixed width and/or height; the element wraps when the space offered is smaller.</summary>
internal sealed class Constrained : Wrapper
{
    public float? Width, Height;

    private Size InnerSize(Size a) => new(Math.Min(a.Width, Width ?? a.Width), Math.Min(a.Height, Height ?? a.Height));

    public override Space Measure(Size available)
    {
        if (available.Width + Epsilon < (Width ?? 0) || available.Height + Epsilon < (Height ?? 0))
            return Space.Wrap;
        var s = Inner.Measure(InnerSize(available));
        if (s.Kind == SpaceKind.Wrap) return s;
        var kind = s.Kind == SpaceKind.Partial ? SpaceKind.Partial : SpaceKind.Full;
        return new Space(Width ?? s.Width, Height ?? s.Height, kind);
    }

    public override void Draw(Size available) => Inner.Draw(InnerSize(available));
}

/// <summary>Fills what is left of a fixed page in its column (a spacer); on continuous pages it takes nothing.</summary>
internal sealed class Extend : Wrapper
{
    public override Space Measure(Size available) => Space.Full(0, 0);
    public override void Draw(Size available) { }
    public override bool Extends => true;
}

internal sealed class Background : Wrapper
{
    public Color Color;

    public override Space Measure(Size available) => Inner.Measure(available);

    public override void Draw(Size available)
    {
        using var paint = new SKPaint { Color = Color.ToSkia(), Style = SKPaintStyle.Fill };
        Context.Canvas?.DrawRect(0, 0, available.Width, available.Height, paint);
        Inner.Draw(available);
    }
}

/// <summary>Rules along the top and/or bottom edge of the space the element is drawn in.</summary>
internal sealed class Border : Wrapper
{
    public float Top, Bottom;
    public Color Color = "#000000";

    public override Space Measure(Size available) => Inner.Measure(available);

    public override void Draw(Size available)
    {
        Inner.Draw(available);
        if (Context.Canvas is not { } canvas) return;
        using var paint = new SKPaint { Color = Color.ToSkia(), Style = SKPaintStyle.Fill, IsAntialias = true };
        if (Top > 0) canvas.DrawRect(0, 0, available.Width, Top, paint);
        if (Bottom > 0) canvas.DrawRect(0, available.Height - Bottom, available.Width, Bottom, paint);
    }
}

/// <summary>A full-width horizontal rule.</summary>
internal sealed class Line : Element
{
    public float Thickness;
    public Color Color = "#000000";

    public override Space Measure(Size available) =>
        available.Height + Epsilon < Thickness ? Space.Wrap : Space.Full(available.Width, Thickness);

    public override void Draw(Size available)
    {
        using var paint = new SKPaint { Color = Color.ToSkia(), Style = SKPaintStyle.Fill, IsAntialias = true };
        Context.Canvas?.DrawRect(0, 0, available.Width, Thickness, paint);
    }
}

/// <summary>A raster image scaled to the available width (default) or height, keeping its aspect.</summary>
internal sealed class Image : Element
{
    private readonly SKImage _image;
    public bool FitHeight;

    public Image(byte[] data) => _image = SKImage.FromEncodedData(data)
        ?? throw new ArgumentException("Los datos no son una imagen válida.", nameof(data));

    private Size Scaled(Size a) => FitHeight
        ? new Size(a.Height * _image.Width / _image.Height, a.Height)
        : new Size(a.Width, a.Width * _image.Height / _image.Width);

    public override Space Measure(Size available)
    {
        var s = Scaled(available);
        return s.Width > available.Width + Epsilon || s.Height > available.Height + Epsilon
            ? Space.Wrap
            : Space.Full(s.Width, s.Height);
    }

    public override void Draw(Size available)
    {
        var s = Scaled(available);
        using var paint = new SKPaint { IsAntialias = true };
        Context.Canvas?.DrawImage(_image, new SKRect(0, 0, s.Width, s.Height),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
    }
}
