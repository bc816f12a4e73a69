using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Data;
using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Prueba de impresión real: crea un trabajo con un <b>código de desafío</b> aleatorio,
/// lo manda a la impresora y observa la cola del sistema hasta que el trabajo la abandona.
///
/// <para>¿Por qué la cola como criterio? Porque en una impresora POS casi todos los
/// fallos visibles son de la impresora, no del software: sin papel, con la tapa
/// abierta, fuera de línea o atascada. En todos esos casos el spooler se queda con
/// el trabajo —en estado de error— y no lo suelta. Un trabajo que sale de la cola
/// es el mejor indicio de impresión que hay sin inventarse un acuse inexistente.</para>
///
/// <para>Lo queda <b>sin confirmar</b> son dos cosas y ambas quedan dichas con
/// palabras: o la impresora no reportó sus trabajos a la cola (el estado es
/// "enviado"), o siguió imprimiendo al cerrarse el plazo (también "enviado", pero
/// dejando claro que el trabajo seguía en vuelo). Impresoras de red lentas e
/// impresoras USB antiguas caben ahí; tratarlas como fallo sería un falso negativo.</para>
///
/// <para>El código del desafío es la defensa contra falsos positivos: el operador
/// compara lo impreso con el código en pantalla antes de confirmar, y un
/// autoconfirmado queda señalado con null <c>OperatorConfirmed</c>.</para>
/// </summary>
public sealed class PrintingSelfTest
{
    /// <summary>Alfabeto sin letras ambiguas (I, O) ni cifras confundibles (0, 1).</summary>
    private const string ChallengeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// 32 symbols in 6 positions give 32^6 = 1,073,741,824 possible codes.
    /// </summary>
    private const int ChallengeLength = 6;

    private readonly IPrinterResolver _resolver;
    private readonly IReceiptPrinter _rawPrinter;
    private readonly IReceiptImagePrinter _imagePrinter;
    private readonly ISalesReportRenderer _renderer;
    private readonly IPrintJobWatcher _jobWatcher;
    private readonly IPrintingSettingsStore _settings;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _spoolerWait;
    private readonly ILogger<PrintingSelfTest> _logger;

    public PrintingSelfTest(
        IPrinterResolver resolver,
        IReceiptPrinter rawPrinter,
        IReceiptImagePrinter imagePrinter,
        ISalesReportRenderer renderer,
        IPrintJobWatcher jobWatcher,
        IPrintingSettingsStore settings,
        TimeProvider clock,
        TimeSpan spoolerWait,
        ILogger<PrintingSelfTest> logger)
    {
        _resolver = resolver;
        _rawPrinter = rawPrinter;
        _imagePrinter = imagePrinter;
        _renderer = renderer;
        _jobWatcher = jobWatcher;
        _settings = settings;
        _clock = clock;
        _spoolerWait = spoolerWait;
        _logger = logger;
    }

    public async Task<SelfTestResult> RunAsync(CancellationToken cancellationToken)
    {
        // One timestamp serves the printed sheet and the stored record, so both show the same
        // moment.
        var now = _clock.GetUtcNow().UtcDateTime;

        var resolution = _resolver.Resolve();
        // No code exists yet, so this record carries no printer and no challenge code.
        if (resolution.Name is null)
        {
            return Record(Fail(SelfTestLevel.Resolution,
                resolution.Reason ?? "No hay ninguna impresora disponible."), null, now);
        }
        // The printer name is known but no code was generated, so nothing was sent to the printer.
        if (!resolution.Printable)
        {
            return Record(Fail(SelfTestLevel.Aptitude,
                resolution.Reason ?? "La impresora seleccionada no puede imprimir.", resolution), resolution.Name, now);
        }

        var code = NewChallengeCode();
        // The watcher finds the job by an exact match on this name, so the same string must go to
        // both the print call and the watcher.
        var documentName = "VALVATRA POS - Prueba " + code;

        try
        {
            await PrintAsync(resolution, code, documentName, now, cancellationToken).ConfigureAwait(false);
        }
        catch (CapabilityException ex)
        {
            // The exception message goes into the record unchanged.
            return Record(Fail(SelfTestLevel.Print, ex.Message, resolution, code), resolution.Name, now);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it propagates without a record. Any other
            // error is logged and recorded as a print failure.
            _logger.LogWarning(ex, "printing: el self-test falló al imprimir en '{Printer}'.", resolution.Name);
            return Record(Fail(SelfTestLevel.Print,
                $"No se pudo enviar el trabajo a '{resolution.Name}': {ex.Message}", resolution, code), resolution.Name, now);
        }

        // Cancellation inside the wait also propagates unrecorded. Every other path below ends in
        // exactly one Record call.
        var observation = await _jobWatcher
            .WaitForCompletionAsync(resolution.Name, documentName, _spoolerWait, cancellationToken)
            .ConfigureAwait(false);

        // Only Faulted counts as "failed". StillQueued and NeverSeen are both "submitted", and
        // LeftQueue is the only case that claims printing. If Detail is null, the concatenation
        // for StillQueued leaves only the code reminder.
        var result = observation.Outcome switch
        {
            PrintJobOutcome.Faulted => Fail(SelfTestLevel.Spooler, observation.Detail ?? "El trabajo falló en la cola.", resolution, code),
            PrintJobOutcome.StillQueued => new SelfTestResult(
                "submitted", SelfTestLevel.Spooler, code, resolution.Name, PrinterResolver.KindToWire(resolution.Kind),
                observation.Detail + $" Verifique que la hoja tenga el código {code}."),
            PrintJobOutcome.LeftQueue => new SelfTestResult(
                "printed-unconfirmed", SelfTestLevel.Spooler, code, resolution.Name, PrinterResolver.KindToWire(resolution.Kind),
                $"El trabajo salió de la cola de '{resolution.Name}'. Verifique que la hoja tenga el código {code}."),
            // NeverSeen no afirma que haya salido: el sobre del trabajo es un acuse de
            // envío al spooler, y cuando el spooler no reporta sus trabajos no hay nada
            // más con lo que hablar de impresión.
            _ => new SelfTestResult(
                "submitted", SelfTestLevel.Print, code, resolution.Name, PrinterResolver.KindToWire(resolution.Kind),
                $"El trabajo se envió a '{resolution.Name}'. {observation.Detail} " +
                $"Verifique que la hoja tenga el código {code}."),
        };

        return Record(result, resolution.Name, now);
    }

