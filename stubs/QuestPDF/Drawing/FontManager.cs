// Stand-in for QuestPDF (not served here): font registration and the layout exception 001 catches.
using SkiaSharp;

namespace QuestPDF.Drawing
{
    /// <summary>
    /// Registered TTF fonts, looked up by the family name inside the file. A family that was never
    /// registered falls back to the first registered one, so output does not depend on system fonts.
    /// </summary>
    public static class FontManager
    {
        private static readonly List<SKTypeface> Registered = new();

        public static void RegisterFont(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var typeface = SKTypeface.FromData(SKData.CreateCopy(buffer.ToArray()))
                ?? throw new ArgumentException("El flujo no contiene una fuente válida.", nameof(stream));
            lock (Registered) Registered.Add(typeface);
        }

        /// <summary>
        /// Nearest registered weight (ties go heavier, so semi-bold takes bold) in the wanted slant
        /// when there is one.
        /// </summary>
        internal static SKTypeface Resolve(string? family, int weight, bool italic)
        {
            lock (Registered)
            {
                var candidates = Registered.Where(t => string.Equals(t.FamilyName, family, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0 && Registered.Count > 0)
                    candidates = Registered.Where(t => t.FamilyName == Registered[0].FamilyName).ToList();
                if (candidates.Count == 0)
                    return SKTypeface.Default;

                return candidates
                    .OrderBy(t => (t.FontSlant != SKFontStyleSlant.Upright) == italic ? 0 : 1)
                    .ThenBy(t => Math.Abs(t.FontWeight - weight))
                    .ThenByDescending(t => t.FontWeight)
                    .First();
            }
        }
    }
}

namespace QuestPDF.Drawing.Exceptions
{
    /// <summary>Thrown when an element cannot be placed even on an empty page.</summary>
    public sealed class DocumentLayoutException : Exception
    {
        public DocumentLayoutException(string message) : base(message) { }
    }
}
