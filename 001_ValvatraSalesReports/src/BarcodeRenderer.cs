using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace Valvatra.Sales.Reports;

/// <summary>
/// Renderizador de códigos de barras a PNG en memoria (SkiaSharp + ZXing.Net).
/// Usado tanto por los cupones gráficos como por las imágenes diferidas de las
/// etiquetas y comprobantes térmicos.
/// </summary>
public static class BarcodeRenderer
{
    /// <summary>Renderiza <paramref name="code"/> al PNG indicado por <paramref name="symbology"/>.</summary>
    /// <param name="code">Código a codificar (con el check digit ya calculado si aplica, p. ej. EAN-13 y sus 12 o 13 dígitos).</param>
    /// <param name="symbology">
    /// Símbología solicitada. <see cref="BarcodeSymbology.Auto"/> intenta EAN-13 si el código tiene 12 o 13 dígitos
    /// numéricos válidos y, si no, degrada a Code 128.
    /// </param>
    /// <param name="effectiveSymbology">Símbología real usada tras resolver <see cref="BarcodeSymbology.Auto"/>.</param>
    /// <param name="widthPx">Ancho del bitmap en px.</param>
    /// <param name="heightPx">Alto del bitmap en px.</param>
    /// <returns>PNG (bytes). Vacío (<c>Array.Empty</c>) si no hay código o el render falla.</returns>
    public static byte[] Render(string code, BarcodeSymbology symbology, out BarcodeSymbology effectiveSymbology,
        int widthPx = 480, int heightPx = 120)
    {
        // Out parameters must be set on every path, so this runs before the empty-code return.
        // Outside Auto, the caller gets back the symbology it asked for.
        effectiveSymbology = symbology;

        if (string.IsNullOrWhiteSpace(code))
            return Array.Empty<byte>();

        string trimmed = code.Trim();

        // Resolver la auto-selección de símbología si se pidió Auto.
        BarcodeFormat format = symbology == BarcodeSymbology.Ean13 ? BarcodeFormat.EAN_13 : BarcodeFormat.CODE_128;
        if (symbology == BarcodeSymbology.Auto)
        {
            // A 13-digit code whose check digit does not match is not rejected here. It falls
            // through to Code 128 and prints as given.
            if (TryNormalizeEan13(trimmed, out string ean))
            {
                trimmed = ean;
                format = BarcodeFormat.EAN_13;
                effectiveSymbology = BarcodeSymbology.Ean13;
            }
            else
            {
                trimmed = code.Trim();
                format = BarcodeFormat.CODE_128;
                effectiveSymbology = BarcodeSymbology.Code128;
            }
        }

        // Any encoder or Skia failure, such as characters the format cannot encode, returns an
        // empty array instead of throwing. Callers must test for length zero.
        try
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = format,
                Options = new EncodingOptions
                {
                    Width = widthPx,
                    Height = heightPx,
                    Margin = 2,
                    PureBarcode = true
                }
            };

            PixelData pixels = writer.Write(trimmed);

            // The bitmap takes its size from the encoder output, not from widthPx and heightPx.
            // The copy below writes exactly pixels.Pixels.Length bytes, and the encoder may return
            // a different size than requested.
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height,
                SKColorType.Bgra8888, SKAlphaType.Premul));

            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);

            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Normaliza un código a EAN-13 de 13 dígitos aceptando 12 o 13 dígitos numéricos.
    /// Con 12 dígitos calcula el dígito verificador. Si ya trae 13 y el dígito verificador es consistente, se acepta tal cual.
    /// </summary>
    /// <param name="code">Código candidato.</param>
    /// <param name="normalized">EAN-13 de 13 dígitos resultante (vacío si no aplica).</param>
    /// <returns><c>true</c> si el código es normalizable a EAN-13.</returns>
    public static bool TryNormalizeEan13(string code, out string normalized)
    {
        normalized = string.Empty;

        if (string.IsNullOrWhiteSpace(code))
            return false;

        string trimmed = code.Trim();

        foreach (char c in trimmed)
        {
            // This uses an ASCII range test rather than char.IsDigit, since other Unicode digits
            // pass IsDigit and would break the c - '0' arithmetic.
            if (c < '0' || c > '9')
                return false;
        }

        switch (trimmed.Length)
        {
            case 12:
                normalized = trimmed + ComputeEan13CheckDigit(trimmed);
                return true;

            case 13:
                int expected = ComputeEan13CheckDigit(trimmed[..12]);
                int actual = trimmed[12] - '0';

                if (actual != expected)
                    return false;

                normalized = trimmed;
                return true;

            default:
                return false;
        }
    }

    // Algoritmo estándar EAN-13: peso 1 en las posiciones de índice par y peso 3 en las de índice impar;
    // el check digit es el número que hace al total múltiplo de 10.
    private static int ComputeEan13CheckDigit(string first12)
    {
        int sum = 0;

        for (int i = 0; i < 12; i++)
        {
            int digit = first12[i] - '0';
            sum += (i % 2 == 0) ? digit : digit * 3;
        }

        // The outer modulo maps a sum already divisible by 10 to 0 instead of 10. Example
        // 400638133393: 20 + 3×23 = 89, so the check digit is 1.
        return (10 - (sum % 10)) % 10;
    }
}
