// Stand-in for QuestPDF (not served here): Column, Row and Table layout.
namespace QuestPDF.Elements;

/// <summary>Items stacked top to bottom at the column's full width, split between items across pages.</summary>
internal sealed class Column : Element
{
    public readonly List<Container> Items = new();
    public float Spacing;
    private int _first;

    /// <summary>
    /// Walks the items from the first undrawn one; <paramref name="place"/> gets each item that fits.
    /// Extend items share the height left on a fixed page unless <paramref name="natural"/> asks for the content height.
    /// </summary>
    private Space Walk(Size a, Action<Container, float, Size>? place, bool natural = false)
    {
        float y = 0, width = 0, fill = 0;
        bool any = false;
        int extends = Items.Skip(_first).Count(i => i.Extends);
        if (extends > 0 && !Context.Continuous && place is not null)
        {
            var content = Walk(a, null, natural: true);
            if (content.Kind == SpaceKind.Full)
                fill = Math.Max(0, a.Height - content.Height) / extends;
        }

        for (int i = _first; i < Items.Count; i++)
        {
            var item = Items[i];
            if (item.Extends) { y += fill; continue; }
            float gap = any ? Spacing : 0;
            var s = item.Measure(new Size(a.Width, a.Height - y - gap));
            if (s.Kind == SpaceKind.Empty) continue;
            if (s.Kind == SpaceKind.Wrap)
            {
                if (place is not null) _first = i;
                return any ? Space.Partial(width, y) : Space.Wrap;
            }

            y += gap;
            place?.Invoke(item, y, new Size(a.Width, s.Kind == SpaceKind.Partial ? a.Height - y : s.Height));
            y += s.Height;
            width = Math.Max(width, s.Width);
            any = true;
            if (s.Kind == SpaceKind.Partial)
            {
                if (place is not null) _first = i;
                return Space.Partial(width, y);
            }
        }

        if (place is not null) _first = 0;
        if (extends > 0 && !Context.Continuous && !natural) return Space.Full(width, a.Height);
        return any ? Space.Full(width, y) : Space.Empty;
    }

    public override Space Measure(Size available) => Walk(available, null);

    public override void Draw(Size available) =>
        Walk(available, (item, y, size) => Context.At(0, y, () => item.Draw(size)));
}

internal enum RowItemKind { Relative, Constant, Auto }

/// <summary>
/// Items side by side: constant items take their width, auto items their natural width, relative
/// items share the rest by weight; the row is as tall as its tallest item.
/// </summary>
internal sealed class Row : Element
{
    public readonly List<(RowItemKind Kind, float Size, Container Slot)> Items = new();
    private bool[] _done = Array.Empty<bool>();

    private float[]? Widths(Size a)
    {
        var widths = new float[Items.Count];
        float used = 0, weights = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var (kind, size, slot) = Items[i];
            if (kind == RowItemKind.Constant) widths[i] = size;
            else if (kind == RowItemKind.Auto)
            {
                var s = slot.Measure(new Size(Math.Max(0, a.Width - used), a.Height));
                widths[i] = s.Kind == SpaceKind.Wrap ? 0 : s.Width;
            }
            else weights += size;
            used += widths[i];
        }

        if (used > a.Width + Epsilon) return null;
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Relative && weights > 0)
                widths[i] = (a.Width - used) * Items[i].Size / weights;
        return widths;
    }

    public override Space Measure(Size available)
    {
        if (_done.Length != Items.Count) _done = new bool[Items.Count];
        var widths = Widths(available);
        if (widths is null) return Space.Wrap;
        float height = 0;
        bool partial = false;
        for (int i = 0; i < Items.Count; i++)
        {
            if (_done[i]) continue;
            var s = Items[i].Slot.Measure(new Size(widths[i], available.Height));
            if (s.Kind == SpaceKind.Wrap) return Space.Wrap;
            partial |= s.Kind == SpaceKind.Partial;
            height = Math.Max(height, s.Height);
        }

        float width = Items.Any(i => i.Kind == RowItemKind.Relative) ? available.Width : widths.Sum();
        return new Space(width, height, partial ? SpaceKind.Partial : SpaceKind.Full);
    }

    public override void Draw(Size available)
    {
        var row = Measure(available);
        if (row.Kind == SpaceKind.Wrap) return;
        var widths = Widths(available)!;
        float x = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var slot = Items[i].Slot;
            var size = new Size(widths[i], row.Kind == SpaceKind.Partial ? available.Height : row.Height);
            if (!_done[i])
            {
                _done[i] = slot.Measure(size).Fits;
                Context.At(x, 0, () => slot.Draw(size));
            }
            x += widths[i];
        }

        if (_done.All(d => d)) Array.Clear(_done);
    }
}

/// <summary>Cells fill the columns left to right, row after row; rows split between pages, never inside.</summary>
internal sealed class Table : Element
{
    public readonly List<(bool Constant, float Size)> Columns = new();
    public readonly List<Container> Cells = new();
    private int _firstRow;

    private int RowCount => Columns.Count == 0 ? 0 : (Cells.Count + Columns.Count - 1) / Columns.Count;

    private float[]? Widths(float width)
    {
        float constant = Columns.Where(c => c.Constant).Sum(c => c.Size);
        float weights = Columns.Where(c => !c.Constant).Sum(c => c.Size);
        if (constant > width + Epsilon) return null;
        return Columns.Select(c => c.Constant ? c.Size : weights > 0 ? (width - constant) * c.Size / weights : 0).ToArray();
    }

    /// <summary>Height of a row when every cell fits whole in <paramref name="height"/>, else null.</summary>
    private float? RowHeight(int row, float[] widths, float height)
    {
        float h = 0;
        for (int c = 0; c < Columns.Count && row * Columns.Count + c < Cells.Count; c++)
        {
            var s = Cells[row * Columns.Count + c].Measure(new Size(widths[c], height));
            // In this stub a row waits whole for the next page when any cell does not fit whole;
            // QuestPDF's table lets a cell's content continue onto the next page.
            if (!s.Fits) return null;
            h = Math.Max(h, s.Height);
        }
        return h;
    }

    private Space Walk(Size a, bool draw)
    {
        if (RowCount == 0) return Space.Empty;
        var widths = Widths(a.Width);
        if (widths is null) return Space.Wrap;
        float y = 0;
        int row = _firstRow;
        for (; row < RowCount; row++)
        {
            if (RowHeight(row, widths, a.Height - y) is not { } h) break;
            if (draw)
            {
                float x = 0;
                for (int c = 0; c < Columns.Count && row * Columns.Count + c < Cells.Count; c++)
                {
                    var cell = Cells[row * Columns.Count + c];
                    var size = new Size(widths[c], h);
                    Context.At(x, y, () => cell.Draw(size));
                    x += widths[c];
                }
            }
            y += h;
        }

        float width = Columns.Any(c => !c.Constant) ? a.Width : widths.Sum();
        var result = row == _firstRow ? Space.Wrap : row == RowCount ? Space.Full(width, y) : Space.Partial(width, y);
        if (draw) _firstRow = row == RowCount ? 0 : row;
        return result;
    }

    public override Space Measure(Size available) => Walk(available, false);
    public override void Draw(Size available) => Walk(available, true);
}
