// PinPad stand-in: answers the agent's own driver (007 PriroNorCardPaymentTerminal), whose frames are positional:
// request = HHHH + 93-char body + 32-hex security block; reply = HHHH + 332-char body + 32-hex security block.
// Body fields (1-based offset, length): MTIP 1(2) PP/PC/LT, TTIP 3(2) 01 current / 02 deferred / 03 void / 04 reversal,
// amount 11(12) in cents, MID 59(15), TID 74(8), reference 82(6), authorization 88(6).
// A charge whose cents are 05, 51, 54 or 55 is declined with that code, any other is approved; references, authorizations
// and the lot are counters; a void or reversal is approved only for an approved, not yet undone reference of the open lot
// (else code 12); PC closes the lot and opens the next; LT reads the card. A request with a bad security block gets no answer.
using System.Security.Cryptography;
using System.Text;

namespace Valvatra.Stubs.PinPad;

internal sealed class PositionalTerminal(string fixedData, string rightKey, string? cardNumber)
{
    private const int ReplyLength = 332;
    private static readonly string[] DeclineCents = ["05", "51", "54", "55"];
    private readonly SecurityBlock _security = new(fixedData, rightKey);
    private readonly string _pan = string.IsNullOrWhiteSpace(cardNumber) ? "4111111111111111" : cardNumber;
    private readonly Dictionary<string, (long Cents, string Authorization, bool Undone)> _charges = new();
    private readonly object _gate = new();
    private int _reference, _authorization, _lot = 1;

    public byte[]? Answer(byte[] request)
    {
        var text = Encoding.ASCII.GetString(request);
        if (text.Length < 93 + 32 || !_security.IsValid(text[^32..]))
        {
            Console.Error.WriteLine("Trama posicional rechazada (largo o componente de seguridad).");
            return null;
        }

        string Field(int offset, int length) => text.Substring(offset - 1, length).Trim();
        var mid = Field(59, 15);
        var tid = Field(74, 8);
        lock (_gate)
        {
            return (Field(1, 2), Field(3, 2)) switch
            {
                ("PC", _) => Close(mid, tid),
                ("LT", _) => Reply(Fields("00", "00", mid, tid).With(236, 19, Masked()).With(176, 20, "VISA").With(329, 2, "01").With(331, 2, "01")),
                ("PP", "03" or "04") => Undo(Field(82, 6), Field(3, 2), mid, tid),
                ("PP", _) => Charge(long.TryParse(Field(11, 12), out var cents) ? cents : 0, mid, tid),
                _ => null,
            };
        }
    }

    private byte[] Charge(long cents, string mid, string tid)
    {
        var code = (cents % 100).ToString("00");
        code = DeclineCents.Contains(code) ? code : "00";
        var reference = (++_reference).ToString("000000");
        var authorization = code == "00" ? (++_authorization).ToString("000000") : "";
        if (code == "00") _charges[reference] = (cents, authorization, false);
        Console.WriteLine($"Cobro posicional {cents / 100m:0.00}: {code} ref {reference}");
        return Reply(Card(Fields("00", code, mid, tid), reference, authorization, cents));
    }

    private byte[] Undo(string reference, string type, string mid, string tid)
    {
        var known = _charges.TryGetValue(reference, out var charge) && !charge.Undone;
        if (known) _charges[reference] = charge with { Undone = true };
        Console.WriteLine($"{(type == "03" ? "Anulación" : "Reverso")} posicional {reference}: {(known ? "00" : "12")}");
        return Reply(Card(Fields("00", known ? "00" : "12", mid, tid), reference, known ? charge.Authorization : "", known ? charge.Cents : 0));
    }

    private byte[] Close(string mid, string tid)
    {
        var lot = _lot.ToString("000000");
        _lot++;
        _charges.Clear();
        Console.WriteLine($"Cierre de lote posicional {lot}");
        return Reply(Fields("00", "00", mid, tid).With(5, 6, lot));
    }

    private Body Fields(string messageCode, string authorizerCode, string mid, string tid)
        => new Body().With(1, 2, messageCode).With(3, 2, authorizerCode).With(23, 15, mid).With(38, 8, tid);

    private Body Card(Body body, string reference, string authorization, long cents)
        => body.With(5, 6, _lot.ToString("000000")).With(11, 6, reference).With(17, 6, authorization)
            .With(46, 12, cents.ToString("000000000000")).With(84, 12, "000000000000")
            .With(176, 20, "VISA").With(196, 20, "PRIRONOR").With(216, 18, "CLIENTE PRUEBA").With(234, 2, "05")
            .With(236, 19, Masked()).With(329, 2, "01").With(331, 2, "01");

    private string Masked() => _pan[..6] + new string('X', _pan.Length - 10) + _pan[^4..];

    private byte[] Reply(Body body)
    {
        var content = body.ToString() + Block();
        return Encoding.ASCII.GetBytes(content.Length.ToString("X4") + content);
    }

    /// <summary>16 hex of dynamic data + 3DES-ECB of the fixed data under dynamic + right key, as the terminal signs.</summary>
    private string Block()
    {
        var dynamic = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        using var tripleDes = TripleDES.Create();
        tripleDes.Key = Convert.FromHexString(dynamic + rightKey + dynamic);
        return dynamic + Convert.ToHexString(tripleDes.EncryptEcb(Convert.FromHexString(fixedData), PaddingMode.None));
    }

    private sealed class Body
    {
        private readonly char[] _chars = new string(' ', ReplyLength).ToCharArray();

        public Body With(int offset, int length, string value)
        {
            var cut = value.Length > length ? value[..length] : value.PadRight(length);
            cut.CopyTo(0, _chars, offset - 1, length);
            return this;
        }

        public override string ToString() => new(_chars);
    }
}
