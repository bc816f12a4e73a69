// Stand-in for QuestPDF (not served here): settings, colours and page sizes that 001 names.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>Library-wide settings; the licence is recorded and has no effect on output.</summary>
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public static readonly Color Black = "#000000";
    }

    /// <summary>A page size, kept in points.</summary>
    public sealed class PageSize
    {
        public PageSize(float width, float height, Unit unit = Unit.Point)
        {
            Width = width.ToPoints(unit);
            Height = height.ToPoints(unit);
        }

        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(210, 297, Unit.Millimetre);
    }
}
