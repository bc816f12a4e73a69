namespace Valvatra.Sales.Reports;

/// <summary>
/// Renderizador de códigos de barras a PNG en memoria (SkiaSharp + ZXing.Net).
/// Alias de retrocompatibilidad de <see cref="BarcodeRenderer"/> para el módulo de cupones.
/// </summary>
public static class CouponBarcode
{
    /// <summary>Renderiza el código al PNG solicitado (misma lógica que <see cref="BarcodeRenderer.Render"/>).</summary>
    /// <param name="code">Código a codificar.</param>
    /// <param name="widthPx">Ancho del bitmap en píxeles.</param>
    /// <param name="heightPx">Alto del bitmap en píxeles.</param>
    /// <returns>PNG (bytes). Vacío si no hay código o el render falla.</returns>
    public static byte[] RenderPng(string code, int widthPx = 480, int heightPx = 120)
        => BarcodeRenderer.Render(code, BarcodeSymbology.Code128, out _, widthPx, heightPx);
}
