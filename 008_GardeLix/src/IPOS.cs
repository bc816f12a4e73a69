/*
 * Defines a dual COM interface for payment operations: port connection, paying, voiding, fetching
 * the last transaction and communication setup, each operation returning DatosRecepcion.
 */
using System.Runtime.InteropServices;

#pragma warning disable CS1591 // Falta comentario XML para tipos o miembros visibles públicamente
namespace GardeLix
{
    [ComVisible(true)]
    [Guid("373F3C0C-4CD9-4632-86F1-F7617C47E22D")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPOS
    {
        string Status { get; set; }

        /// <summary>
        /// Explicit DispIds give late-bound callers stable numbers, 1 to 9, one per method.
        /// </summary>
        [DispId(1)]
        bool GetTransaccionEnCurso();

        [DispId(2)]
        bool ConectarPuerto();

        [DispId(3)]
        bool DesconectarPuerto();

        [DispId(4)]
        DatosRecepcion ProcesarPago(DatosEnvio datos, bool MostrarPopUp = false);

        /// <summary>
        /// COM has no overloading, so each overload needs its own DispId; optional parameters
        /// become COM optional arguments.
        /// </summary>
        [DispId(5)]
        DatosRecepcion ProcesarPago(decimal BaseImponible, decimal Base0, decimal IVA, decimal Servicio, decimal Propina, decimal Impuesto, decimal Otros1, decimal Otros2, ETipoCredito TipoCredito, int Cuotas, bool MostrarPopUp = false, ETipoBilletera tipoBilletera = ETipoBilletera.Ninguna);

        [DispId(6)]
        DatosRecepcion AnularPago(DatosEnvio datos, bool MostrarPopUp = false);

        [DispId(7)]
        DatosRecepcion AnularPago(string NumReferencia, bool MostrarPopUp = false);

        [DispId(8)]
        DatosRecepcion ObtenerUltimaTransaccion(bool MostrarPopUp = false);

        [DispId(9)]
        void ConfigurarInterfazComunicacion(string puerto, int velocidad, int timeout);
    }
}
#pragma warning restore CS1591 // Falta comentario XML para tipos o miembros visibles públicamente
