// Stand-in for QuestPDF (not served here): the fluent descriptors 001 uses. Descriptors are live
// references to the elements they describe, so a descriptor kept and styled later still counts.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>One page set: size, margins, default text style, and the header/content/footer slots.</summary>
public sealed class PageDescriptor
{
    internal float Width = PageSizes.A4.Width, Height = PageSizes.A4.Height;
    internal bool Continuous;
    internal float MarginLeft, MarginTop, MarginRight, MarginBottom;
    internal TextStyle Style = TextStyle.Empty;
    internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize size)
    {
        Width = size.Width;
        Height = size.Height;
        Continuous = false;
    }

    /// <summary>Fixed width; the height follows the content (one page).</summary>
    public void ContinuousSize(float width, Unit unit = Unit.Point)
    {
        Width = width.ToPoints(unit);
        Continuous = true;
    }

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginHorizontal(value, unit);
        MarginVertical(value, unit);
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point) => MarginLeft = MarginRight = value.ToPoints(unit);
    public void MarginVertical(float value, Unit unit = Unit.Point) => MarginTop = MarginBottom = value.ToPoints(unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Empty);

    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Column.Spacing = value.ToPoints(unit);

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    private IContainer Add(RowItemKind kind, float size)
    {
        var slot = new Container();
        Row.Items.Add((kind, size, slot));
        return slot;
    }

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RowItemKind.Constant, size.ToPoints(unit));
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
}

public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table));

    public IContainer Cell()
    {
        var cell = new Container();
        Table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table _table;
    internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

    public void ConstantColumn(float width, Unit unit = Unit.Point) => _table.Columns.Add((true, width.ToPoints(unit)));
    public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
}

/// <summary>Builds a text block out of spans.</summary>
public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.DefaultStyle = handler(TextStyle.Empty);
    public void AlignLeft() => Block.Align = 0;
    public void AlignCenter() => Block.Align = 0.5f;
    public void AlignRight() => Block.Align = 1;

    private TextSpan Add(string? text, PageNumberKind kind)
    {
        var span = new TextSpan { Text = text ?? string.Empty, PageNumber = kind };
        Block.Spans.Add(span);
        return span;
    }

    public TextSpanDescriptor Span(string? text) => new(Add(text, PageNumberKind.None));
    public TextPageNumberDescriptor CurrentPageNumber() => new(Add(null, PageNumberKind.Current));
    public TextPageNumberDescriptor TotalPages() => new(Add(null, PageNumberKind.Total));
}

/// <summary>Styles one span; the style extensions return the same descriptor.</summary>
public class TextSpanDescriptor
{
    internal readonly TextSpan TextSpan;
    internal TextSpanDescriptor(TextSpan span) => TextSpan = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(TextSpan span) : base(span) { }
}

public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(TextSpan span) : base(span) { }
}

public sealed class LineDescriptor
{
    private readonly Line _line;
    internal LineDescriptor(Line line) => _line = line;

    public LineDescriptor LineColor(Color color)
    {
        _line.Color = color;
        return this;
    }
}

public sealed class ImageDescriptor
{
    private readonly Elements.Image _image;
    internal ImageDescriptor(Elements.Image image) => _image = image;

    public ImageDescriptor FitWidth()
    {
        _image.FitHeight = false;
        return this;
    }

    public ImageDescriptor FitHeight()
    {
        _image.FitHeight = true;
        return this;
    }
}