    private Task PrintAsync(PrinterResolution resolution, string code, string documentName, DateTime nowUtc, CancellationToken cancellationToken)
    {
        switch (resolution.Kind)
        {
            case PrinterKind.ThermalRaw:
                // Name is non-null because of the check at the top of RunAsync. The raw sheet gets
                // local time, while the image receipt gets the UTC value as IssuedAt.
                var payload = SpoolerReceiptPrinter.BuildTestPage(code, resolution.Name!, nowUtc.ToLocalTime());
                return _rawPrinter.PrintPayloadAsync(payload, documentName, cancellationToken);

            default:
                // Hoja de prueba con forma de comprobante, imagen en fuente TrueType: validamos la MISMA ruta
                // que imprimirá todo lo demás en esta impresora, no un panel de vista previa del navegador.
                var receipt = BuildFixtureReceipt(code, resolution.Name!, nowUtc);
                var payloads = _renderer.RenderReceiptImages(receipt, new ReceiptRenderOptions());
                return _imagePrinter.PrintImagesAsync(payloads, documentName, cancellationToken);
        }
    }

    /// <summary>
    /// Comprobante de prueba con una sola línea de importe unitario: lleva el código del
    /// desafío como número de documento y el nombre de la impresora en la dirección.
    /// </summary>
    internal static SaleReceiptModel BuildFixtureReceipt(string code, string printerName, DateTime issuedAtUtc)
        => new SaleReceiptModel
        {
            CompanyName = "PRUEBA DE IMPRESION",
            CompanyTradeName = "VALVATRA POS",
            DocumentTypeLabel = "HOJA DE PRUEBA",
            DocumentNumber = code,
            IssuedAt = issuedAtUtc,
            CashierName = "Agente local",
            CustomerName = "CODIGO " + code,
            CustomerAddress = printerName,
            Lines =
            [
                new SaleReceiptLine
                {
                    // Quantity 1 × UnitPrice 1 = 1. With the 0% tax below, TaxAmount is 0, and
                    // SubtotalNet, SubTotal and Total all stay at 1, so the fixture adds up.
                    Sku = "TEST",
                    Description = "Prueba de impresion " + code,
                    Quantity = 1m,
                    UnitPrice = 1m,
                    LineSubTotal = 1m,
                    LineTotal = 1m,
                    UomCode = "UND",
                },
            ],
            Taxes =
            [
                new SaleReceiptTaxLine
                {
                    Label = "IVA",
                    Rate = 0m,
                    TaxableBase = 1m,
                    TaxAmount = 0m,
                },
            ],
            SubtotalNet = 1m,
            SubTotal = 1m,
            Total = 1m,
        };

    /// <summary>
    /// Without a resolution, both printer name and kind stay null. Without a code, ChallengeCode
    /// stays null.
    /// </summary>
    private SelfTestResult Fail(SelfTestLevel level, string detail, PrinterResolution? resolution = null, string? code = null)
        => new("failed", level, code, resolution?.Name, resolution is null ? null : PrinterResolver.KindToWire(resolution.Kind), detail);

    private SelfTestResult Record(SelfTestResult result, string? printerName, DateTime nowUtc)
    {
        // OperatorConfirmed is always null when a run is recorded, and the result detail is stored
        // as the operator-facing text.
        _settings.RecordSelfTest(new PrintingSelfTestRecord(
            AtUtc: nowUtc,
            Outcome: result.Outcome,
            Printer: printerName,
            Code: result.ChallengeCode,
            Confirmed: null,
            Detail: result.Detail));

        // The level is logged as its numeric value.
        _logger.LogInformation("printing: self-test {Outcome} en nivel {Level} sobre '{Printer}' (código {Code}).",
            result.Outcome, (int)result.Level, printerName ?? "-", result.ChallengeCode ?? "-");

        return result;
    }

    /// <summary>
    /// State 0 is unused. The static lambda means nothing is captured per call.
    /// </summary>
    private static string NewChallengeCode()
        => string.Create(ChallengeLength, 0, static (span, _) =>
        {
            for (var i = 0; i < span.Length; i++)
            {
                // Each character is drawn independently and uniformly from the 32 symbols.
                span[i] = ChallengeAlphabet[Random.Shared.Next(ChallengeAlphabet.Length)];
            }
        });
}
