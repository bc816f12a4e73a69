using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valvatra.Pos.Agent.PriroNorBridge.Operations;

// Enmascarado de números de tarjeta para todo texto que sale del bridge.
internal static class CardMasking
{
    /// <summary>
    /// Runs of 13 to 19 digits not touching other digits; a 20-digit run is left intact.
    /// </summary>
    private static readonly Regex PanLike =
        new(@"(?<!\d)\d{13,19}(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Deja a la vista solo los cuatro últimos caracteres; un valor con cuatro dígitos o menos
    // pasa tal cual.
    public static string? MaskPan(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value;

        var trimmed = value.Trim();
        var digits = trimmed.Count(char.IsDigit);
        // Counts digits but replaces by characters: "4111 1111 1111 1111" becomes
        // "XXXXXXXXXXXXXXX1111", spaces masked too.
        if (digits <= 4)
            return trimmed;

        var lastFour = trimmed.Length >= 4 ? trimmed.Substring(trimmed.Length - 4) : trimmed;
        return new string('X', trimmed.Length - lastFour.Length) + lastFour;
    }

    // Los seis primeros dígitos del PAN (el BIN), tomados sobre el número entero antes de
    // enmascararlo; null si no los hay.
    public static string? ExtractBin(string? pan)
    {
        if (string.IsNullOrWhiteSpace(pan))
            return null;

        var trimmed = pan.Trim();
        // Needs the first six characters to all be digits; "411111XXXX" yields "411111",
        // "4111-11..." yields null.
        if (trimmed.Length < 6)
            return null;

        for (var index = 0; index < 6; index++)
        {
            if (trimmed[index] < '0' || trimmed[index] > '9')
                return null;
        }

        return trimmed.Substring(0, 6);
    }

    // Mensaje armado como texto: si trae un número suelto con forma de PAN, se tapa también.
    public static string MaskFrame(string frame)
        => frame == null ? frame! : PanLike.Replace(frame, match =>
        {
            var value = match.Value;
            // Example: "4111111111111111" becomes "XXXXXXXXXXXX1111".
            return new string('X', value.Length - 4) + value.Substring(value.Length - 4);
        });

    // Lo que el componente de Prironor devuelve como error puede traer el PAN entero adentro.
    // El diario no recibe el número: recibe el mismo mensaje con él tapado.
    public static string MaskFrame(string? frame, string? pan)
    {
        if (!string.IsNullOrEmpty(frame) && !string.IsNullOrWhiteSpace(pan))
        {
            var trimmedPan = pan.Trim();
            var digits = trimmedPan.Count(char.IsDigit);
            // Replaces the exact PAN first, so a number with separators, which the digit pattern
            // would miss, is also hidden; the pattern pass then follows anyway.
            if (digits > 4 && trimmedPan.Length >= 12)
                frame = frame.Replace(trimmedPan, MaskPan(trimmedPan));
        }
        return MaskFrame(frame)!;
    }
}

// Lo rechazado o lo caído. Lleva el código de error con que el servidor responde por JSON-RPC.
internal sealed class BridgeException : Exception
{
    public BridgeException(int code, string message, Exception? inner = null)
        : base(message, inner) => Code = code;

    public int Code { get; }
}
