/*
 * Stands in for the PriroNor device. It reads each request frame by fixed positions and answers
 * with a built response frame, after an optional delay. LT and PC requests and reversals
 * (transaction type 03 or 04) get fixed approved or closing answers. Every other request takes its
 * outcome from the cents of its total. One sequence counter is shared by all terminals, while the
 * lote number is kept per MID and TID pair, and both last only as long as the instance. Each reply
 * is wrapped with a length header and a security block from the injected component.
 */
namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Transporte simulado para certificación sin equipo físico. Genera respuestas plausibles
/// del Diners Club y resuelve el escenario <c>approved</c>/<c>declined</c>/<c>insufficient</c>/
/// <c>expired</c>/<c>pin</c>/<c>process_error</c>/<c>timeout</c> a partir de los centavos
/// del monto (al estilo de los montos mágicos de casos de prueba).
/// </summary>
public sealed class PriroNorSimulatedTransport : IPriroNorTransport
{
    private const string MaskedPan = "655737XXXXXX0766";
    private const string Brand = "DINERS CLUB";
    private const string Acquirer = "DINERS CLUB";
    private const string EmvAid = "A0000001523010";

    private readonly ISecurityComponent _security;
    private readonly string _defaultScenario;
    private readonly int _latencyMs;
    /// <summary>
    /// Shared across every terminal and advanced with Interlocked, so concurrent exchanges never
    /// get the same secuencial. Both approvals and reversals use it up.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Lote number per MID|TID key, compared case-insensitively. A key that is first read starts at
    /// 1, and each PC closing raises it by one.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _lotes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Request field positions as (start, length) pairs, read through PositionalFrame.Get. They
    /// must match the layout the sender writes.
    /// </summary>
    private static readonly (int Start, int Length) SendMessageType = (1, 2);
    private static readonly (int Start, int Length) SendTransactionType = (3, 2);
    private static readonly (int Start, int Length) SendTotal = (11, 12);
    private static readonly (int Start, int Length) SendMid = (59, 15);
    private static readonly (int Start, int Length) SendTid = (74, 8);
    private static readonly (int Start, int Length) SendAuthorization = (88, 6);

    public PriroNorSimulatedTransport(ISecurityComponent security, string defaultScenario, int latencyMs)
    {
        _security = security;
        // A blank scenario becomes approved. Other values are trimmed and lowercased so they
        // compare equal to the lowercase names used in ResolveScenario and the outcome switch.
        _defaultScenario = string.IsNullOrWhiteSpace(defaultScenario) ? "approved" : defaultScenario.Trim().ToLowerInvariant();
        _latencyMs = latencyMs;
    }

