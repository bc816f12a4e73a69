/*
 * Builds the ASCII request frames for charges, voids and batch closes. Each public method fills a
 * FrameValues and passes it to Build, which also returns a readable summary made by Describe.
 * Build lays out nineteen fields with IDs 40 to 58, gives each its ID and encoded length, joins
 * them with FS and closes them with ETX. It then wraps that body in STX, a declared length and a
 * fixed header, and appends an LRC character.
 */
using System.Globalization;
using System.Text;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.V171;

/// <summary>
/// Arma las tramas ASCII del lote PRIRONOR 1.71.
/// </summary>
public sealed class PriroNor171FrameBuilder
{
    internal sealed class FrameValues
    {
        public string Reference { get; init; } = string.Empty;
        public string CreditType { get; init; } = "00";
        public int Instalments { get; init; }
        public decimal TaxableBase { get; init; }
        public decimal Iva { get; init; }
        public decimal ZeroBase { get; init; }
        public string TransactionType { get; init; } = "00";
        public string BatchCloseFlag { get; init; } = "00";
    }

    public string BuildCharge(ChargeRequest request, out string transactionType, out string summary)
    {
        // A null instalment count counts as zero, which gives a current charge with transaction
        // type 00. A positive count gives type 01, with credit type 02 when interest applies and
        // 03 otherwise.
        var instalments = request.DeferredInstallments ?? 0;
        var deferred = instalments > 0;
        transactionType = deferred ? "01" : "00";

        var credit = deferred
            ? request.HasInterest ? "02" : "03"
            : "00";

        return Build(new FrameValues
        {
            Reference = string.Empty,
            CreditType = credit,
            Instalments = instalments,
            TaxableBase = request.TaxableBase,
            Iva = request.Tax,
            ZeroBase = request.ZeroBase,
            TransactionType = transactionType,
            BatchCloseFlag = "00"
        }, out summary);
    }

    public string BuildVoid(string referenceNumber, out string summary)
    {
        // A void sends only the normalized reference, so credit type, instalments and every amount
        // keep their defaults.
        return Build(new FrameValues
        {
            Reference = NormalizeReference(referenceNumber),
            TransactionType = "00",
            BatchCloseFlag = "00"
        }, out summary);
    }

    public string BuildBatchClose(out string summary)
    {
        // Only the batch-close flag in ID 58 changes, to 01; the reference is empty and every
        // amount is zero.
        return Build(new FrameValues
        {
            Reference = string.Empty,
            TransactionType = "00",
            BatchCloseFlag = "01"
        }, out summary);
    }

    /// <summary>
    /// Pads on the left with zeros to eight characters and keeps the last six, so "1234" becomes
    /// "001234" and "123456789" becomes "456789". A null reference gives "000000".
    /// </summary>
    internal static string NormalizeReference(string reference)
    {
        var padded = (reference ?? string.Empty).PadLeft(8, '0');
        return padded[^6..];
    }

    /// <summary>
    /// Amounts use the same encoding as the frame fields, and any credit code other than 02 or 03
    /// is shown as current.
    /// </summary>
    internal static string Describe(FrameValues values)
    {
        static string Cents(decimal amount) => PriroNor171Protocol.EncodeAmount(amount);
        static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

        var creditType = values.CreditType switch
        {
            "02" => "DiferidoConIntereses",
            "03" => "DiferidoSinIntereses",
            _ => "Corriente"
        };

        return "MSJ--;" +
            $"REF:{values.Reference};" +
            $"TCR:{creditType};" +
            $"CUO:{N(values.Instalments)};" +
            $"TRM:;" +
            $" T0:{Cents(values.ZeroBase)};" +
            $" TI: {Cents(values.TaxableBase)};" +
            $" IVA: {Cents(values.Iva)};" +
            " SRV: 0;" +
            " PRP: 0;" +
            " TWA: 00;" +
            $" TT: {values.TransactionType}";
    }

