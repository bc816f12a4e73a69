/*
 * Credit types exposed to COM clients; members take implicit values from 0 in declaration order,
 * so inserting or reordering renumbers them.
 */
using System.Runtime.InteropServices;

namespace GardeLix
{
    [ComVisible(true)]
    public enum ETipoCredito
    {
        Ninguno,
        Corriente,
        DiferidoCorriente,
        DiferidoConIntereses,
        DiferidoSinIntereses,
        MontoFijo,
        Redencion,
        Disensa,
        DiferidoConInteresesConMesesGracia,
        PagosVarios,
        DiferidoSinInteresesConMesesGracia,
        DiferidoPlus,
        Diferido
    }
}
