using System.Text.Json;
using System.Text.Json.Serialization;
using Valvatra.Pos.Agent.Data;
using Valvatra.Sales.Reports;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Printing as a job capability. Describe and health follow the current printer resolution, the job
/// routes print, and contract 2 adds routes to list, select and test printers.
/// </summary>
public sealed class PrintingCapabilityModule : IPosCapabilityModule
{
    public const string CapabilityName = "printing";

    /// <summary>
    /// Opciones de deserialización del modelo de documento — nombres sin distinguir
    /// mayúsculas + enums por nombre.
    /// </summary>
    private static readonly JsonSerializerOptions ModelJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// These are capability contract versions negotiated per route set. They are separate from the
    /// ContractVersion of a document model.
    /// </summary>
    private const int Version1 = 1;
    private const int Version2 = 2;

    private readonly IPrinterResolver _resolver;
    private readonly IPrintingSettingsStore _settings;
    private readonly PrintingSelfTest _selfTest;
    private readonly IReceiptPrinter _printer;
    private readonly IReceiptImagePrinter _imagePrinter;
    private readonly ISalesReportRenderer _renderer;
    private readonly TimeProvider _clock;

    public PrintingCapabilityModule(
        IPrinterResolver resolver,
        IPrintingSettingsStore settings,
        PrintingSelfTest selfTest,
        IReceiptPrinter printer,
        IReceiptImagePrinter imagePrinter,
        ISalesReportRenderer renderer,
        TimeProvider clock)
    {
        _resolver = resolver;
        _settings = settings;
        _selfTest = selfTest;
        _printer = printer;
        _imagePrinter = imagePrinter;
        _renderer = renderer;
        _clock = clock;
    }

    public string Name => CapabilityName;

    public IReadOnlyList<int> SupportedVersions => [Version1, Version2];

    public CapabilityKind Kind => CapabilityKind.Job;

