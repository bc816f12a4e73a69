// PinPad stand-in: the 1.7.1 (G7) frame as GardeLix writes and reads it:
// STX, BCD length (2 bytes), 10-digit transport header, "1", indicator, code, response code, "0",
// FS, fields (2-digit ID + BCD length + data) joined by FS, ETX, LRC (XOR from length to ETX).
using System.Text;

namespace Valvatra.Stubs.PinPad;

internal static class G7Frame
{
    private const byte Stx = 0x02, Etx = 0x03, Fs = 0x1C;

    /// <summary>Value n as two BCD bytes: 141 gives 0x01 0x41.</summary>
    public static byte[] Bcd(int n) => [(byte)((n / 1000 << 4) | (n / 100 % 10)), (byte)((n / 10 % 10 << 4) | (n % 10))];

    public static int FromBcd(byte high, byte low)
    {
        if (new[] { high >> 4, high & 0xF, low >> 4, low & 0xF }.Any(d => d > 9))
            throw new FormatException("Longitud BCD inválida.");
        return (high >> 4) * 1000 + (high & 0xF) * 100 + (low >> 4) * 10 + (low & 0xF);
    }

    public static byte Lrc(ReadOnlySpan<byte> bytes)
    {
        byte lrc = 0;
        foreach (var b in bytes) lrc ^= b;
        return lrc;
    }

    /// <summary>
    /// Reads a request frame at the start of <paramref name="data"/> by its declared length (never by
    /// scanning for ETX: length bytes may be 0x02/0x03). Returns the header text and the fields, and
    /// the frame's length through <paramref name="frameLength"/>; throws FormatException on a bad frame.
    /// </summary>
    public static (string Header, Dictionary<string, string> Fields) Parse(byte[] data, out int frameLength)
    {
        if (data.Length < 22 || data[0] != Stx) throw new FormatException("La trama no inicia con STX.");
        frameLength = FromBcd(data[1], data[2]) + 5;
        if (frameLength > data.Length || data[frameLength - 2] != Etx) throw new FormatException("Longitud de trama errada.");
        if (Lrc(data.AsSpan(1, frameLength - 2)) != data[frameLength - 1]) throw new FormatException("LRC errado.");
        if (data[20] != Fs) throw new FormatException("Cabecera errada.");

        var fields = new Dictionary<string, string>();
        var i = 21;
        while (i < frameLength - 2)
        {
            var id = Encoding.ASCII.GetString(data, i, 2);
            var length = FromBcd(data[i + 2], data[i + 3]);
            if (i + 4 + length > frameLength - 2) throw new FormatException($"Longitud errada en el campo {id}.");
            fields[id] = Encoding.ASCII.GetString(data, i + 4, length);
            i += 4 + length;
            if (data[i] == Fs) i++;
            else if (data[i] != Etx) throw new FormatException($"Falta separador tras el campo {id}.");
        }
        return (Encoding.ASCII.GetString(data, 3, 17), fields);
    }

    /// <summary>Builds a final response frame (indicator 2, code "20") with the fields in order.</summary>
    public static byte[] Build(IEnumerable<(string Id, string Data)> fields)
    {
        var body = new List<byte>(Encoding.ASCII.GetBytes("6000000000" + "1" + "2" + "20" + "00" + "0")) { Fs };
        var first = true;
        foreach (var (id, data) in fields)
        {
            if (!first) body.Add(Fs);
            first = false;
            body.AddRange(Encoding.ASCII.GetBytes(id));
            body.AddRange(Bcd(data.Length));
            body.AddRange(Encoding.ASCII.GetBytes(data));
        }
        var frame = new List<byte> { Stx };
        frame.AddRange(Bcd(body.Count));
        frame.AddRange(body);
        frame.Add(Etx);
        frame.Add(Lrc(frame.ToArray().AsSpan(1)));
        return frame.ToArray();
    }
}
