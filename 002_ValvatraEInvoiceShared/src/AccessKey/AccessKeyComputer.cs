/*
 * Concatenates nine fixed-width, all-digit segments in a fixed order (8+2+13+1+3+3+9+8+1 = 48
 * digits) and appends their module-11 check digit, giving a 49-character key.
 */
using System.Text;

namespace Valvatra.EInvoice.Shared.AccessKey;

public class AccessKeyComputer : IAccessKeyGenerator
{
    public string Compute(AccessKeySegments s)
    {
        var sb = new StringBuilder(48);
        sb.Append(Segment(s.FechaEmision, 8, nameof(s.FechaEmision)));
        sb.Append(Segment(s.CodDoc, 2, nameof(s.CodDoc)));
        sb.Append(Segment(s.Ruc, 13, nameof(s.Ruc)));
        sb.Append(Segment(s.Ambiente, 1, nameof(s.Ambiente)));
        sb.Append(Segment(s.Establecimiento, 3, nameof(s.Establecimiento)));
        sb.Append(Segment(s.PuntoEmision, 3, nameof(s.PuntoEmision)));
        sb.Append(Segment(s.Secuencial, 9, nameof(s.Secuencial)));
        sb.Append(Segment(s.CodigoNumerico, 8, nameof(s.CodigoNumerico)));
        sb.Append(Segment(s.TipoEmision, 1, nameof(s.TipoEmision)));
        var key = sb.ToString();
        return key + AccessKeyCheckDigit.Compute(key);
    }

    /// <summary>
    /// Rejects any value that is null, empty, of the wrong length or not all ASCII digits with an
    /// ArgumentException naming the segment. Values are not padded here, so the check digit only
    /// ever sees digits.
    /// </summary>
    private static string Segment(string value, int length, string name)
    {
        if (string.IsNullOrEmpty(value) || value.Length != length || !value.All(char.IsAsciiDigit))
        {
            throw new ArgumentException($"El segmento '{name}' de la clave de acceso debe tener {length} dígitos numéricos.", name);
        }

        return value;
    }
}
