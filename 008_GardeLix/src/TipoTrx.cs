/*
 * COM-visible transaction kinds, valued 0 to 3 in declaration order.
 */
using System.Runtime.InteropServices;

namespace GardeLix
{
    [ComVisible(true)]
    public enum TipoTrx
    {
        Pago,
        Anulacion,
        UltimaTrx,
        Cierre
    }
}