    private static string Build(FrameValues values, out string summary)
    {
        summary = Describe(values);

        // Keeps the last two characters of "00" followed by the count, so 3 becomes "03" and 12
        // stays "12".
        var monthsPrefix = "00" + values.Instalments.ToString(CultureInfo.InvariantCulture);
        monthsPrefix = monthsPrefix[^2..];

        // A field's position sets its ID (40 plus the index) and the RequestFieldLengths entry
        // that limits it, so reordering or removing entries shifts both.
        string[] fields = {
            values.Reference,                              // ID 40
            values.CreditType,                             // ID 41
            monthsPrefix,                                  // ID 42
            PriroNor171Protocol.EncodeAmount(values.TaxableBase), // ID 43
            PriroNor171Protocol.EncodeAmount(values.Iva),  // ID 44
            PriroNor171Protocol.EncodeAmount(0),           // ID 45
            PriroNor171Protocol.EncodeAmount(0),           // ID 46
            PriroNor171Protocol.EncodeAmount(0),           // ID 47
            string.Empty,                                  // ID 48
            PriroNor171Protocol.EncodeAmount(0),           // ID 49
            PriroNor171Protocol.EncodeAmount(0),           // ID 50
            PriroNor171Protocol.EncodeAmount(0),           // ID 51
            PriroNor171Protocol.EncodeAmount(0),           // ID 52
            PriroNor171Protocol.EncodeAmount(0),           // ID 53
            PriroNor171Protocol.EncodeAmount(0),           // ID 54
            PriroNor171Protocol.EncodeAmount(values.ZeroBase), // ID 55
            "00",                                          // ID 56
            values.TransactionType,                        // ID 57
            values.BatchCloseFlag                          // ID 58
        };

        var body = new StringBuilder();
        for (var index = 0; index < fields.Length; index++)
        {
            // El protocolo fija la longitud de cada campo y recorta los datos
            // que la exceden. Un valor inesperado nunca debe dañar la trama.
            var value = fields[index] ?? string.Empty;
            var usableLength = Math.Min(PriroNor171Protocol.RequestFieldLengths[index], value.Length);
            body.Append((40 + index).ToString(CultureInfo.InvariantCulture));
            var length = PriroNor171Protocol.EncodeLength(usableLength);
            // EncodeLength returns null for a length it cannot represent, and the build then stops
            // with an exception instead of writing that field.
            body.Append(length ?? throw new InvalidOperationException($"Longitud de campo fuera de rango ({usableLength})."));
            body.Append(value, 0, usableLength);
            // FS goes between fields but not after the last one; ETX closes the body instead.
            if (index != fields.Length - 1)
            {
                body.Append('\u001C');
            }
        }
        body.Append('\u0003');

        var bodyText = body.ToString();
        // The 17 counts the header after the length up to the FS (10 + 1 + 1 + 2 + 2 + 1). The FS
        // takes the place of the ETX counted in the body, so the value covers everything between
        // the length and ETX, the same span the parser checks with length + 5.
        var lengthValue = bodyText.Length + 17;
        var encodedLength = PriroNor171Protocol.EncodeLength(lengthValue);
        if (encodedLength == null)
        {
            throw new InvalidOperationException("La trama excede la longitud máxima del protocolo.");
        }

        // Requests always carry sequence 1; the parser expects responses to carry 2.
        var sequence = 1.ToString(CultureInfo.InvariantCulture);
        var frame = new StringBuilder()
            .Append('\u0002')
            .Append(encodedLength)
            .Append("6000018000")
            .Append("1")
            .Append(sequence)
            .Append("G7")
            .Append("00")
            .Append("0")
            .Append('\u001C')
            .Append(bodyText)
            .ToString();

        // The LRC starts after STX, so the start character is left out, and the result is appended
        // as one character.
        var lrc = PriroNor171Protocol.ComputeLrc(frame, 1, frame.Length - 1);
        return frame + (char)lrc;
    }
}
