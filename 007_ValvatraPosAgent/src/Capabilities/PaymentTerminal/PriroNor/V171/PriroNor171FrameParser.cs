/*
 * Checks a terminal response frame and turns it into a PriroNor171Response. Parse first checks the
 * envelope (STX, ETX, declared length and LRC), then the fixed header characters, and then passes
 * everything after the first FS to ReadFields. ReadFields splits the fields into a dictionary
 * keyed by ID, Field picks trimmed values from it, and ParseAdditionalData pulls amounts and an
 * advertising message from field 83. Each failed check returns a response with IsValid false and
 * an error message rather than throwing.
 */
using System.Globalization;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.V171;

/// <summary>
/// Respuesta interpretada de una trama del lote PRIRONOR 1.71.
/// </summary>
public sealed record PriroNor171Response(
    bool IsValid,
    string? Error,
    string? ResultCode = null,
    string? AuthorizationNumber = null,
    string? Reference = null,
    string? Batch = null,
    string? CardHolder = null,
    string? CardNumber = null,
    string? IssuerName = null,
    string? AcquirerName = null,
    string? AcquirerCode = null,
    string? TerminalCode = null,
    string? MerchantCode = null,
    string? Date = null,
    string? Time = null,
    string? ReadMode = null,
    string? CardType = null,
    string? AdditionalData = null,
    string? AdvertisingMessage = null,
    decimal InterestAmount = 0,
    decimal GrandTotal = 0)
{
    /// <summary>
    /// Approval needs a valid frame and result code 00 in field 82, so a valid frame with a missing
    /// or different code is not approved.
    /// </summary>
    public bool IsApproved => IsValid && ResultCode == "00";
}

public sealed class PriroNor171FrameParser
{
    public PriroNor171Response Parse(string frame)
    {
        if (string.IsNullOrEmpty(frame))
        {
            return Invalid("El terminal no devolvió respuesta.");
        }

        // Twenty-three characters cover the header positions read below, up to index 19, with room
        // left for ETX and LRC, so the fixed-position Substring calls stay in range.
        if (frame.Length < 23)
        {
            return Invalid("La respuesta del terminal está incompleta.");
        }

        if (frame[0] != '\u0002')
        {
            return Invalid("La respuesta no inicia con STX.");
        }

        // ETX must be second to last because the last character is the LRC.
        if (frame[^2] != '\u0003')
        {
            return Invalid("La respuesta no finaliza con ETX.");
        }

        int encodedLength;
        try
        {
            // DecodeLength signals an unreadable length with FormatException, which becomes an
            // invalid response here.
            encodedLength = PriroNor171Protocol.DecodeLength(frame[1], frame[2]);
        }
        catch (FormatException)
        {
            return Invalid("La longitud declarada de la respuesta es ilegible.");
        }
        // STX + longitud(2) + cuerpo + ETX + LRC: el cuerpo debe ser exacto.
        if (encodedLength + 5 != frame.Length)
        {
            return Invalid("La longitud declarada no coincide con la respuesta recibida.");
        }

        // The LRC is computed with the receive encoding, starting after STX, and compared with the
        // last character cast to a byte.
        var expectedLrc = PriroNor171Protocol.ComputeLrc(frame, 1, frame.Length - 2, PriroNor171Protocol.ReceiveEncoding);
        if (expectedLrc != (byte)frame[^1])
        {
            return Invalid("El LRC de la respuesta no coincide.");
        }

        // Cabecera del lote (10) + versión (1) + fin de transacción (1).
        const string transportHeader = "6000000000";
        // Offset 3 is just past STX and the two length characters.
        var offset = 3;
        var transport = frame.Substring(offset, transportHeader.Length);
        if (transport != transportHeader)
        {
            return Invalid("La cabecera de transporte de la respuesta no es la esperada.");
        }

        offset += transportHeader.Length;
        if (frame.Substring(offset, 1) != "1")
        {
            return Invalid("La versión de la cabecera no es la esperada.");
        }

        offset += 1;
        var sequence = frame.Substring(offset, 1);
        // The sequence digit must be 2, the end-of-transaction marker.
        if (!int.TryParse(sequence, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequenceNumber)
            || sequenceNumber != 2)
        {
            return Invalid("La respuesta no trae el indicador de fin de transacción.");
        }

        offset += 1;
        var transactionCode = frame.Substring(offset, 2);
        if (transactionCode != "20")
        {
            return Invalid("El código de transacción de la respuesta no es el esperado.");
        }

        // Skips the two-character transaction code and the two characters after it, which are not
        // checked.
        offset += 4;
        if (frame.Substring(offset, 1) != "0")
        {
            return Invalid("El indicador fijo de la respuesta no llegó en '0'.");
        }

        // The fields start after the first FS in the frame, and the text passed on still ends with
        // ETX and the LRC.
        var separatorIndex = frame.IndexOf('\u001C');
        if (separatorIndex < 0)
        {
            return Invalid("La respuesta no trae campos de datos.");
        }

        var fields = ReadFields(frame[(separatorIndex + 1)..], out var fieldError);
        if (fieldError != null)
        {
            return Invalid(fieldError);
        }

        var additionalData = Field(fields, 83);
        var (interest, grandTotal, advertising) = ParseAdditionalData(additionalData);

        return new PriroNor171Response(
            IsValid: true,
            Error: null,
            ResultCode: Field(fields, 82),
            AuthorizationNumber: Field(fields, 71),
            Reference: Field(fields, 73),
            Batch: Field(fields, 77),
            CardHolder: Field(fields, 70),
            CardNumber: Field(fields, 76),
            IssuerName: Field(fields, 72),
            AcquirerName: Field(fields, 75),
            AcquirerCode: Field(fields, 74),
            TerminalCode: Field(fields, 78),
            MerchantCode: Field(fields, 79),
            Date: Field(fields, 80),
            Time: Field(fields, 81),
            ReadMode: Field(fields, 87),
            CardType: Field(fields, 88),
            AdditionalData: additionalData,
            AdvertisingMessage: advertising,
            InterestAmount: interest,
            GrandTotal: grandTotal);
    }

