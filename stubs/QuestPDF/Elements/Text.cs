// Stand-in for QuestPDF (not served here): a text block of styled spans, word-wrapped within the
// available width (words longer than a line break between characters), split between lines across
// pages. Page-number spans are filled in from the page being drawn.
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal enum PageNumberKind { None, Current, Total }

internal sealed class TextSpan
{
    public string Text = string.Empty;
    public PageNumberKind PageNumber;
    public TextStyle Style = TextStyle.Empty;
}

internal sealed partial class TextBlock : Element
{
    public readonly List<TextSpan> Spans = new();
    public TextStyle DefaultStyle = TextStyle.Empty;
    /// <summary>Where each line sits in the width: 0 left, 0.5 centre, 1 right.</summary>
    public float Align;
    private int _firstLine;
    private float _cachedWidth = -1;
    private List<TextLine>? _cachedLines;

    private sealed class Font
    {
        public required SKFont Sk;
        public required SKColor Color;
        public bool Strike;
        public float Spacing, Ascent, Height;

        public float Measure(string text) => Sk.MeasureText(text) + Spacing * text.Length;
    }

    private sealed record Run(string Text, Font Font, float Width);

    private sealed class TextLine
    {
        public readonly List<Run> Runs = new();
        public float Width, Ascent, Height;

        public void Add(string text, Font font)
        {
            float w = font.Measure(text);
            if (Runs.Count > 0 && Runs[^1].Font == font)
                Runs[^1] = Runs[^1] with { Text = Runs[^1].Text + text, Width = Runs[^1].Width + w };
            else
                Runs.Add(new Run(text, font, w));
            Width += w;
            Ascent = Math.Max(Ascent, font.Ascent);
            Height = Math.Max(Height, font.Height);
        }

