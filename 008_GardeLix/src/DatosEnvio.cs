using System.Runtime.InteropServices;

namespace GardeLix
{
    /// <summary>
    /// Específica los datos a tomar en cuenta en una transacción a PRIRONOR. Solo se envían los valores con estatus Visible. Los campos dependen del tipo de transacción.
    /// </summary>
    [ComVisible(true)]
    public class DatosEnvio
    {

        #region  Miembros de la clase

        /// <summary>
        /// Goes into the first slot of LongitudesEnvioPago, which is 6 characters wide.
        /// </summary>
        public string NumTerminal { get; set; }
        /// <summary>
        /// Goes into a 6-character slot of LongitudesEnvioPago.
        /// </summary>
        public string NumReferencia { get; set; }
        /// <summary>
        /// Tipos de crédito, de contado o diferido
        /// </summary>
        public ETipoCredito TipoCredito { get; set; }

        /// <summary>
        /// Número de cuotas
        /// </summary>
        public int Cuotas { get; set; }

        /// <summary>
        /// Base imponible 0
        /// </summary>
        public decimal Base0 { get; set; }

        /// <summary>
        /// Base imponible sujeta a IVA
        /// </summary>
        public decimal BaseImponible { get; set; }

        /// <summary>
        /// IVA calculado
        /// </summary>
        public decimal IVA { get; set; }

        /// <summary>
        /// Campo para enviar valor correspondiente al impuesto por consumo (servicio) que aplique a la transacción.
        /// </summary>
        public decimal Servicio { get; set; }

        /// <summary>
        /// Campo para enviar valor correspondiente a propina que aplique a la transacción, sobre el que se calculará el impuesto correspondiente.
        /// </summary>
        public decimal Propina { get; set; }

        /// <summary>
        /// Campo para enviar valor correspondiente al impuesto (iva o ice) que aplique a la transacción.
        /// </summary>
        public decimal Impuesto { get; set; }

        /// <summary>
        /// Campo opcional: Campo para enviar otros valores que aplique a la transacción.
        /// </summary>
        public decimal Otros1 { get; set; }

        /// <summary>
        /// Campo opcional: Campo para enviar otros valores que aplique a la transacción.
        /// </summary>
        public decimal Otros2 { get; set; }

        /// <summary>
        /// Campo opcional: Campo para enviar otros valores que aplique a la transacción.
        /// </summary>
        public decimal Otros3 { get; set; }

        /// <summary>
        /// Campo opcional: Campo para enviar otros valores que aplique a la transacción.
        /// </summary>
        public decimal Otros4 { get; set; }

        /// <summary>
        /// Campo opcional: Campo para enviar el valor 1 del campo adicional.
        /// </summary>
        public decimal Adicional1 { get; set; }

        /// <summary>
        /// Campo opcional: Campo para enviar el valor 2 del campo adicional.
        /// </summary>
        public decimal Adicional2 { get; set; }

        /// <summary>
        /// Campo para implementar función billetera
        /// N - Sin Billetera
        /// P - Banco Pichincha
        /// G - Banco Guayaquil
        /// D - Prironor
        /// R - Produbanco
        /// I - Banco del Pacífico
        /// M - Banco Machala
        /// L - Banco Loja
        /// E - Deuna QR Banco del Pacifico
        /// </summary>
        public ETipoBilletera TipoBilletera { get; set; }

        /// <summary>
        /// AV - Anulación de Venta anterior, es decir la última transacción venta
        /// DF - Devolución de la primera venta realizada por la caja
        /// DU - Devolución de última venta realizada por la caja
        /// DM - Devolución manual (no ha habido operaciones previas)
        /// </summary>
        public string TipoTransaccion { get; set; }

        /// <summary>
        /// S- Sí realiza cierre de lote, N – No realiza cierre de lote
        /// </summary>
        public string FlagCierreLote { get; set; }

        /// <summary>
        /// Fin de trama (siempre llega este campo con un valor: #)
        /// </summary>
        public string Fin { get; set; }

        #endregion
        #region Miembros estáticos y datos para la formación de tramas

        /// <summary>
        /// Widths of the payment request fields in send order, so the index of each width is its
        /// field's position. They add up to 6+2+2+5×12+8+6×6+12+2+2+2 = 132 characters. The month
        /// count has two characters, with 00 for none and at most 24 according to its note. The
        /// grand total gets 8 characters while the other amounts get 12. The 0% base sits at index
        /// 15, after the previous-transaction fields, not beside the other amounts. The getter
        /// builds a new array on every read, so changing a returned array affects no other caller.
        /// </summary>
        public static int[] LongitudesEnvioPago
        {
            get
            {
                return new int[] {   6  //numterminal numterminal.size=6
                                ,2  //tipo.crédito
                                ,2  //número.de.meses (BB00-cero, 01-uno, entero de máximo 24)
                                ,12 //bas.imponible.a.IVA
                                ,12 //total.bas.imponible.con.12%
                                ,12 //total.IVA
                                ,12 //total.consumos
                                ,12 //total.propinas
                                ,8 //total.gran.total
                                ,6 //Numreferencia	numreferencia.size=6
                                ,6  //adquiriente	adquiriente.anterior (rellenar espacios con X o del multiconvenio),.size=6
                                ,6  //lote	lote.anterior,.size=6
                                ,6  //secuencial	secuencial.anterior,.size=6
                                ,6  //codigocomercio	codigocomercio.anterior,.size=6
                                ,6  //codigoterminal	codigoterminal.anterior,.size=6
                                ,12 //monto base tarifa 0%
                                ,2 //TIPO DE TARJETA CERO CORTO; CERO LARGO
                                ,2 //RESERVADO - 00
                                ,2 //FLAG DE CIERRE LOTE - 00
                        };
            }
        }

        /// <summary>
        /// Códigos de tipo de crédito en formato de cadena.
        /// </summary>
        public static string[] DTipoCredito =>
                    new string[] {
                                    "  ", //null or white space
                                    "00", //de contado
                                    "01", //diferido corriente
                                    "02", //diferido promocional
                                    "03", //diferido largo gracia
                                    "04", //diferido corto gracia
                                    "05", //revolvente agosto
                                    "06", //corriente venta
                                    "07", //diferido corriente venta
                                    "08", //diferido promocional venta
                                    "09", //diferido gracia venta
                                    "21", //exento 3 meses venta
                                    "22" //exento 6 meses venta
                };

        public string TramaTransaccion { get; set; }
        public string TramaEnvio { get; set; }

        #endregion
        #region Métodos y propiedades
        /// <summary>
        /// Both start empty rather than null, while every other string member stays null until set.
        /// The amounts start at 0 and the enums at their zero value.
        /// </summary>
        public DatosEnvio()
        {
            NumReferencia = string.Empty;
            NumTerminal = string.Empty;
        }
        #endregion

    }
}