    public CapabilityDescriptor Describe()
    {
        var resolution = _resolver.Resolve();

        // Limits are omitted only when no printer name resolved. A named but unusable printer
        // still reports its details alongside the unavailable state.
        return new CapabilityDescriptor(
            Name: Name,
            Versions: SupportedVersions,
            Kind: "job",
            Status: resolution.IsUsable ? "ready" : "unavailable",
            RequiresSession: ["pairing", "device"],
            Limits: resolution.Name is null
                ? null
                : new
                {
                    printer = resolution.Name,
                    source = resolution.Source.ToString().ToLowerInvariant(),
                    tipoImpresora = PrinterResolver.KindToWire(resolution.Kind),
                    printable = resolution.Printable,
                    reason = resolution.Reason,
                });
    }

    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken)
    {
        // Un job no necesita sesión viva: si no hay una impresora usable, la salud es `unavailable`.
        var resolution = _resolver.Resolve();
        return Task.FromResult(resolution.IsUsable
            ? new CapabilityHealth("ready")
            : new CapabilityHealth("unavailable", resolution.Reason ?? "No hay una impresora disponible."));
    }

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        // Operaciones DE TRABAJO — estables en toda versión:
        routes.MapJob("print-receipt", PrintReceiptAsync);
        routes.MapJob("print-document", PrintDocumentAsync);

        // Operaciones de ADMINISTRACIÓN — solo en contrato 2. Un POS que negocia la 1
        // solo tiene la prueba de impresión en su forma heredada.
        if (routes.Version == Version1)
        {
            // The early return keeps contract 1 from seeing confirm-test, list-printers,
            // get-settings and set-printer.
            routes.MapCommand("test-print", LegacyTestPrintAsync);
            return;
        }

        routes.MapCommand("test-print", TestPrintAsync);
        routes.MapCommand("confirm-test", ConfirmTestAsync);
        routes.MapQuery("list-printers", ListPrintersAsync);
        routes.MapQuery("get-settings", GetSettingsAsync);
        routes.MapCommand("set-printer", SetPrinterAsync);
    }

    /// <summary>
    /// Corre la prueba de impresión (ver <see cref="PrintingSelfTest"/>) y devuelve
    /// el resultado estructurado.
    /// </summary>
    private async Task<object> TestPrintAsync(CapabilityContext context, CancellationToken cancellationToken)
        => await _selfTest.RunAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Ruta HEREDADA del contrato 1: corre la misma prueba pero devuelve la forma
    /// antigua, `Printed`/`Printer`.
    /// </summary>
    private async Task<object> LegacyTestPrintAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var result = await _selfTest.RunAsync(cancellationToken).ConfigureAwait(false);

        // Printed reports whether the outcome meets the configured gate, not merely whether a page
        // was sent.
        return new TestPrintResult(
            Printed: SelfTestOutcomes.SatisfiesConfiguredGate(result.Outcome),
            Printer: result.PrinterName);
    }

    /// <summary>
    /// Contrato 2: el operador confirma desde el POS el resultado de la prueba con el
    /// código impreso en la hoja. Si el código no corresponde a la última prueba, se
    /// rechaza.
    /// </summary>
    private async Task<object> ConfirmTestAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<ConfirmTestRequest>(cancellationToken).ConfigureAwait(false);
        // Rejected before touching settings, so a blank code never reaches the challenge
        // comparison.
        if (request is null || string.IsNullOrWhiteSpace(request.ChallengeCode))
        {
            throw new CapabilityException(
                "printing.invalid_request",
                "Falta el código de la prueba a confirmar.",
                retryable: false);
        }

        // Only the return value decides success: false maps to the stale-challenge error below,
        // never to a recorded answer.
        var applied = _settings.ConfirmSelfTest(request.ChallengeCode, request.Confirmed, _clock.GetUtcNow().UtcDateTime);

        return applied
            ? BuildSettingsResult()
            : throw new CapabilityException(
                "printing.stale_challenge",
                "Ese código no corresponde a la última prueba de impresión. "
                + "Vuelva a probar e ingrese el código de la hoja nueva.",
                retryable: false);
    }

    /// <summary>
    /// Lista todas las impresoras que ve el agente, con su aptitud (`Printable`,
    /// `Selectable`) y su motivo, junto con la impresora resuelta actualmente.
    /// </summary>
    private Task<object> ListPrintersAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // This refreshes the resolver's catalog cache, so the Resolve below works from the same
        // listing.
        var printers = _resolver.ListPrinters();

        var items = printers
            .Select(p => new PrinterListItem(p.Name, p.Driver, p.Port, p.IsDefault, p.Printable, p.Selectable, p.Reason, PrinterResolver.KindToWire(p.SuggestedKind)))
            .ToList();

        return Task.FromResult<object>(new ListPrintersResult(items, Project(_resolver.Resolve())));
    }

    private Task<object> GetSettingsAsync(CapabilityContext context, CancellationToken cancellationToken)
        => Task.FromResult<object>(BuildSettingsResult());

    private async Task<object> SetPrinterAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<SetPrinterRequest>(cancellationToken).ConfigureAwait(false);
        if (request is null || string.IsNullOrWhiteSpace(request.PrinterName))
        {
            throw new CapabilityException(
                "printing.invalid_request",
                "Falta el nombre de la impresora a seleccionar.",
                retryable: false);
        }

        var name = request.PrinterName.Trim();
        // Validated against a fresh listing rather than the cached one, so a printer installed
        // moments ago can be chosen right away.
        var printer = _resolver.ListPrinters()
            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        if (printer is null)
        {
            throw new CapabilityException(
                "printing.unknown_printer",
                $"La impresora '{name}' no está instalada en este equipo o el agente no puede verla.",
                retryable: false);
        }

        // Se rechaza lo inapropiado: la elección queda recordada, así que dejar pasar
        // un PDF virtual acá derivaría en mandar comprobantes a imprimir en aire.
        if (!printer.Selectable)
        {
            // Selectable, not Printable, is the gate for remembering a choice. The printer list
            // reports both.
            throw new CapabilityException(
                "printing.unusable_printer",
                $"'{name}' no sirve para imprimir comprobantes: {printer.Reason}",
                retryable: false);
        }

        // Tipo explícito del operador, o el sugerido por la impresora.
        var kind = !string.IsNullOrWhiteSpace(request.Kind)
                   && PrinterResolver.TryParseKind(request.Kind, out var parsed)
            ? parsed
            : printer.SuggestedKind;

        // A blank or unrecognised Kind falls back to the suggested kind instead of failing. The
        // kind is always stored in wire form.
        _settings.SetPrinter(printer.Name, PrinterResolver.KindToWire(kind));
        return BuildSettingsResult();
    }

    /// <summary>
    /// Imprime el contenido ya armado que manda el POS (en base64) en la impresora
    /// resuelta.
    /// </summary>
    private async Task<object> PrintReceiptAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Resolved before reading the body, so a missing printer fails fast with a retryable
        // error. The resolved name is what the result reports.
        var resolution = EnsurePrinterAvailable();

        var request = await context.ReadBodyAsync<PrintReceiptRequest>(cancellationToken).ConfigureAwait(false);

        byte[] payload;
        try
        {
            // A null body and a null payload both become empty and get the same rejection as an
            // empty payload below.
            payload = request?.ResolvePayload() ?? [];
        }
        catch (FormatException)
        {
            // Base64 decoding throws FormatException on malformed input. It is mapped to a
            // non-retryable request error.
            throw new CapabilityException(
                "printing.invalid_request",
                "El contenido a imprimir no es un base64 válido.",
                retryable: false);
        }

        if (payload.Length == 0)
        {
            throw new CapabilityException(
                "printing.invalid_request",
                "El contenido a imprimir está vacío.",
                retryable: false);
        }

        await _printer.PrintPayloadAsync(payload, "VALVATRA POS - Recibo", cancellationToken).ConfigureAwait(false);

        return new PrintReceiptResult(Printed: true, resolution.Name);
    }

    /// <summary>
    /// Render tipado (`print-document`). El POS manda el MODELO del documento tipado;
    /// el agente lo rasteriza y lo imprime como páginas de impresora
    /// (<see cref="IReceiptImagePrinter"/>).
    /// </summary>
    private async Task<object> PrintDocumentAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        var request = await context.ReadBodyAsync<PrintDocumentRequest>(cancellationToken).ConfigureAwait(false)
            ?? throw new CapabilityException(
                "printing.invalid_request",
                "El request de impresión está vacío.",
                retryable: false);

        // Model contract version, independent of the capability version: contract 2 routes still
        // accept only model version 1 or lower.
        if (request.ContractVersion > 1)
        {
            throw new CapabilityException(
                "printing.unsupported_contract",
                $"Versión de contrato de modelo no soportada (recibida {request.ContractVersion}, " +
                "máxima soportada 1). Actualice el agente.",
                retryable: false);
        }

        // Availability comes from the image printer. The resolver is consulted only for a readable
        // reason, and the error is retryable because a printer may be installed or selected later.
        if (!_imagePrinter.IsAvailable)
        {
            throw new CapabilityException(
                "printing.no_printer",
                _resolver.Resolve().Reason ?? "No hay una impresora disponible en el equipo.",
                retryable: true);
        }

        var options = request.Options ?? new ReceiptRenderOptions();
        // Every page is rendered before anything is sent, so an unknown type or unreadable model
        // fails without partial output.
        var pages = RenderDocument(request.DocumentType, request.Model, options);

        await _imagePrinter.PrintImagesAsync(pages, "VALVATRA POS - " + request.DocumentType, cancellationToken)
            .ConfigureAwait(false);

        // Pages is the number of rendered images sent to the printer.
        return new PrintDocumentResult(Printed: true, Pages: pages.Count, DocumentType: request.DocumentType);
    }

    /// <summary>
    /// Despacha por `documentType` al renderer del modelo correspondiente. Un tipo
    /// desconocido o un modelo que no se puede leer es un error FIRME (no se
    /// reintenta): el agente no puede rasterizar lo que no entiende.
    /// </summary>
    private IReadOnlyList<byte[]> RenderDocument(
        string documentType, JsonElement model, ReceiptRenderOptions options)
    {
        // Matching is exact and case-sensitive. A new document type needs both a case here and a
        // renderer method.
        return documentType switch
        {
            "sale-receipt" => _renderer.RenderReceiptImages(Deserialize<Valvatra.Sales.Reports.Models.SaleReceiptModel>(model), options),
            "lot-dispatch" => _renderer.RenderLotDispatchImages(Deserialize<Valvatra.Sales.Reports.Models.LotDispatchReceiptModel>(model), options),
            "coupon-voucher" => _renderer.RenderCouponVoucherImages(Deserialize<Valvatra.Sales.Reports.Models.CouponVoucherModel>(model), options),
            "card-payment-voucher" => _renderer.RenderCardPaymentVoucherImages(Deserialize<Valvatra.Sales.Reports.Models.CardPaymentVoucherModel>(model), options),
            "cash-open" => _renderer.RenderCashOpenImages(Deserialize<Valvatra.Sales.Reports.Models.CashOpenReceiptModel>(model), options),
            "cash-close" => _renderer.RenderCashCloseImages(Deserialize<Valvatra.Sales.Reports.Models.CashCloseReceiptModel>(model), options),
            "cash-movement" => _renderer.RenderCashMovementImages(Deserialize<Valvatra.Sales.Reports.Models.CashMovementReceiptModel>(model), options),
            "credit-payment-receipt" => _renderer.RenderCreditPaymentReceiptImages(Deserialize<Valvatra.Sales.Reports.Models.CreditPaymentReceiptModel>(model), options),
            "price-label" => _renderer.RenderPriceLabelImages(Deserialize<Valvatra.Sales.Reports.Models.PriceLabelModel>(model), options),
            _ => throw new CapabilityException(
                "printing.unknown_document_type",
                $"Tipo de documento desconocido: '{documentType}'.",
                retryable: false),
        };
    }

    private static T Deserialize<T>(JsonElement model)
    {
        try
        {
            // A JSON null literal deserializes to null and gets the same invalid-model error as
            // malformed JSON.
            return JsonSerializer.Deserialize<T>(model, ModelJsonOptions)
                ?? throw new CapabilityException(
                    "printing.invalid_request",
                    "El modelo del documento a imprimir es inválido.",
                    retryable: false);
        }
        catch (JsonException ex)
        {
            // The serializer's message is appended so the POS sees the parser's detail.
            throw new CapabilityException(
                "printing.invalid_request",
                "El modelo del documento a imprimir es inválido: " + ex.Message,
                retryable: false);
        }
    }

    private PrintingSettingsResult BuildSettingsResult()
    {
        var resolution = _resolver.Resolve();
        var settings = _settings.Get();
        var test = settings.LastTest;

        // El resultado solo cuenta si corresponde a la impresora en uso: uno viejo de otra
        // impresora no debe marcarse como probado.
        var matchesResolved = test.Printer is not null
            && string.Equals(test.Printer, resolution.Name, StringComparison.OrdinalIgnoreCase);

        // With no resolved printer, Name is null, so a recorded test never counts as matching.
        return new PrintingSettingsResult(
            settings.PrinterName,
            settings.Kind,
            Project(resolution),
            new LastSelfTestView(test.AtUtc, test.Outcome, test.Printer, test.Code, test.Confirmed, test.Detail, matchesResolved));
    }

    /// <summary>
    /// Source is sent as the lower-cased enum name, for example WindowsDefault becomes
    /// "windowsdefault". Describe builds the same shape inline.
    /// </summary>
    private static ResolvedPrinterView Project(PrinterResolution resolution)
        => new(resolution.Name, resolution.Source.ToString().ToLowerInvariant(), PrinterResolver.KindToWire(resolution.Kind), resolution.Printable, resolution.Reason);

    private PrinterResolution EnsurePrinterAvailable()
    {
        var resolution = _resolver.Resolve();
        // Retryable: the POS may try again once the operator installs or selects a printer.
        if (!resolution.IsUsable)
        {
            throw new CapabilityException(
                "printing.no_printer",
                resolution.Reason ?? "No hay una impresora disponible en el equipo.",
                retryable: true);
        }

        return resolution;
    }
}

/// <summary>Resultado de la ruta heredada <c>test-print</c> (contrato 1).</summary>
/// <param name="Printed">True si el resultado de la prueba satisface el criterio configurado.</param>
/// <param name="Printer">La impresora que el agente usó de verdad.</param>
public sealed record TestPrintResult(
    [property: JsonPropertyName("printed")] bool Printed,
    [property: JsonPropertyName("printer")] string? Printer);