        public void TrimEnd()
        {
            if (Runs.Count == 0) return;
            var last = Runs[^1];
            var trimmed = last.Text.TrimEnd();
            float w = last.Font.Measure(trimmed);
            Width -= last.Width - w;
            Runs[^1] = last with { Text = trimmed, Width = w };
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Tokens();

    private Font Resolve(TextSpan span)
    {
        var style = span.Style.Over(DefaultStyle).Over(Context.PageStyle).Over(TextStyle.Defaults);
        int weight = style.Weight ?? 400;
        bool italic = style.Italic ?? false;
        var typeface = FontManager.Resolve(style.Family, weight, italic);
        float size = style.Size ?? 12;
        var sk = new SKFont(typeface, size)
        {
            Edging = SKFontEdging.Antialias,
            Subpixel = true,
            // No oblique or heavier face registered: slant or embolden the one there is.
            SkewX = italic && typeface.FontSlant == SKFontStyleSlant.Upright ? -0.2f : 0,
            Embolden = weight >= 600 && typeface.FontWeight < 600
        };
        var metrics = sk.Metrics;
        float natural = metrics.Descent - metrics.Ascent;
        float height = natural * (style.LineHeight ?? 1);
        return new Font
        {
            Sk = sk,
            Color = (style.Color ?? (Color)"#000000").ToSkia(),
            Strike = style.Strike ?? false,
            Spacing = (style.LetterSpacing ?? 0) * size,
            Ascent = -metrics.Ascent + (height - natural) / 2,
            Height = height
        };
    }

    private string SpanText(TextSpan span) => span.PageNumber switch
    {
        PageNumberKind.Current => Context.PageNumber.ToString(),
        PageNumberKind.Total => Context.TotalPages > 0 ? Context.TotalPages.ToString() : Context.PageNumber.ToString(),
        _ => span.Text
    };

    /// <summary>The lines at <paramref name="width"/>; null when a single character is wider than that.</summary>
    private List<TextLine>? Lines(float width)
    {
        bool numbered = Spans.Any(s => s.PageNumber != PageNumberKind.None);
        if (!numbered && _cachedLines is not null && Math.Abs(_cachedWidth - width) < Epsilon)
            return _cachedLines;

        var lines = new List<TextLine>();
        var line = new TextLine();
        bool wrapped = false;
        foreach (var span in Spans)
        {
            var font = Resolve(span);
            foreach (Match token in Tokens().Matches(SpanText(span)))
            {
                var text = token.Value;
                if (text == "\n")
                {
                    if (line.Runs.Count == 0) line.Add(string.Empty, font);
                    line.TrimEnd(); lines.Add(line); line = new TextLine(); wrapped = false;
                }
                else if (char.IsWhiteSpace(text[0]))
                {
                    if (!(wrapped && line.Runs.Count == 0)) line.Add(text, font);
                }
                else
                {
                    if (line.Width + font.Measure(text) > width + Epsilon && line.Runs.Any(r => r.Text.Trim().Length > 0))
                    {
                        line.TrimEnd(); lines.Add(line); line = new TextLine(); wrapped = true;
                    }
                    if (line.Runs.Count > 0 && line.Width + font.Measure(text) > width + Epsilon)
                        line.TrimEnd();

                    // A word longer than the line is broken between characters.
                    while (line.Width + font.Measure(text) > width + Epsilon)
                    {
                        int n = 0;
                        while (n < text.Length && line.Width + font.Measure(text[..(n + 1)]) <= width + Epsilon) n++;
                        if (n == 0)
                        {
                            if (line.Width <= Epsilon) return null;
                            lines.Add(line); line = new TextLine(); wrapped = true;
                            continue;
                        }
                        line.Add(text[..n], font);
                        lines.Add(line); line = new TextLine(); wrapped = true;
                        text = text[n..];
                    }
                    if (text.Length > 0) line.Add(text, font);
                }
            }
        }

        line.TrimEnd();
        if (line.Runs.Any(r => r.Text.Length > 0)) lines.Add(line);

        if (!numbered) { _cachedWidth = width; _cachedLines = lines; }
        return lines;
    }

    private Space Walk(Size a, bool draw)
    {
        var lines = Lines(a.Width);
        if (lines is null) return Space.Wrap;
        if (lines.Count == 0) return Space.Empty;

        float y = 0, width = 0;
        int i = _firstLine;
        for (; i < lines.Count && y + lines[i].Height <= a.Height + Epsilon; i++)
        {
            if (draw) DrawLine(lines[i], (a.Width - lines[i].Width) * Align, y);
            y += lines[i].Height;
            width = Math.Max(width, lines[i].Width);
        }

        if (i == _firstLine) return Space.Wrap;
        var result = new Space(Align > 0 ? a.Width : width, y, i == lines.Count ? SpaceKind.Full : SpaceKind.Partial);
        if (draw) _firstLine = i == lines.Count ? 0 : i;
        return result;
    }

    private void DrawLine(TextLine line, float x, float top)
    {
        if (Context.Canvas is not { } canvas) return;
        float baseline = top + line.Ascent;
        foreach (var run in line.Runs)
        {
            using var paint = new SKPaint { Color = run.Font.Color, IsAntialias = true };
            if (run.Font.Spacing == 0)
                canvas.DrawText(run.Text, x, baseline, SKTextAlign.Left, run.Font.Sk, paint);
            else
            {
                float cx = x;
                foreach (var ch in run.Text)
                {
                    var s = ch.ToString();
                    canvas.DrawText(s, cx, baseline, SKTextAlign.Left, run.Font.Sk, paint);
                    cx += run.Font.Measure(s);
                }
            }

            if (run.Font.Strike)
            {
                float size = run.Font.Sk.Size;
                // The strike sits at a fixed 0.3 of the font size and is 1/16 of it thick (never
                // under 0.5). QuestPDF takes both from the font's strikeout metrics.
                canvas.DrawRect(x, baseline - size * 0.3f, run.Width, Math.Max(0.5f, size / 16), paint);
            }
            x += run.Width;
        }
    }

    public override Space Measure(Size available) => Walk(available, false);
    public override void Draw(Size available) => Walk(available, true);
}
