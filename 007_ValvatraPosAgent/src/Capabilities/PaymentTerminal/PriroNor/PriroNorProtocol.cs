using System;
using System.Globalization;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Constantes y codificadores del protocolo PriroNor (specs/013, §3.3/§3.7). Este archivo
/// contiene los valores fijos del protocolo y los helpers mínimos de
/// codificación de montos que son comunes a request y response: el monto PriroNor son 12
/// dígitos sin separador decimal, con los últimos dos como decimales ($32,00 → 000000003200).
/// </summary>
public static class PriroNorProtocol
{
    /// <summary>Largo del campo de tamaño de la trama (header), en caracteres hexadecimales.</summary>
    public const int HeaderLength = 4;

    /// <summary>Largo del bloque de seguridad de las tramas.</summary>
    public const int SecurityLength = 32;

    /// <summary>Código de mensaje y de autorizador que indican aprobación.</summary>
    public const string SuccessCode = "00";

    /// <summary>Código de mensaje "Entidad fuera de línea" (timeout de línea).</summary>
    public const string TimeoutCode = "TO";

    /// <summary>Código de mensaje "Error durante el proceso" (equipo ocupado / error transitorio).</summary>
    public const string ProcessErrorCode = "20";

    /// <summary>
    /// Codifica un monto en pesos como el campo monto de PriroNor: 12 dígitos, últimos dos
    /// decimales ($32,00 → "000000003200"). Redondea a centavos y no admite negativos.
    /// </summary>
    public static string EncodeAmount(decimal amount)
    {
        // Cents are rounded half away from zero: 32.005 gives 3201 and 32.004 gives 3200. The
        // decimal-to-long cast throws OverflowException for amounts beyond the long range.
        long cents = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
        // Negative amounts are clamped to zero, not rejected: -5 encodes as "000000000000".
        if (cents < 0) cents = 0;
        // PadLeft never truncates, so amounts of 10,000,000,000.00 or more produce more than 12
        // digits. Callers must stay below that.
        return cents.ToString(CultureInfo.InvariantCulture).PadLeft(12, '0');
    }

    /// <summary>
    /// Decodifica el campo monto de una respuesta PriroNor (12 caracteres, sin separador
    /// decimal: últimos dos decimales) a pesos. Tolera padding y campos en blanco.
    /// "000000003200" → 32.00. Inversa de <see cref="EncodeAmount"/>.
    /// </summary>
    public static decimal DecodeAmount(string field)
    {
        // Trimming tolerates space padding. Empty or non-numeric input decodes to 0 instead of
        // failing. NumberStyles.Integer accepts a leading sign, so "-00000003200" decodes to
        // -32.00. For example, "000000003200" gives 3200 cents, which is 32.00.
        string value = field.Trim();
        return value.Length > 0 && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long cents)
            ? cents / 100m
            : 0m;
    }

    /// <summary>
    /// Header de tramas request (spec §3.3): largo del mensaje más el bloque de seguridad, en
    /// hexadecimal de <see cref="HeaderLength"/> caracteres, mayúsculas (ej. <c>0094</c>, <c>00AF</c>).
    /// </summary>
    public static string BuildHeader(int messagePlusSecurityLength)
        => messagePlusSecurityLength.ToString("X", CultureInfo.InvariantCulture).PadLeft(HeaderLength, '0');

    /// <summary>
    /// Tipo de operación (spec §3.4) para el campo 4 de la trama request.
    /// </summary>
    public static class Operation
    {
        /// <summary>Pago con transacción de tarjeta (manual o CTLS).</summary>
        public const string Payment = "PP";

        /// <summary>Operación de control (cierre de lote).</summary>
        public const string Control = "PC";

        /// <summary>Lectura de banda/EMV sin venta (precheck del terminal).</summary>
        public const string ReadCard = "LT";
    }

    /// <summary>
    /// Tipo de transacción dentro de una operación de pago (spec §3.4, campo 30).
    /// </summary>
    public static class Transaction
    {
        /// <summary>Venta corriente.</summary>
        public const string Current = "01";

        /// <summary>Venta diferida (meses sin intereses).</summary>
        public const string Deferred = "02";

        /// <summary>Anulación.</summary>
        public const string Void = "03";

        /// <summary>Reverso.</summary>
        public const string Reversal = "04";

        /// <summary>Sin transacción (control).</summary>
        public const string None = "00";
    }
}
