// PinPad stand-in: answers GardeLix's G7 requests the way a terminal would, from the request itself.
// Operation: field 58 == "01" -> batch close; else field 40 non-empty -> void of that reference; else charge
// (amount = fields 43 + 44 + 55, in cents). A charge whose cents are 05, 51, 54 or 55 is declined with that
// code; any other is approved. Reference, authorization and lot numbers are counters; a void is approved
// only for an approved, not yet voided reference of the open lot (else code 12); a close returns the lot and
// opens the next one.
using System.Text;

namespace Valvatra.Stubs.PinPad;

internal sealed class G7Terminal(SecurityBlock security, string? cardNumber)
{
    private static readonly string[] DeclineCents = ["05", "51", "54", "55"];
    private readonly string _pan = string.IsNullOrWhiteSpace(cardNumber) ? "4111111111111111" : cardNumber;
    private readonly Dictionary<string, (string Iva, bool Voided)> _charges = new();
    private readonly object _gate = new();
    private int _reference, _authorization, _lot = 1;

    public byte[]? Answer(byte[] request)
    {
        Dictionary<string, string> f;
        int frameLength;
        try
        {
            (var header, f) = G7Frame.Parse(request, out frameLength);
            if (header != "60000180001" + "1" + "G7" + "00" + "0") throw new FormatException("Cabecera errada: " + header);
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine("Trama rechazada: " + ex.Message);
            return null;
        }
        if (!security.IsValid(Encoding.ASCII.GetString(request, frameLength, request.Length - frameLength)))
        {
            Console.Error.WriteLine("Componente de seguridad inválido.");
            return null;
        }

        lock (_gate)
        {
            if (f.GetValueOrDefault("58") == "01") return Close();
            var reference = f.GetValueOrDefault("40", "").Trim();
            return reference.Length > 0 ? Void(reference, f) : Charge(f);
        }
    }

    private byte[] Charge(Dictionary<string, string> f)
    {
        long Cents(string id) => long.TryParse(f.GetValueOrDefault(id), out var v) ? v : 0;
        var total = Cents("43") + Cents("44") + Cents("55");
        var cents = (total % 100).ToString("00");
        var code = DeclineCents.Contains(cents) ? cents : "00";
        var reference = (++_reference).ToString("000000");
        var authorization = code == "00" ? (++_authorization).ToString("000000") : "";
        var iva = Cents("44").ToString("000000000000");
        if (code == "00") _charges[reference] = (iva, false);
        Console.WriteLine($"Cobro {total / 100m:0.00}: {code} ref {reference}");
        return Card(code, authorization, reference, iva, f, "004" + 0.ToString("00000000") + total.ToString("00000000"));
    }

    private byte[] Void(string reference, Dictionary<string, string> f)
    {
        var known = _charges.TryGetValue(reference, out var charge) && !charge.Voided;
        if (known) _charges[reference] = charge with { Voided = true };
        var code = known ? "00" : "12";
        Console.WriteLine($"Anulación {reference}: {code}");
        return Card(code, known ? (++_authorization).ToString("000000") : "", reference, known ? charge.Iva : "000000000000", f, "");
    }

    private byte[] Close()
    {
        var lot = _lot.ToString("000000");
        _lot++;
        _charges.Clear();
        Console.WriteLine($"Cierre de lote {lot}");
        return Pad([("75", "PRIRONOR"), ("77", lot), ("78", "TERM0001"), ("79", "000000000000001"),
            ("80", DateTime.Now.ToString("MMdd")), ("81", DateTime.Now.ToString("HHmm")), ("82", "00"), ("83", ""), ("84", "CR")]);
    }

    private byte[] Card(string code, string authorization, string reference, string iva, Dictionary<string, string> f, string p57)
    {
        return Pad([
            ("70", "CLIENTE PRUEBA"), ("71", authorization), ("72", "VISA"), ("73", reference), ("74", "01"),
            ("75", "PRIRONOR"), ("76", _pan), ("77", _lot.ToString("000000")), ("78", "TERM0001"), ("79", "000000000000001"),
            ("80", DateTime.Now.ToString("MMdd")), ("81", DateTime.Now.ToString("HHmm")), ("82", code), ("83", p57),
            ("84", "CR"), ("85", iva), ("86", f.GetValueOrDefault("41", "00") + f.GetValueOrDefault("42", "00")),
            ("87", "CHIP"), ("88", "CREDITO"),
        ]);
    }

    /// <summary>
    /// GardeLix decodes the reply as ASCII, so a BCD length byte of 0x80 or more turns into '?'. When the
    /// frame length ends in 80..99, the name fields (70, 72, 75) are space-padded up to their widths
    /// until the length reaches the next hundred.
    /// </summary>
    private static byte[] Pad(List<(string Id, string Data)> fields)
    {
        var frame = G7Frame.Build(fields);
        var missing = (100 - G7Frame.FromBcd(frame[1], frame[2]) % 100) % 100;
        if (missing > 20) return frame;
        foreach (var (id, width) in new[] { ("70", 26), ("72", 20), ("75", 16) })
        {
            var i = fields.FindIndex(x => x.Id == id);
            if (i < 0) continue;
            var add = Math.Min(missing, width - fields[i].Data.Length);
            fields[i] = (id, fields[i].Data.PadRight(fields[i].Data.Length + add));
            missing -= add;
        }
        return G7Frame.Build(fields);
    }
}