    public async Task<string> ExchangeAsync(string frame, CancellationToken cancellationToken)
    {
        if (_latencyMs > 0)
        {
            // The delay honours the token, so a cancelled exchange ends here with an exception and
            // sends no reply.
            await Task.Delay(_latencyMs, cancellationToken);
        }

        // Fields are read from the body only, after the header and security are removed.
        var request = PositionalFrame.Wrap(StripEnvelope(frame));
        var messageType = request.Get(SendMessageType.Start, SendMessageType.Length);
        var transactionType = request.Get(SendTransactionType.Start, SendTransactionType.Length);
        var mid = request.Get(SendMid.Start, SendMid.Length);
        var tid = request.Get(SendTid.Start, SendTid.Length);

        // LT answers with card identity and network fields but no lote, secuencial or
        // authorization, and uses no sequence number.
        if (messageType == "LT")
        {
            return Build(BuildApprovedBase(mid, tid)
                .Set(PriroNorResponseLayout.MaskedPan.Item1, PriroNorResponseLayout.MaskedPan.Item2, MaskedPan)
                .Set(PriroNorResponseLayout.Brand.Item1, PriroNorResponseLayout.Brand.Item2, Brand)
                .Set(PriroNorResponseLayout.CurrentNetwork.Item1, PriroNorResponseLayout.CurrentNetwork.Item2, "01")
                .Set(PriroNorResponseLayout.DeferredNetwork.Item1, PriroNorResponseLayout.DeferredNetwork.Item2, "01"));
        }

        if (messageType == "PC")
        {
            // PC closes the lote for this terminal, so the next approval reports the raised lote.
            // A key never seen before jumps straight to 2.
            AdvanceLote(mid, tid);
            return Build(BuildCodes("00", "00"));
        }

        // Reversals skip amount decoding, so magic cents never make them fail or time out.
        var isReversal = transactionType is "03" or "04";
        if (isReversal)
        {
            var reverseSequence = Interlocked.Increment(ref _sequence);
            // The authorization is copied back from the request, so the reversal reports the
            // original approval's code.
            return Build(BuildApprovedBase(mid, tid)
                .Set(PriroNorResponseLayout.Lote.Item1, PriroNorResponseLayout.Lote.Item2, CurrentLote(mid, tid))
                .Set(PriroNorResponseLayout.Secuencial.Item1, PriroNorResponseLayout.Secuencial.Item2, reverseSequence.ToString("D6"))
                .Set(PriroNorResponseLayout.Authorization.Item1, PriroNorResponseLayout.Authorization.Item2, request.Get(SendAuthorization.Start, SendAuthorization.Length))
                .Set(PriroNorResponseLayout.MaskedPan.Item1, PriroNorResponseLayout.MaskedPan.Item2, MaskedPan)
                .Set(PriroNorResponseLayout.Brand.Item1, PriroNorResponseLayout.Brand.Item2, Brand)
                .Set(PriroNorResponseLayout.Acquirer.Item1, PriroNorResponseLayout.Acquirer.Item2, Acquirer));
        }

        // Example: a total ending in .51 resolves to insufficient and gets message code 00 with
        // authorizer code 51.
        var total = PriroNorProtocol.DecodeAmount(request.Get(SendTotal.Start, SendTotal.Length));
        var scenario = ResolveScenario(total);

        if (scenario == "timeout")
        {
            throw new PriroNorTransportException("PinPad simulado: timeout (monto mágico .99).", isTimeout: true);
        }

        // Any scenario not listed here, including an unrecognised configured default, falls to
        // 00/00 and is handled as an approval.
        var (messageCode, authorizerCode) = scenario switch
        {
            "declined" => ("00", "05"),
            "insufficient" => ("00", "51"),
            "expired" => ("00", "54"),
            "pin" => ("00", "55"),
            "process_error" => ("20", "20"),
            _ => ("00", "00"),
        };

        // Every outcome except timeout echoes MID, TID and total. Only a full 00/00 pair adds the
        // card and authorization fields below.
        var response = BuildCodes(messageCode, authorizerCode)
            .Set(PriroNorResponseLayout.Mid.Item1, PriroNorResponseLayout.Mid.Item2, mid)
            .Set(PriroNorResponseLayout.Tid.Item1, PriroNorResponseLayout.Tid.Item2, tid)
            .Set(PriroNorResponseLayout.Total.Item1, PriroNorResponseLayout.Total.Item2, PriroNorProtocol.EncodeAmount(total));

        if (messageCode == "00" && authorizerCode == "00")
        {
            // Example: the first approval gets secuencial 000001 and authorization 611001. A
            // deferred (02) total of 100.00 also carries interest of 3.00.
            var seq = Interlocked.Increment(ref _sequence);
            // Selector 02 = diferido a cuotas, el resto corriente; segundo campo monetario =
            // intereses (3% del total aprobado sobre diferido, cero sobre corriente).
            var interest = transactionType == "02"
                ? Math.Round(total * 0.03m, 2)
                : 0m;
            // Only .16 and .25 yield a code. Those cents fall to the default scenario, so the code
            // appears only when that default approves.
            var publicityCode = ResolvePublicityCode(total);
            // The lote is read with GetOrAdd, so a terminal's first approval creates it at 000001.
            response
                .Set(PriroNorResponseLayout.Lote.Item1, PriroNorResponseLayout.Lote.Item2, CurrentLote(mid, tid))
                .Set(PriroNorResponseLayout.Secuencial.Item1, PriroNorResponseLayout.Secuencial.Item2, seq.ToString("D6"))
                .Set(PriroNorResponseLayout.Authorization.Item1, PriroNorResponseLayout.Authorization.Item2, (611_000 + seq).ToString("D6"))
                .Set(PriroNorResponseLayout.Interest.Item1, PriroNorResponseLayout.Interest.Item2, PriroNorProtocol.EncodeAmount(interest))
                .Set(PriroNorResponseLayout.PublicityCode.Item1, PriroNorResponseLayout.PublicityCode.Item2, publicityCode ?? string.Empty)
                .Set(PriroNorResponseLayout.Publicity.Item1, PriroNorResponseLayout.Publicity.Item2, "GRACIAS POR SU COMPRA")
                .Set(PriroNorResponseLayout.Brand.Item1, PriroNorResponseLayout.Brand.Item2, Brand)
                .Set(PriroNorResponseLayout.Acquirer.Item1, PriroNorResponseLayout.Acquirer.Item2, Acquirer)
                .Set(PriroNorResponseLayout.CardHolder.Item1, PriroNorResponseLayout.CardHolder.Item2, "CONTACTLESS")
                .Set(PriroNorResponseLayout.ReadMode.Item1, PriroNorResponseLayout.ReadMode.Item2, "06")
                .Set(PriroNorResponseLayout.MaskedPan.Item1, PriroNorResponseLayout.MaskedPan.Item2, MaskedPan)
                .Set(PriroNorResponseLayout.Expiry.Item1, PriroNorResponseLayout.Expiry.Item2, "2812")
                .Set(PriroNorResponseLayout.Cryptogram.Item1, PriroNorResponseLayout.Cryptogram.Item2, "A1B2C3D4E5F60718")
                .Set(PriroNorResponseLayout.Aid.Item1, PriroNorResponseLayout.Aid.Item2, EmvAid)
                .Set(PriroNorResponseLayout.CurrentNetwork.Item1, PriroNorResponseLayout.CurrentNetwork.Item2, "01")
                .Set(PriroNorResponseLayout.DeferredNetwork.Item1, PriroNorResponseLayout.DeferredNetwork.Item2, "01");
        }

        return Build(response);
    }

