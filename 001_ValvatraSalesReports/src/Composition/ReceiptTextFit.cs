namespace Valvatra.Sales.Reports.Composition;

/// <summary>
/// Ajuste de texto a líneas únicas de ancho fijo para recibos, a partir del ancho útil en
/// milímetros y del tamaño de fuente en puntos de una fuente monoespaciada.
/// </summary>
public static class ReceiptTextFit
{
    // Milímetros por punto tipográfico (1/72 in).
    private const double MmPerPoint = 25.4 / 72;

    // Avance por carácter de la fuente monoespaciada, en em.
    private const double MonoAdvanceEm = 0.60205078125;

    // Carácter de reserva que se descuenta de cada línea.
    private const int SafetyChars = 1;
    private const char EllipsisChar = '…';

    /// <summary>
    /// Caracteres máximos por línea para un área útil de <paramref name="contentWidthMm"/> a una
    /// fuente de <paramref name="fontSize"/> pt, descontado el carácter de reserva (mínimo 1).
    /// </summary>
    public static int CharsPerLine(float contentWidthMm, float fontSize)
    {
        // Zero or negative width or font size returns 1 instead of dividing by zero or producing a
        // negative count.
        if (contentWidthMm <= 0 || fontSize <= 0) return 1;
        // At 8 pt one character is 8 × 0.60205078125 × 25.4/72 ≈ 1.699 mm, so 72 mm gives
        // floor(42.37) − 1 = 41 characters.
        var charWidthMm = fontSize * MonoAdvanceEm * MmPerPoint;
        var raw = (int)Math.Floor(contentWidthMm / charWidthMm) - SafetyChars;
        return Math.Max(1, raw);
    }

    /// <summary>
    /// Devuelve <paramref name="text"/> en una sola línea que cabe en el ancho de
    /// <paramref name="contentWidthMm"/>, truncando con "…" si no cabe.
    /// Los espacios en blanco seguidos se colapsan a un espacio. <c>text</c> nulo o solo espacios devuelve
    /// <see cref="string.Empty"/>.
    /// </summary>
    public static string ToSingleLine(string? text, float contentWidthMm, float fontSize)
    {
        // Null and whitespace-only text return early, so Collapse never receives null.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var collapsed = Collapse(text);
        var max = CharsPerLine(contentWidthMm, fontSize);
        if (collapsed.Length <= max) return collapsed;
        // When only one character fits, the ellipsis alone stands for the whole text.
        if (max <= 1) return EllipsisChar.ToString();

        // Keeps max − 1 characters and trims trailing spaces before the ellipsis, so the result
        // never exceeds max. For example, max 5 turns "abc de fgh" into "abc…".
        return string.Concat(collapsed.AsSpan(0, max - 1).TrimEnd(), EllipsisChar.ToString().AsSpan());
    }

    private static string Collapse(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var lastWasSpace = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // Checking sb.Length drops leading whitespace, and tabs and newlines become a
                // single space.
                if (!lastWasSpace && sb.Length > 0) sb.Append(' ');
                lastWasSpace = true;
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }
        // Removes the one space left by trailing whitespace.
        return sb.ToString().TrimEnd();
    }
}
