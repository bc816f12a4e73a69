namespace Valvatra.Sales.Reports;

/// <summary>
/// Opciones de render de comprobantes térmicos, con defaults sensatos.
/// </summary>
public sealed class ReceiptRenderOptions
{
    public const int DefaultPaperWidthMm = 80;
    public const int MinPaperWidthMm = 40;
    public const int MaxPaperWidthMm = 120;

    public const int DefaultRasterDpi = 203;          // real de impresoras térmicas
    public const int MinRasterDpi = 72;
    public const int MaxRasterDpi = 600;

    public const int MinPageHeightMm = 60;
    public const int MaxPageHeightLimitMm = 3200;

    /// <summary>
    /// WithoutPageHeight and WithPageHeight copy these properties one by one. A new option must be
    /// added to both, or it is lost on copies and on the height fallback.
    /// </summary>
    public int PaperWidthMm { get; init; } = DefaultPaperWidthMm;
    public int Decimals { get; init; } = 2;
    public string TimeZoneId { get; init; } = "America/Guayaquil";
    public int RasterDpi { get; init; } = DefaultRasterDpi;

    /// <summary>
    /// Techo de altura del comprobante (mm). Null (default) deja el documento de alto libre.
    /// </summary>
    public int? MaxPageHeightMm { get; init; }

    /// <summary>Ancho del papel con default y acotado, para que el layout no explote con un valor raro.</summary>
    public int NormalizedWidthMm() => Math.Clamp(PaperWidthMm <= 0 ? DefaultPaperWidthMm : PaperWidthMm,
        MinPaperWidthMm, MaxPaperWidthMm);

    /// <summary>DPI de raster acotado y con default.</summary>
    public int NormalizedRasterDpi() => Math.Clamp(RasterDpi <= 0 ? DefaultRasterDpi : RasterDpi,
        MinRasterDpi, MaxRasterDpi);

    /// <summary>Techo de altura normalizado y acotado; null = altura libre.</summary>
    public int? NormalizedPageHeightMm()
    {
        int? raw = MaxPageHeightMm;

        // Zero or negative is treated like null, meaning no height ceiling.
        if (raw is null || raw.Value <= 0)
            return null;

        // Example: 30 becomes 60 and 5000 becomes 3200.
        return Math.Clamp(raw.Value, MinPageHeightMm, MaxPageHeightLimitMm);
    }

    /// <summary>Copia sin techo de altura, para el fallback cuando el contenido es mas largo que el rollo.</summary>
    public ReceiptRenderOptions WithoutPageHeight() => new()
    {
        PaperWidthMm = PaperWidthMm,
        Decimals = Decimals,
        TimeZoneId = TimeZoneId,
        RasterDpi = RasterDpi
    };

    /// <summary>Copia con un techo de altura explicito (null = sin techo), preservando el resto de opciones.</summary>
    /// <param name="pageHeightMm">Techo de altura en mm; null = sin techo.</param>
    public ReceiptRenderOptions WithPageHeight(int? pageHeightMm) => new()
    {
        PaperWidthMm = PaperWidthMm,
        Decimals = Decimals,
        TimeZoneId = TimeZoneId,
        RasterDpi = RasterDpi,
        MaxPageHeightMm = pageHeightMm
    };

    /// <summary>
    /// Convierte un instante en UTC a la hora local del tenant (<see cref="TimeZoneId"/>) para los comprobantes.
    /// Resuelve el timezone por ID y, si no existe en el SO o es inválido, devuelve el UTC sin convertir.
    /// </summary>
    /// <param name="utc">Instante a convertir (se trata como UTC).</param>
    public DateTime ToLocal(DateTime utc)
    {
        try
        {
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
            // SpecifyKind is needed because ConvertTimeFromUtc throws for a Local-kind value. The
            // incoming Kind is relabeled, not converted.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Only unknown or invalid zone IDs fall back here. The value comes back unchanged,
            // with its original Kind.
            return utc;
        }
    }
}
