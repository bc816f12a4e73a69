using Valvatra.Pos.Agent.Data;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Regla única de resolución de la impresora, en este orden estricto:
///
///   1. Configuración explícita (`Printing:PrinterName`) — gana siempre, gestionada.
///   2. Selección del usuario (`printer.printerName`, fijada desde el POS con
///      "Seleccionar impresora"). Las dos son claves distintas para que la
///      configuración gestionada nunca se pise desde el POS.
///   3. Si el equipo tiene exactamente UNA impresora candidata, se usa. (Una
///      impresora "que existe pero no sirve" no cuenta como candidata.)
///   4. Predeterminada de Windows si es usable.
///   5. Ninguna: resultado vacío con un motivo legible.
///
/// Deliberadamente ausente: "la primera de la lista si falla el resto". Si no hay
/// nada claro que elegir, el agente no adivina, devuelve el error y deja que el
/// usuario elija en el POS.
/// </summary>
public sealed class PrinterResolver : IPrinterResolver
{
    /// <summary>
    /// Resolve reuses a catalog listing younger than this window instead of enumerating printers
    /// again. ListPrinters always lists and refreshes it.
    /// </summary>
    private static readonly TimeSpan CatalogWindow = TimeSpan.FromSeconds(2);

    private const string NoPrintersReason = "No hay ninguna impresora instalada que el agente pueda usar. "
                                            + "Instale una y selecciónela desde el POS.";

    private readonly IPrinterCatalog _catalog;
    private readonly IPrintingSettingsStore _settings;
    private readonly string? _configuredPrinter;
    private readonly TimeProvider _clock;
    private readonly ILogger<PrinterResolver> _logger;

    private readonly Lock _catalogGate = new();
    private IReadOnlyList<PrinterInfo>? _cachedCatalog;
    private DateTimeOffset _cachedAt;

    public PrinterResolver(
        IPrinterCatalog catalog,
        IPrintingSettingsStore settings,
        string? configuredPrinter,
        ILogger<PrinterResolver> logger,
        TimeProvider? clock = null)
    {
        _catalog = catalog;
        _settings = settings;
        // Blank or whitespace-only configuration means no managed printer, so rule 1 is skipped.
        // Otherwise the trimmed name is what gets matched.
        _configuredPrinter = string.IsNullOrWhiteSpace(configuredPrinter) ? null : configuredPrinter.Trim();
        _clock = clock ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>
    /// Always queries the catalog and refreshes the cache, so a Resolve shortly after sees the same
    /// printers the operator was shown.
    /// </summary>
    public IReadOnlyList<PrinterInfo> ListPrinters()
    {
        var printers = _catalog.List();
        lock (_catalogGate)
        {
            _cachedCatalog = printers;
            _cachedAt = _clock.GetUtcNow();
        }

        return printers;
    }

    public PrinterResolution Resolve()
    {
        // Checked before reading the catalog or settings. On an unsupported platform not even an
        // explicit configuration applies.
        if (!_catalog.IsSupported)
        {
            return PrinterResolution.None("La impresión solo está soportada en Windows.");
        }

        var printers = CachedCatalog();
        var settings = _settings.Get();

        // 1. Configuración explícita: gana aunque el catálogo no la vea — el operador lo
        //    fijó a propósito y sabe de qué impresora se trata.
        if (_configuredPrinter is not null)
        {
            return FromConfigured(printers, settings);
        }

        // 2. Selección del usuario.
        var selected = settings.PrinterName;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            // A stored selection that is no longer installed ends here with an error. It never
            // falls through to the single-candidate or default rules.
            return FromSelected(printers, selected!.Trim(), settings);
        }

        if (printers.Count == 0)
        {
            return PrinterResolution.None(NoPrintersReason);
        }

        // Only Printable entries count for rule 3. The default lookup below still scans every
        // printer, fit or not.
        var candidates = printers.Where(p => p.Printable).ToList();

        // 3. Una sola candidata: no hay nada que decidir.
        if (candidates.Count == 1)
        {
            return Accept(candidates[0], PrinterSource.SingleCandidate, settings);
        }

        // 4. Predeterminada de Windows, siempre que sea usable. Una predeterminada que no
        //    es apta (p. ej. un driver virtual) no se usa: se pide selección explícita.
        var defaultPrinter = printers.FirstOrDefault(p => p.IsDefault);
        // A default that exists but is unfit yields an error even when several candidates exist.
        // The generic several-printers message applies only when no printer is marked default.
        if (defaultPrinter is not null)
        {
            if (defaultPrinter.Printable)
            {
                return Accept(defaultPrinter, PrinterSource.WindowsDefault, settings);
            }

            _logger.LogInformation(
                "pos-agent: la impresora por defecto '{Printer}' no es apta ({Reason}). "
                + "Se requiere selección explícita.",
                defaultPrinter.Name, defaultPrinter.Reason);
            return PrinterResolution.None(
                $"La impresora por defecto del equipo ('{defaultPrinter.Name}') no sirve para " +
                $"imprimir comprobantes: {defaultPrinter.Reason} Seleccione otra impresora desde el POS.");
        }

        // 5. Nada resoluble para imprimir sola.
        return PrinterResolution.None(candidates.Count == 0
            ? NoPrintersReason
            : "Hay varias impresoras disponibles y ninguna seleccionada. Elija una desde el POS.");
    }

