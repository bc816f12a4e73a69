/*
 * Defines the constants of PriroNor 1.7.1 serial frames and small helpers to build and read them.
 * The constants cover STX/ETX/FS framing, transport headers, transaction codes, and numbered
 * request and response fields. Lengths are packed as two decimal digits per character, amounts
 * travel as integer cents, and the LRC is an XOR over a byte range of the frame. DecodeLength and
 * DecodeAmount invert EncodeLength and EncodeAmount. Sanitize turns control characters into spaces
 * so a frame stays printable, and no method keeps state between calls.
 */
using System.Text;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.V171;

/// <summary>
/// Codigo, constantes y algoritmos verificables del protocolo PriroNor Peru Serial 1.7.1.
/// No modifica ni lee token/matriz/llave DUKPT. Solo estandariza formato de trama.
/// </summary>
public static class PriroNor171Protocol
{
    public const char Stx = '\x02';
    public const char Etx = '\x03';
    public const char Fs = '\x1C';
    public const string TransportHeaderRegister = "6000018000";
    public const string TransportHeaderTerminal = "6000000000";
    public const string Version = "1";
    public const string FixedIndicator = "0";
    public const string RequestTransactionCode = "G7";
    public const string ResponseTransactionCode = "20";
    public const int HeaderLength = 17;
    public const string ApprovedCode = "00";
    public const string NoResultCode = "NR";

    public static class BatchFlag
    {
        public const string Transaction = "00";
        public const string Close = "01";
    }

    public static class Indicator
    {
        public const int Request = 0;
        public const int Response = 1;
        public const int End = 2;
    }

    /// <summary>
    /// Field numbers 40 to 58 run consecutively, and RequestFieldLengths lists one width per field
    /// in the same order, so field 40 + i has width RequestFieldLengths[i] (Reference 6,
    /// TerminalNumber 8, BatchCloseFlag 2).
    /// </summary>
    public static class RequestField
    {
        public const int Reference = 40;
        public const int CreditType = 41;
        public const int Instalments = 42;
        public const int TaxableBase = 43;
        public const int Iva = 44;
        public const int Service = 45;
        public const int Tip = 46;
        public const int Tax = 47;
        public const int TerminalNumber = 48;
        public const int Other1 = 49;
        public const int Other2 = 50;
        public const int Other3 = 51;
        public const int Other4 = 52;
        public const int Additional1 = 53;
        public const int Additional2 = 54;
        public const int ZeroBase = 55;
        public const int WalletType = 56;
        public const int TransactionType = 57;
        public const int BatchCloseFlag = 58;
    }

    public static class ResponseField
    {
        public const int CardHolder = 70;
        public const int AuthorizationNumber = 71;
        public const int IssuerName = 72;
        public const int Reference = 73;
        public const int AcquirerCode = 74;
        public const int AcquirerName = 75;
        public const int CardNumber = 76;
        public const int Batch = 77;
        public const int TerminalCode = 78;
        public const int MerchantCode = 79;
        public const int Date = 80;
        public const int Time = 81;
        public const int ResultCode = 82;
        public const int AdditionalData = 83;
        public const int Fixed = 84;
        public const int CalculatedIva = 85;
        public const int DeferredInstalmentType = 86;
        public const int ReadMode = 87;
        public const int CardType = 88;
    }

    /// <summary>
    /// Each code is two characters to fill the two-wide CreditType field; None is two spaces rather
    /// than an empty string, so the width is kept.
    /// </summary>
    public static class CreditType
    {
        public const string None = "  ";
        public const string Current = "00";
        public const string DeferredCurrent = "01";
        public const string DeferredWithInterest = "02";
        public const string DeferredNoInterest = "03";
        public const string DeferredWithInterestGrace = "04";
        public const string DeferredNoInterestGrace = "05";
    }

    public static class TransactionType
    {
        public const string Current = "00";
        public const string Deferred = "01";
    }

