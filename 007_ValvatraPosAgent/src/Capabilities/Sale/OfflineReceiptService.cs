using System.Text.Json;
using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Printing;
using Valvatra.Sales.Reports;
using Valvatra.Sales.Reports.Composition;
using Valvatra.Sales.Reports.Models;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

// Comprobantes offline-first: el recibo se COMPONE del snapshot + la config persistida
// (OfflineReceiptComposer) y se RENDERIZA con el renderizador canónico (ISalesReportRenderer),
// el mismo que usa el ticket en línea.
//
// Este servicio opera sobre IDocumentSnapshotStore y SnapshotDocumentSource, por lo que es
// testeable con fakes.
public sealed class OfflineReceiptService : IOfflineReceiptService
{
    private static readonly JsonSerializerOptions ModelJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IDocumentSnapshotStore _snapshots;
    private readonly ICatalogStore _catalog;
    private readonly SnapshotDocumentSource _source;
    private readonly ISalesReportRenderer _renderer;
    private readonly IReceiptImagePrinter _printer;
    private readonly ILogger<OfflineReceiptService> _logger;

    public OfflineReceiptService(
        IDocumentSnapshotStore snapshots,
        ICatalogStore catalog,
        SnapshotDocumentSource source,
        ISalesReportRenderer renderer,
        IReceiptImagePrinter printer,
        ILogger<OfflineReceiptService> logger)
    {
        _snapshots = snapshots;
        _catalog = catalog;
        _source = source;
        _renderer = renderer;
        _printer = printer;
        _logger = logger;
    }

    // Compone el modelo, persiste el snapshot por la referencia del cliente e intenta imprimir
    // una vez. Devuelve true si el comprobante salió a la impresora; si hay configuración de
    // emisor, queda persistido para la reimpresión.
    public async Task<bool> EmitAsync(
        Guid clientReference,
        OfflineReceiptSnapshot snapshot,
        string? documentNumber,
        string? accessKey,
        DateTime issuedAtUtc,
        CancellationToken cancellationToken)
    {
        var config = _catalog.GetReceiptConfig();
        // A missing config or a blank company name skips the whole emission: nothing is persisted,
        // so ReprintAsync will not find this receipt later, and false is returned.
        if (config is null || string.IsNullOrWhiteSpace(config.CompanyName))
        {
            _logger.LogWarning(
                "offline-receipt: sin configuración de recibo persistida (emisor); se omite la emisión del comprobante offline (pos::INV-POS-133).");
            return false;
        }

        var (model, paperWidthMm) = OfflineReceiptComposer.Compose(
            snapshot, config, documentNumber, accessKey, issuedAtUtc);

        var modelJson = JsonSerializer.Serialize(model, ModelJsonOptions);
        // The snapshot is stored, keyed by the client reference string, before any print attempt.
        // An unavailable or failing printer then still leaves the receipt available to
        // ReprintAsync.
        _snapshots.InsertOrGet(
            clientReference.ToString(),
            "sale-receipt",
            modelJson,
            paperWidthMm,
            issuedAtUtc);

        // The page count is dropped here. Callers only learn whether the receipt reached the
        // printer.
        var (printed, _) = await TryPrintAsync(model, paperWidthMm, cancellationToken);
        return printed;
    }

    public bool HasReceipt(Guid clientReference) =>
        _snapshots.Get(clientReference.ToString()) is not null;

    public async Task<ReprintOutcome> ReprintAsync(Guid clientReference, CancellationToken cancellationToken)
    {
        // Only the client reference identifies the receipt here. CompanyId is 0 and TransactionId is null.
        var document = await _source.GetReceiptAsync(
            new SaleDocumentKey(CompanyId: 0, TransactionId: null, ClientReference: clientReference),
            paperWidthMmOverride: null,
            cancellationToken: cancellationToken);
        if (document is null)
            return new ReprintOutcome(Found: false, Printed: false, Pages: 0);

        // The paper width comes from the loaded document, not from the current receipt config.
        var (printed, pages) = await TryPrintAsync(document.Model, document.Options.PaperWidthMm, cancellationToken);
        return new ReprintOutcome(Found: true, Printed: printed, Pages: pages);
    }

    // Imprime el despacho de lotes con el renderer canónico, en un trabajo de impresión distinto
    // al ticket de venta. Best-effort: si no hay impresora devuelve false.
    public async Task<bool> TryPrintLotDispatchAsync(
        LotDispatchReceiptModel model, int paperWidthMm, CancellationToken cancellationToken)
    {
        if (!_printer.IsAvailable)
        {
            _logger.LogWarning(
                "offline-dispatch: no hay impresora disponible; el despacho de lotes se recupera por la reimpresión.");
            return false;
        }

        // Any exception, including one raised by cancellation, is logged and turned into false
        // rather than rethrown.
        try
        {
            var pages = _renderer.RenderLotDispatchImages(model, new ReceiptRenderOptions { PaperWidthMm = paperWidthMm });
            await _printer.PrintImagesAsync(pages, "VALVATRA POS - Despacho de lotes", cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "offline-dispatch: fallo al imprimir el despacho de lotes; se recupera por la reimpresión.");
            return false;
        }
    }

    private async Task<(bool Printed, int Pages)> TryPrintAsync(
        SaleReceiptModel model, int paperWidthMm, CancellationToken cancellationToken)
    {
        // Checked before rendering, so no images are produced when there is no printer.
        if (!_printer.IsAvailable)
        {
            _logger.LogWarning(
                "offline-receipt: no hay impresora disponible; el comprobante quedó para reimpresión.");
            return (false, 0);
        }

        // Any exception, including cancellation, is logged and reported as (false, 0). The caller
        // can then still reprint.
        try
        {
            var pages = _renderer.RenderReceiptImages(model, new ReceiptRenderOptions { PaperWidthMm = paperWidthMm });
            await _printer.PrintImagesAsync(pages, "VALVATRA POS - Comprobante", cancellationToken);
            // Pages is non-zero only on success. An unavailable printer or a failure always
            // reports 0.
            return (true, pages.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "offline-receipt: fallo al imprimir el comprobante; quedó para reimpresión.");
            return (false, 0);
        }
    }
}