    private PrinterResolution FromConfigured(IReadOnlyList<PrinterInfo> printers, PrintingSettings settings)
    {
        var found = Find(printers, _configuredPrinter!);

        if (found is null)
        {
            _logger.LogWarning(
                "pos-agent: 'Printing:PrinterName' apunta a '{Printer}', que el servicio no ve entre las "
                + "impresoras instaladas.", _configuredPrinter);
            // Se respeta: la impresora puede instalarse más tarde y reaparecer sola.
            return new PrinterResolution(_configuredPrinter, PrinterSource.Configured, PrinterKind.PageImage, Printable: true, Reason: null);
        }

        // An unfit configured printer is still returned as printable. The catalog's reason is
        // passed along so the POS can still show why it was flagged.
        if (!found.Printable)
        {
            _logger.LogWarning(
                "pos-agent: la impresora configurada '{Printer}' no pasa el filtro de aptitud ({Reason}), "
                + "pero se usa por configuración explícita.", found.Name, found.Reason);
        }

        return new PrinterResolution(found.Name, PrinterSource.Configured, ResolveKind(found, settings), Printable: true, found.Reason);
    }

    private PrinterResolution FromSelected(
        IReadOnlyList<PrinterInfo> printers, string selectedName, PrintingSettings settings)
    {
        var found = Find(printers, selectedName);

        if (found is null)
        {
            // El selector se llena del catálogo, así que esto solo pasa si la impresora
            // se desinstaló (o el driver se cayó) después de seleccionarla.
            return PrinterResolution.None(
                $"La impresora seleccionada ('{selectedName}') ya no está disponible en el equipo. " +
                "Seleccione otra desde el POS.");
        }

        return Accept(found, PrinterSource.Selected, settings);
    }

    private static PrinterResolution Accept(PrinterInfo printer, PrinterSource source, PrintingSettings settings) =>
        new(printer.Name, source, ResolveKind(printer, settings), printer.Printable, printer.Reason);

    /// <summary>
    /// The stored kind applies only when the stored selection names this same printer (ignoring
    /// case) and the kind parses. Otherwise the printer's suggested kind wins, so a configured or
    /// single-candidate printer never inherits a kind saved for another printer.
    /// </summary>
    private static PrinterKind ResolveKind(PrinterInfo printer, PrintingSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.Kind)
        && string.Equals(settings.PrinterName, printer.Name, StringComparison.OrdinalIgnoreCase)
        && TryParseKind(settings.Kind, out var kind)
            ? kind
            : printer.SuggestedKind;

    private IReadOnlyList<PrinterInfo> CachedCatalog()
    {
        var now = _clock.GetUtcNow();
        lock (_catalogGate)
        {
            // The comparison is strict. If the catalog was listed at 10:00:00.0, a call at
            // 10:00:01.9 reuses it and one at 10:00:02.0 lists again.
            if (_cachedCatalog is not null && now - _cachedAt < CatalogWindow)
            {
                return _cachedCatalog;
            }
        }

        // Listed outside the lock so a slow catalog query does not hold up other readers.
        // Concurrent misses may each list, and the last write stays.
        var printers = _catalog.List();
        lock (_catalogGate)
        {
            _cachedCatalog = printers;
            _cachedAt = now;
        }

        return printers;
    }

    private static PrinterInfo? Find(IReadOnlyList<PrinterInfo> printers, string name) =>
        printers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public static string KindToWire(PrinterKind kind) => kind == PrinterKind.ThermalRaw ? "thermal-raw" : "page-image";

    /// <summary>
    /// Acepta `page-image` y `thermal-raw`, sin distinguir mayúsculas ni espacios
    /// alrededor. Cualquier otro valor no se reconoce.
    /// </summary>
    public static bool TryParseKind(string? wire, out PrinterKind kind)
    {
        // Null input reaches the default branch. Kind is set to PageImage there only because an
        // out parameter must be assigned.
        switch (wire?.Trim().ToLowerInvariant())
        {
            case "thermal-raw":
                kind = PrinterKind.ThermalRaw;
                return true;
            case "page-image":
                kind = PrinterKind.PageImage;
                return true;
            default:
                kind = PrinterKind.PageImage;
                return false;
        }
    }
}
