/*
 * Declares, for COM clients as well, the numeric codes of the fields sent to and received from the
 * payment terminal, the fixed width of each field, and the wallet and connection choices. The send
 * codes run from 40 to 58 and the receive codes from 70 to 88, each set closed by a Fin value one
 * past its last field. Each width enum repeats the member names of its code enum, without Fin.
 */
using System.Runtime.InteropServices;

namespace GardeLix
{
    //Campos que se envían
    [ComVisible(true)]
    public enum ECodigos
    {
        NumReferencia = 40,
        TipoCredito = 41,
        Cuotas = 42,
        BaseImponible = 43,
        IVA = 44,
        Servicio = 45,
        Propina = 46,
        Impuesto = 47,
        NumTerminal = 48,
        Otros1 = 49,
        Otros2 = 50,
        Otros3 = 51,
        Otros4 = 52,
        Adicional1 = 53,
        Adicional2 = 54,
        Base0 = 55,
        TipoBilletera = 56,
        TipoTransaccion = 57, //Tipo de transaccion: 00,71,72,74
        FlagCierreLote = 58,

        Fin = 59
    }

    //Campos que se reciben
    [ComVisible(true)]
    public enum ECodigosRecepcion
    {
        TarjetaHabiente = 70,
        NumeroAprobacion = 71,
        NombreEmisor = 72,
        Referencia = 73,
        CodigoAdquiriente = 74,
        NombreAdquiriente = 75,
        NumeroTarjeta = 76,
        Lote = 77,
        CodigoTerminal = 78,
        CodigoComercio = 79,
        Fecha = 80,
        Hora = 81,
        CodigoResultado = 82,
        P57 = 83,
        Fijo = 84,
        IVACalculado = 85,
        TipoDifCuotas = 86,
        TipoLectura = 87,
        TipoTarjeta = 88,

        Fin = 89
    }

    [ComVisible(true)]
    public enum ELongitudes
    {
        /// <summary>
        /// Widths are keyed by the same names as ECodigos; the six fields BaseImponible, IVA,
        /// Servicio, Propina, Impuesto and Base0 each take 12.
        /// </summary>
        NumReferencia = 6,
        TipoCredito = 2,
        Cuotas = 2,
        BaseImponible = 12,
        IVA = 12,
        Servicio = 12,
        Propina = 12,
        Impuesto = 12,
        NumTerminal = 8,
        Otros1 = 6,
        Otros2 = 6,
        Otros3 = 6,
        Otros4 = 6,
        Adicional1 = 6,
        Adicional2 = 6,
        Base0 = 12,
        TipoBilletera = 2,
        TipoTransaccion = 2,
        FlagCierreLote = 2
    }

    [ComVisible(true)]
    public enum ELongitudesCamposRecepcion
    {
        TarjetaHabiente = 26,
        NumeroAprobacion = 6,
        NombreEmisor = 20,
        Referencia = 6,
        CodigoAdquiriente = 2,
        NombreAdquiriente = 16,
        NumeroTarjeta = 19,
        Lote = 6,
        CodigoTerminal = 8,
        CodigoComercio = 15,
        Fecha = 6,
        Hora = 4,
        CodigoResultado = 2,
        /// <summary>
        /// P57 is the widest received field; POS.SetearInteresPublicidad splits its content into
        /// interest, grand total and advertising.
        /// </summary>
        P57 = 100,
        Fijo = 2,
        IVACalculado = 12,
        TipoDifCuotas = 4,
        TipoLectura = 2,
        TipoTarjeta = 8
    }

    [ComVisible(true)]
    public enum ETipoBilletera
    {
        /// <summary>
        /// Ninguna is the default wallet in the amount-based POS.ProcesarPago overload.
        /// </summary>
        Ninguna = 0,
        PayClub = 1,
        BdpWallet = 2,
        WalletBG = 3,
        WalletPich = 4
    }

    [ComVisible(true)]
    public enum ETipoConexion {
        /// <summary>
        /// POS picks serial or TCP handling from this value, and its parameterless constructor uses
        /// SERIAL.
        /// </summary>
        SERIAL = 0,
        TCP = 1
    }
}