    /// <summary>
    /// Each field is a two-digit ID, two length characters and that many data characters, followed
    /// by FS, ETX or the end of the text. The loop stops once two or fewer characters remain, which
    /// leaves ETX and the LRC unread. A repeated ID overwrites the earlier value. On error the
    /// partial dictionary comes back with the message set, and Parse discards it.
    /// </summary>
    private static Dictionary<int, string> ReadFields(string body, out string? error)
    {
        var fields = new Dictionary<int, string>();
        error = null;

        while (body.Length > 2)
        {
            if (body.Length < 4)
            {
                error = "Un campo de la respuesta está truncado.";
                return fields;
            }

            if (!int.TryParse(body.AsSpan(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fieldId))
            {
                error = "Un campo de la respuesta trae un identificador ilegible.";
                return fields;
            }

            int dataLength;
            try
            {
                dataLength = PriroNor171Protocol.DecodeLength(body[2], body[3]);
            }
            catch (FormatException)
            {
                error = $"El campo {fieldId} declara una longitud ilegible.";
                return fields;
            }
            var totalLength = 4 + dataLength;
            // Rejects a negative length or one that would read past the remaining text.
            if (dataLength < 0 || totalLength > body.Length)
            {
                error = $"El campo {fieldId} declara una longitud inválida ({dataLength}).";
                return fields;
            }

            fields[fieldId] = body.Substring(4, dataLength);
            body = body[totalLength..];

            if (body.Length == 0)
            {
                return fields;
            }

            if (body[0] == '\u001C')
            {
                body = body[1..];
                continue;
            }

            if (body[0] == '\u0003')
            {
                return fields;
            }

            error = $"El campo {fieldId} no está delimitado correctamente.";
            return fields;
        }

        return fields;
    }

    /// <summary>
    /// El campo 83 puede traer el prefijo "021" seguido de un bloque de
    /// diecinueve caracteres con los montos (marca "004" y dos montos de ocho
    /// dígitos en centavos) y, tras la marca "008", el mensaje de publicidad.
    /// </summary>
    private static (decimal Interest, decimal GrandTotal, string? Advertising) ParseAdditionalData(string? additionalData)
    {
        var data = additionalData?.Trim();
        if (string.IsNullOrEmpty(data))
        {
            return (0, 0, null);
        }

        string amounts;
        string? advertising = null;
        if (data.StartsWith("021", StringComparison.Ordinal)
            && data.Length >= 22)
        {
            // With the "021" prefix, characters 3 to 21 form the amount block, and text from 25 on
            // is advertising only when "008" sits at 22. Without the prefix, the whole trimmed
            // text must be the block.
            amounts = data.Substring(3, 19);
            if (data.Length >= 25
                && data.Substring(22, 3) == "008")
            {
                advertising = data[25..];
            }
        }
        else
        {
            amounts = data;
        }

        // A block that is not exactly nineteen characters long and starting with "004" gives zero
        // amounts, but any advertising already found is kept.
        if (amounts.Length != 19
            || !amounts.StartsWith("004", StringComparison.Ordinal))
        {
            return (0, 0, advertising);
        }

        // A failed parse leaves zero, and dividing by 100 turns cents into currency, so "004" +
        // "00001250" + "00010000" gives 12.50 interest and a 100.00 total.
        decimal.TryParse(amounts.Substring(3, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var interestRaw);
        decimal.TryParse(amounts.Substring(11, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var grandTotalRaw);

        return (interestRaw / 100m, grandTotalRaw / 100m, advertising);
    }

    private static string? Field(Dictionary<int, string> fields, int id)
    {
        // A field that is absent or only whitespace becomes null; any other value is returned
        // trimmed.
        return fields.TryGetValue(id, out var value) && !string.IsNullOrEmpty(value.Trim()) ? value.Trim() : null;
    }

    private static PriroNor171Response Invalid(string error)
    {
        return new PriroNor171Response(IsValid: false, Error: error);
    }
}
