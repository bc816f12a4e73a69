/*
 * Exercises CDataTrans directly: building a request frame, reading BCD lengths, and parsing reply
 * frames into DatosRecepcion. Response builds a well-formed reply from field id and data pairs,
 * and BridgeProcessTests reuses it for its forged PinPad reply. A frame is STX, two BCD length
 * bytes, the data, ETX and an XOR LRC.
 */
using System.Text;
using GardeLix;
using Xunit;

namespace Valvatra.Pos.Agent.PriroNorBridge.Tests;

// GardeLix's own frame code (CDataTrans), compiled into this project.
public class GardeLixFrameTests
{
    /// <summary>
    /// XORs the Latin-1 bytes from start to end inclusive. Callers pass 1 so the leading STX is
    /// skipped.
    /// </summary>
    private static byte Lrc(string s, int start, int end) => Encoding.Latin1.GetBytes(s)[start..(end + 1)].Aggregate((byte)0, (a, b) => (byte)(a ^ b));

    [Fact]
    public void RequestFrame_HasBcdLengthsFieldsAndLrc()
    {
        var envio = new DatosEnvio { BaseImponible = 100m, IVA = 12m, TipoCredito = ETipoCredito.Corriente, FlagCierreLote = "00" };

        var frame = new CDataTrans(false).CrearTramaTransaccionEnvio(envio);

        Assert.Equal("\u0002\u0001\u0041" + "6000018000" + "11G7000\u001C", frame[..21]);
        // 146 = STX + two length bytes + 141 data bytes + ETX + LRC.
        Assert.Equal(141 + 5, frame.Length);
        // The base of 100 is sent as "10000" and the tax of 12 as "1200", each preceded by its id
        // and a two-byte BCD length.
        Assert.Contains("\u001C43\u0000\u000510000\u001C44\u0000\u00041200\u001C", frame);
        Assert.Contains("\u001C41\u0000\u000200\u001C", frame);
        // The LRC covers everything after the STX up to and including the ETX.
        Assert.EndsWith("\u001C58\u0000\u000200\u0003" + (char)Lrc(frame, 1, frame.Length - 2), frame);
    }

    [Fact]
    public void BcdLength_ReadsHexDigitsAsDecimalAndRefusesLetters()
    {
        // Each byte's hex digits are read as decimal digits: 0x01 0x41 gives 141.
        Assert.Equal(141, CDataTrans.GetLengthData('\u0001', '\u0041'));
        Assert.Equal(3, CDataTrans.GetLengthData('\u0000', '\u0003'));
        // 0x1A contains the hex letter A, which is not a decimal digit, so parsing fails.
        Assert.Throws<FormatException>(() => CDataTrans.GetLengthData('\u0000', '\u001A'));
    }

    internal static string Response(params (string Id, string Data)[] fields)
    {
        // The fixed prefix ends in a field separator, and each field is its id, its BCD length and
        // its data. For example, ("82", "00") becomes "82", 0x00 0x02, "00".
        var body = "6000000000" + "1" + "2" + "20" + "00" + "0" + "\u001C"
            + string.Join("\u001C", fields.Select(f => f.Id + Bcd(f.Data.Length) + f.Data));
        var frame = "\u0002" + Bcd(body.Length) + body + "\u0003";
        // The LRC is computed before it is appended, so index Length-1 is the ETX, the same range
        // RequestFrame checks.
        return frame + (char)Lrc(frame, 1, frame.Length - 1);
    }

    /// <summary>
    /// Each two-digit decimal half is parsed as hex, the inverse of GetLengthData. For example, 185
    /// gives 1 → 0x01 and 85 → 0x85, and 3 gives 0 → 0x00 and 3 → 0x03.
    /// </summary>
    private static string Bcd(int n) => $"{(char)Convert.ToInt32((n / 100).ToString(), 16)}{(char)Convert.ToInt32((n % 100).ToString(), 16)}";

    [Fact]
    public void Response_FieldsMapToDatosRecepcion()
    {
        var frame = Response(("71", "000123"), ("73", "000045"), ("76", "4111111111111111"), ("77", "000002"),
            ("80", "1231"), ("82", "00"), ("83", "0040000000000011200"), ("84", "CR"), ("85", "000000001200"),
            ("86", "0203"), ("88", "CREDITO"));
        string error = null;
        var recepcion = new DatosRecepcion();

        Assert.True(new CDataTrans(false).RecibeTransaccion(frame, ref error, ref recepcion), error);

        Assert.Equal(("000123", "000045", "000002", "00"), (recepcion.NumeroAprobacion, recepcion.Referencia, recepcion.Lote, recepcion.CodigoResultado));
        // Field 86 "0203" splits into credit type "02" and "03" installments, and field 85
        // "000000001200" becomes a tax of 12.
        Assert.Equal(("02", "03", "CREDITO", 12m), (recepcion.TipoCredito, recepcion.Cuotas, recepcion.TipoTarjeta, recepcion.IVA));
        // Field 80 "1231" comes back with its two-digit pairs swapped as "3112" plus the current
        // year, so this expectation follows the clock.
        Assert.Equal("3112" + DateTime.Now.ToString("yy"), recepcion.Fecha);
        Assert.Equal("Transacción Aprobada", recepcion.TextoResultado);
    }

    [Fact]
    public void Response_BadLrcLengthOrIndicatorIsRefused()
    {
        var good = Response(("82", "00"), ("83", ""));
        var cases = new[]
        {
            (good[..^1] + (char)(good[^1] ^ 1), "Error en LRC, no coincide"),
            (good[..3] + good[4..], "Error en la longitud del mensaje"),
        };
        foreach (var (frame, expected) in cases)
        {
            string error = null;
            var recepcion = new DatosRecepcion();
            Assert.False(new CDataTrans(false).RecibeTransaccion(frame, ref error, ref recepcion));
            Assert.Equal(expected, error);
        }
        // Only the character after "1" in the prefix changes from 2 to 1.
        var request = good.Replace("60000000001220", "60000000001120");
        string err = null;
        var r = new DatosRecepcion();
        // The LRC is recomputed over the altered frame, so the indicator check is the only one
        // that can fail.
        Assert.False(new CDataTrans(false).RecibeTransaccion(request[..^1] + (char)Lrc(request, 1, request.Length - 2), ref err, ref r));
        Assert.Equal("No se recibio el indicador de requerimiento", err);
    }
}