    /// <summary>
    /// El escenario se decide por la parte decimal del monto: .00 aprobada, .05 rechazada,
    /// .51 fondos, .54 vencida, .55 PIN, .20 error de proceso, .99 timeout.
    /// </summary>
    private string ResolveScenario(decimal total)
    {
        // Rounding first keeps half-cent totals consistent: 12.505 becomes 12.51 and yields 51
        // cents.
        var rounded = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        // The fractional part times 100 gives the cents. For example, 45.20 gives 0.20, then 20,
        // which selects process_error.
        var cents = (int)Math.Round((rounded - Math.Floor(rounded)) * 100);
        return cents switch
        {
            0 => "approved",
            5 => "declined",
            51 => "insufficient",
            54 => "expired",
            55 => "pin",
            20 => "process_error",
            99 => "timeout",
            _ => _defaultScenario,
        };
    }

    /// <summary>
    /// Código promocional simulado: los centavos .16 devuelven el código 016 y los .25 el
    /// código 025. Los montos que no coincidan salen sin código promocional.
    /// </summary>
    private static string? ResolvePublicityCode(decimal total)
    {
        // Uses the same cents derivation as ResolveScenario, so both agree for any given total.
        var rounded = Math.Round(total, 2, MidpointRounding.AwayFromZero);
        var cents = (int)Math.Round((rounded - Math.Floor(rounded)) * 100);
        return cents switch
        {
            16 => "016",
            25 => "025",
            _ => null,
        };
    }

    /// <summary>
    /// Starts a blank 332-position response and writes only the two response codes; callers add any
    /// other fields.
    /// </summary>
    private static PositionalFrame BuildCodes(string messageCode, string authorizerCode) =>
        new PositionalFrame(332).Set(PriroNorResponseLayout.MessageCode.Item1, PriroNorResponseLayout.MessageCode.Item2, messageCode).Set(PriroNorResponseLayout.AuthorizerCode.Item1, PriroNorResponseLayout.AuthorizerCode.Item2, authorizerCode);

    /// <summary>
    /// Base for LT and reversal replies, which always report approval along with the echoed
    /// terminal identifiers.
    /// </summary>
    private static PositionalFrame BuildApprovedBase(string mid, string tid) =>
        BuildCodes("00", "00")
            .Set(PriroNorResponseLayout.Mid.Item1, PriroNorResponseLayout.Mid.Item2, mid)
            .Set(PriroNorResponseLayout.Tid.Item1, PriroNorResponseLayout.Tid.Item2, tid);

    /// <summary>
    /// The security block is generated over the body alone. The header then announces the combined
    /// length of body plus security.
    /// </summary>
    private string Build(PositionalFrame body)
    {
        var content = body.ToString();
        var security = _security.Generate(content);
        return PriroNorProtocol.BuildHeader(content.Length + security.Length) + content + security;
    }

    private static string StripEnvelope(string frame)
    {
        // La cabecera ocupa los 4 primeros caracteres y la seguridad los 32 últimos; las
        // tramas cortas solo pierden la cabecera.
        if (frame.Length > 36)
        {
            // Example: a 100-character frame yields its characters 4 through 67.
            return frame[4..^32];
        }

        // Frames of 5 to 36 characters keep everything after the header; 4 or fewer give an empty
        // body.
        return frame.Length > 4
            ? frame[4..]
            : string.Empty;
    }

    /// <summary>
    /// Formatted to six digits, so lote 3 becomes 000003.
    /// </summary>
    private string CurrentLote(string mid, string tid) => _lotes.GetOrAdd(LoteKey(mid, tid), 1).ToString("D6");

    private void AdvanceLote(string mid, string tid) => _lotes.AddOrUpdate(LoteKey(mid, tid), 2, (_, current) => current + 1);

    /// <summary>
    /// When MID and TID are both empty they share one default lote. Otherwise the pipe-joined pair
    /// is the key.
    /// </summary>
    private static string LoteKey(string mid, string tid) =>
        string.IsNullOrEmpty(mid) && string.IsNullOrEmpty(tid) ? "default" : mid + "|" + tid;
}