    /// <summary>
    /// Longitudes de campo de indicador 0 (solicitud).
    /// </summary>
    public static readonly int[] RequestFieldLengths =
    [
        6,
        2,
        2,
        12,
        12,
        12,
        12,
        12,
        8,
        6,
        6,
        6,
        6,
        6,
        6,
        12,
        2,
        2,
        2
    ];

    /// <summary>
    /// Codepage para recibir el payload de datos (indicador 1).
    /// </summary>
    public static readonly Encoding ReceiveEncoding = Encoding.Latin1;

    public static string EncodeLength(int length)
    {
        // Two packed characters carry at most four decimal digits; outside 0..9999 the result is
        // null, which callers must handle.
        if (length < 0 || length > 9999)
        {
            return null;
        }

        // Lengths up to 99 leave hundreds at 0, so the first character is NUL.
        var hundreds = 0;
        if (length > 99)
        {
            hundreds = length / 100;
            length -= hundreds * 100;
        }

        // Each part's decimal text is parsed as hexadecimal, so its digits become the hex digits
        // of one character: 123 splits into 1 and 23, giving '\x01' and '\x23' ('#').
        return string.Concat(
            (char)Convert.ToInt32(hundreds.ToString(System.Globalization.CultureInfo.InvariantCulture), 16),
            (char)Convert.ToInt32(length.ToString(System.Globalization.CultureInfo.InvariantCulture), 16));
    }

    public static int DecodeLength(char hundreds, char units)
    {
        // Each character code is written in hex and read back as decimal, so '\x01','#' gives
        // 1*100 + 23 = 123. A code with a hex digit A to F, such as '\x1C', makes Convert.ToInt32
        // throw FormatException.
        return
            Convert.ToInt32(((int)hundreds).ToString("X", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture) * 100 +
            Convert.ToInt32(((int)units).ToString("X", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// LRC: OR exclusivo del conjunto de bytes desde tamanio inclusivo hasta fin inclusivo.
    /// El resultado NO debe convertirse en caracteres ASCII visibles (puede ser control/DEL).
    /// </summary>
    public static byte ComputeLrc(string frame, int start, int end, Encoding encoding = null)
    {
        // start and end index the encoded bytes, not the string; with ASCII or Latin1 each
        // character is one byte, so both agree.
        var encode = encoding ?? Encoding.ASCII;
        var bytes = encode.GetBytes(frame);
        byte lrc = 0;
        // The loop stops at the last byte even when end lies past it, and the result is 0 when
        // start is greater than end.
        for (var i = start; i <= end && i < bytes.Length; i++)
        {
            lrc ^= bytes[i];
        }

        return lrc;
    }

    /// <summary>
    /// Convierte un monto a centavos sin decimales (12.34 -> "1234"); montos negativos devuelven "0".
    /// </summary>
    public static string EncodeAmount(decimal amount)
    {
        // Casting to long truncates toward zero, so 12.345 becomes 1234; an amount beyond the long
        // range throws OverflowException on the cast.
        var minorUnits = (long)(amount * 100m);
        return minorUnits < 0
            ? "0"
            : minorUnits.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null, blank or non-integer field decodes to 0 rather than throwing; "1234" gives 12.34 and
    /// "-50" gives -0.50, since NumberStyles.Integer accepts a leading sign.
    /// </summary>
    public static decimal DecodeAmount(string field)
    {
        var trimmed = field?.Trim();
        return !string.IsNullOrEmpty(trimmed) && long.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cents)
            ? cents / 100m
            : 0m;
    }

    /// <summary>
    /// Reemplaza caracteres de control internos, conservando solo imprimibles y espacios.
    /// </summary>
    public static string Sanitize(string frame)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(frame))
        {
            return frame;
        }

        var builder = new StringBuilder(frame.Length);
        foreach (var symbol in frame)
        {
            // Only characters below space are replaced, except tab, LF and CR; STX, ETX and FS
            // become spaces, while DEL and everything above it pass through. The output keeps the
            // input length, so positions still match the raw frame.
            builder.Append(symbol >= ' ' || symbol is '\t' or '\n' or '\r' ? symbol : ' ');
        }

        return builder.ToString();
    }
}
