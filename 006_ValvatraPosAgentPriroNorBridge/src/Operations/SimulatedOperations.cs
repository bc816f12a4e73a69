/*
 * Fakes the bridge operations in memory, choosing each charge's outcome from the cents of
 * Amount.Total. Shared counters give each approval increasing authorization and reference numbers
 * and each batch close a new batch number, and Interlocked keeps these counters consistent across
 * concurrent calls. Each async operation awaits the dispatched callback before the configured
 * latency, so a failure raised before the callback models an unsent request and one raised after
 * it models an uncertain outcome.
 */
using System.Globalization;
using Valvatra.Pos.Agent.PriroNorBridge.Contract;

namespace Valvatra.Pos.Agent.PriroNorBridge.Operations;

/// <summary>
/// Simulador para probar el backend completo sin equipo ni componente físico.
/// Según los centavos del importe: x.98 falla antes del punto de no retorno; x.99 queda
/// colgada después del envío simulado; x.20 queda incierta; x.00 se aprueba; x.05, x.51,
/// x.54 y x.55 se niegan con su código. Cualquier otro importe sigue el escenario por
/// defecto. No reemplaza pruebas con el equipo físico.
/// </summary>
internal sealed class SimulatedOperations : IBridgeOperations
{
    private readonly BridgeOptions _options;
    /// <summary>
    /// Approval counter: the first approval gets n = 1, so authorization 100001 and reference
    /// 200001.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// The batch starts at 1, and a close increments it before formatting, so the first close
    /// reports 000002.
    /// </summary>
    private int _batch = 1;

    public SimulatedOperations(BridgeOptions options)
    {
        _options = options;
        Console.Error.WriteLine("[bridge] modo simulado: la librería oficial de Prironor no se carga.");
    }

    public HealthResult Health() => new()
    {
        ProtocolVersion = BridgeProtocol.Version,
        Mode = "simulated",
        ComponentVersion = _options.ComponentVersion,
        ComponentLoaded = false,
    };

    public async Task<TransactionResult> ChargeAsync(ChargeParams parameters, Func<Task> dispatched)
    {
        // Only the fractional part matters: 12.51 % 1 = 0.51, and times 100 gives 51. A negative
        // total yields negative cents, which fall through to the default branch.
        var cents = (int)Math.Round((parameters.Amount.Total % 1) * 100);

        if (cents == 98)
        {
            throw new BridgeException(BridgeErrors.NotSent, "No se pudo conectar con el PinPad (simulado).");
        }

        // Only the cents-98 case throws before this callback, so it is the only case that reports
        // NotSent.
        await dispatched();
        await LatencyAsync();

        if (cents == 99)
        {
            // This delay never completes, so the caller's own timeout is the only way out once the
            // request has been dispatched.
            await Task.Delay(Timeout.Infinite);
        }

        if (cents == 20)
        {
            throw new BridgeException(BridgeErrors.Uncertain, "Error de proceso simulado después de enviar.");
        }

        // Uses the same deferred rule as the gateway's Charge.
        var deferred = string.Equals(parameters.CreditType, "deferred", StringComparison.OrdinalIgnoreCase)
            && parameters.Installments > 0;
        // El interés real lo calcula Prironor; la simulación aproxima 5% para quienes integran contra ella.
        var interest = deferred && parameters.HasInterest
            ? Math.Round(parameters.Amount.Total * 0.05m, 2, MidpointRounding.AwayFromZero)
            : 0m;

        // For example, 100.00 deferred with interest over 3 installments gives Interest 5.00,
        // Total 105.00 and CreditType DIFERIDO. Unlisted cents approve only if DefaultScenario is
        // "approved" in any case; otherwise they decline with code 05.
        return cents switch
        {
            0 => Approved(parameters.Amount.Total, interest, deferred ? parameters.Installments : 0),
            5 => Declined("05", "TRANSACCION NEGADA"),
            51 => Declined("51", "FONDOS INSUFICIENTES"),
            54 => Declined("54", "TARJETA EXPIRADA"),
            55 => Declined("55", "PIN INCORRECTO"),
            _ => string.Equals(_options.DefaultScenario, "approved", StringComparison.OrdinalIgnoreCase)
                ? Approved(parameters.Amount.Total, interest, deferred ? parameters.Installments : 0)
                : Declined("05", "TRANSACCION NEGADA"),
        };
    }

    public async Task<TransactionResult> VoidAsync(VoidParams parameters, Func<Task> dispatched)
    {
        await dispatched();
        await LatencyAsync();
        // Voids have no failure branch; they approve with a zero amount and echo the requested
        // reference.
        var result = Approved(0, 0, 0);
        result.Reference = parameters.Reference;
        return result;
    }

    public async Task<TransactionResult> BatchCloseAsync(Func<Task> dispatched)
    {
        await dispatched();
        await LatencyAsync();
        var result = Approved(0, 0, 0);
        // Approved already copied the previous batch number. Incrementing here and overwriting
        // Batch gives the close the new number, which later approvals then report.
        var batch = Interlocked.Increment(ref _batch);
        result.Batch = batch.ToString("000000", CultureInfo.InvariantCulture);
        return result;
    }

    private TransactionResult Approved(decimal total, decimal interest, int installments)
    {
        var n = Interlocked.Increment(ref _sequence);
        var now = DateTime.Now;

        return new TransactionResult
        {
            Simulated = true,
            ResultCode = "00",
            ResultText = "APROBADA",
            Approved = true,
            Authorization = (100000 + n).ToString(CultureInfo.InvariantCulture),
            Reference = (200000 + n).ToString(CultureInfo.InvariantCulture),
            SentFrame = FormattableString.Invariant($"SIM|{_options.Terminal}|{n:000000}|{total + interest:0.00}"),
            ReceivedFrame =
                FormattableString.Invariant($"SIM|{_options.Terminal}|{n:000000}|00|{100000 + n}|{200000 + n}"),
            Batch = _batch.ToString("000000", CultureInfo.InvariantCulture),
            MaskedPan = "XXXXXXXXXXXX4242",
            Bin = "424242",
            CardHolder = "CLIENTE PRUEBA",
            Issuer = "VISA",
            Acquirer = "PRIRONOR",
            ReadMode = "CHIP",
            CardType = "CREDITO",
            CreditType = installments > 0 ? "DIFERIDO" : "CORRIENTE",
            Installments = installments.ToString(CultureInfo.InvariantCulture),
            Interest = interest,
            Total = total + interest,
            TerminalId = _options.Terminal,
            Date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            Time = now.ToString("HHmmss", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// A decline carries only the code, text and frames; card and authorization fields stay null,
    /// and the sequence does not advance.
    /// </summary>
    private TransactionResult Declined(string code, string text) => new()
    {
        Simulated = true,
        ResultCode = code,
        ResultText = text,
        Approved = false,
        SentFrame = FormattableString.Invariant($"SIM|{_options.Terminal}|PP"),
        ReceivedFrame = FormattableString.Invariant($"SIM|{_options.Terminal}|{code}"),
    };

    /// <summary>
    /// A latency of zero or less skips the delay entirely.
    /// </summary>
    private Task LatencyAsync() => _options.LatencyMs <= 0 ? Task.CompletedTask : Task.Delay(_options.LatencyMs);
}
