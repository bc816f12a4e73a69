/*
 * Drives a payment terminal for payments, voids, batch close and last-transaction queries, exposed
 * to COM through IPOS. Each public operation fills Envio and TipoTran, then dispatches on
 * TipoComunicacion. On serial, three nested polling loops do the work: EsperarInicioTrans, then
 * EsperaACK, then EsperaResultado, each reading the link every 500 ms. On TCP, one frame is sent
 * and Conx.TramaRespuesta is decoded at once. TransaccionEnCurso guards against overlapping calls,
 * Recepcion carries the parsed reply back, and Status and the frmPago label mirror each step.
 * Inicializar, run by both constructors, creates the link, log, frame builder and form that every
 * method relies on.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GardeLix
{
    [ProgId("GardeLix.POS")]
    [Guid("C7813994-9D97-406F-8961-DED3F77C4CE7")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class POS : IPOS
    {
        /// <summary>
        /// Mostly receives the same text written to Frm.lblStatus, so a caller that keeps the form
        /// hidden can still read progress and the final result after the call returns.
        /// </summary>
        public String Status { get; set; }

        /// <summary>
        /// Created once in Inicializar by ComunicacionFactory for the chosen connection type; every
        /// connect, send, receive and buffer clear goes through this object.
        /// </summary>
        private IComunicacion Conx { get; set; }

        /// <summary>
        /// Builds the outgoing transaction frame and parses the terminal's start message and reply
        /// frames; created with the same log flag as the rest of the instance.
        /// </summary>
        private CDataTrans Cdata { get; set; }
        private LogEventos Log { get; set; }
        private String Usuario { get; set; }

        /// <summary>
        /// Guard against overlapping operations: each serial and LAN entry point throws
        /// CajaPosException when it is already true, and most exit paths of the wait loops clear
        /// it.
        /// </summary>
        private Boolean TransaccionEnCurso { get; set; }

        /// <summary>
        /// Reset to false at the start of each serial operation and checked once per pass by all
        /// three wait loops, which stop when it is true.
        /// </summary>
        private Boolean CancelarTransaccion { get; set; }

        /// <summary>
        /// Poll counter for EsperaACK: it starts at 1, grows by one per empty or non-ACK read,
        /// triggers a resend at every multiple of 10 and ends the wait at 60.
        /// </summary>
        private int TimeWaitACK = 0;
        /// <summary>
        /// Counts the NAKs sent in EsperarInicioTrans; reset to 0 at the start of each wait.
        /// </summary>
        private int RetryInicioTran = 0;
        /// <summary>
        /// Shared counter in EsperaResultado, raised both on each NAK and on every pass of the
        /// loop.
        /// </summary>
        private int RetryIResultado = 0;

        /// <summary>
        /// Chooses the prompts and result handling in EsperarInicioTrans and EsperaResultado and,
        /// on TCP, whether a code of 00 counts as approval.
        /// </summary>
        private TipoTrx TipoTran { get; set; }

        private Boolean GrabaLog { get; set; }
        /// <summary>
        /// Outgoing data for the current call; each public operation replaces it, and
        /// ObtenerUltimaTransaccion sets it to null because that path sends no frame.
        /// </summary>
        private DatosEnvio Envio { get; set; }
        /// <summary>
        /// Parsed reply returned to the caller; the serial payment and void paths set it to null
        /// before waiting, so it stays null there unless a reply frame is parsed.
        /// </summary>
        private DatosRecepcion Recepcion { get; set; }
        /// <summary>
        /// Created hidden in Inicializar and used directly by most methods, so label updates happen
        /// even when MostrarForm never shows it.
        /// </summary>
        private frmPago Frm { get; set; }

        /// <summary>
        /// Fixed at construction; every dispatch switch reads it, and their default branches return
        /// null for a value outside the enum.
        /// </summary>
        private ETipoConexion TipoComunicacion { get; set; }

        #region Constructor
        /// <summary>
        /// COM activation uses this parameterless constructor, so COM clients get event logging and
        /// a serial link.
        /// </summary>
        public POS()
        {
            Inicializar(true, ETipoConexion.SERIAL);
        }

        /// <summary>
        /// For callers that need TCP or want logging off; the same Inicializar runs, so both
        /// constructors leave the object in the same state apart from these two settings.
        /// </summary>
        public POS(Boolean grabaLog, ETipoConexion tipoConexion) {
            Inicializar(grabaLog, tipoConexion);
        }
        #endregion

        #region POS Interface Implementation
        /// <summary>
        /// Passes the three settings unchanged to the link object created in Inicializar.
        /// </summary>
        public void ConfigurarInterfazComunicacion(String NombrePuerto, Int32 BaudRate, Int32 TimeOut)
        {
            Conx.ConfigurarPuerto(NombrePuerto, BaudRate, TimeOut);
        }

        public Boolean GetTransaccionEnCurso()
        {
            return TransaccionEnCurso;
        }

        public Boolean ConectarPuerto()
        {
            // Clears the guard on every call, including from the serial paths right after they set
            // it; EsperarInicioTrans sets it again before waiting.
            TransaccionEnCurso = false;
            if (Frm != null)
            {
                Frm.lblStatus.Text = "Conectando al POS...";
            }
            
            // An already open link is reused. In both branches the input buffer is emptied after a
            // good connection, so leftover bytes from an earlier exchange are not read as part of
            // the next reply.
            if (!Conx.GetEstadoConexion())
            {
                Boolean conectado = Conx.Conectar();
                if (conectado) Conx.LimpiarBuffer();
                return conectado;
            }
            else
            {
                Conx.LimpiarBuffer();
                return true;
            }
        }

        /// <summary>
        /// Empties the input buffer before closing and reports what Desconectar returns.
        /// </summary>
        public Boolean DesconectarPuerto()
        {
            Frm.lblStatus.Text = "Desconectando del POS...";
            Conx.LimpiarBuffer();
            return Conx.Desconectar();
        }

        /// <summary>
        /// Works on the caller's DatosEnvio object itself, so FlagCierreLote is overwritten with 00
        /// in that instance and the object stays assigned to Envio after the call.
        /// </summary>
        public DatosRecepcion ProcesarPago(DatosEnvio datos, Boolean MostrarPopUp = false)
        {
            Envio = datos;
            Envio.FlagCierreLote = "00"; //Por defecto enviamos Data Window en todas las transacciones
            TipoTran = TipoTrx.Pago;
            return ProcesarPago(MostrarPopUp);
        }

        /// <summary>
        /// Builds a new DatosEnvio from the arguments; NumReferencia is empty for a sale and
        /// members not set here keep their defaults. Both overloads end in the private
        /// ProcesarPago, whose catch resets the link on failure.
        /// </summary>
        public DatosRecepcion ProcesarPago(Decimal BaseImponible, Decimal Base0, Decimal IVA, Decimal Servicio,
                            Decimal Propina, Decimal Impuesto, Decimal Otros1, Decimal Otros2, ETipoCredito TipoCredito,
                            Int32 Cuotas, Boolean MostrarPopUp = false, ETipoBilletera tipoBilletera = ETipoBilletera.Ninguna)
        {
            Envio = new DatosEnvio();
            Envio.BaseImponible = BaseImponible;
            Envio.Base0 = Base0;
            Envio.IVA = IVA;
            Envio.Servicio = Servicio;
            Envio.Propina = Propina;
            Envio.Impuesto = Impuesto;
            Envio.Otros1 = Otros1;
            Envio.Otros2 = Otros2;
            Envio.TipoCredito = TipoCredito;
            Envio.Cuotas = Cuotas;
            Envio.NumReferencia = String.Empty;
            Envio.TipoBilletera = tipoBilletera;
            Envio.FlagCierreLote = "00"; //Por defecto enviamos Data Window en todas las transacciones
            TipoTran = TipoTrx.Pago;
            return ProcesarPago(MostrarPopUp);
        }

        /// <summary>
        /// Like the payment overload, this writes FlagCierreLote into the caller's object and
        /// routes through the private AnularPago.
        /// </summary>
        public DatosRecepcion AnularPago(DatosEnvio datos, Boolean MostrarPopUp = false)
        {
            Envio = datos;
            Envio.FlagCierreLote = "00";
            TipoTran = TipoTrx.Anulacion;
            return AnularPago(MostrarPopUp);
        }

        public DatosRecepcion AnularPago(String NumReferencia, Boolean MostrarPopUp = false)
        {
            Envio = new DatosEnvio();
            // Normalizes the reference to exactly six characters: pad to 8 with zeros, then keep
            // the last 6. For 1234 this gives 00001234 and then 001234; for 123456789 it keeps
            // 456789. A null reference throws here, outside the try in AnularPago.
            Envio.NumReferencia = NumReferencia.PadLeft(8, '0');
            Envio.NumReferencia = Envio.NumReferencia.Substring(Envio.NumReferencia.Length - 6, 6);
            Envio.FlagCierreLote = "00"; //Por defecto enviamos Data Window en todas las transacciones
            TipoTran = TipoTrx.Anulacion;
            return AnularPago(MostrarPopUp);
        }

        /// <summary>
        /// On serial no frame is sent: ProcesarUltTrxSerial goes straight to EsperaResultado and
        /// waits for the reply the user triggers on the terminal. On TCP the request is refused
        /// with an empty DatosRecepcion.
        /// </summary>
        public DatosRecepcion ObtenerUltimaTransaccion(Boolean MostrarPopUp = false)
        {
            TipoTran = TipoTrx.UltimaTrx;
            Envio = null;
            switch (TipoComunicacion) {
                case ETipoConexion.SERIAL:
                    return ProcesarUltTrxSerial(MostrarPopUp);
                case ETipoConexion.TCP:
                    return ObtenerUltimaTransaccionLAN(MostrarPopUp);
                default:
                    return null;
            }
        }

        public Boolean IsConnected()
        {
            return Conx.GetEstadoConexion();
        }

        /// <summary>
        /// Runs without the try/catch of the private ProcesarPago, so an exception here leaves the
        /// link connected. On serial, ProcesarPagoSerial overwrites TipoTran with Pago, so the wait
        /// loops use the payment prompts and approval check for the close.
        /// </summary>
        public DatosRecepcion CerrarLote(Boolean mostrarPopUp = false)
        {
            Envio = new DatosEnvio();
            Envio.TipoTransaccion = "00"; // 00: Cierr de Lote en "Corriente" en Prironor
            Envio.TipoCredito = ETipoCredito.Corriente;
            Envio.FlagCierreLote = "01"; // Solo actualiza los valores de retorn en cierre de lote ecf
            TipoTran = TipoTrx.Cierre;
            switch (TipoComunicacion) {
                case ETipoConexion.SERIAL:
                    return ProcesarPagoSerial(mostrarPopUp);
                case ETipoConexion.TCP:
                    return ProcesarTransaccionLAN(mostrarPopUp);
                default:
                    return null;
            }
        }
        #endregion

        //
        // PROCESO DE COMUNICACION
        //

        /// <summary>
        /// Proceso principal para la comunicacion con el datafono
        /// y ejecutar una venta "normal".
        /// </summary>
        /// <returns>
        /// Respuesta de la transacción.
        /// </returns>
        private DatosRecepcion ProcesarPagoSerial(Boolean mostrarPopUp)
        {
            // The form is shown before the in-progress check. After connecting, EsperarInicioTrans
            // drives the whole serial exchange by nesting EsperaACK and EsperaResultado, and the
            // Recepcion they leave is returned.
            MostrarForm(mostrarPopUp);
            if (!TransaccionEnCurso)
            {
                CancelarTransaccion = false;
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando proceso de pago ent...",
                    DateTime.Now, Usuario));

                TipoTran = TipoTrx.Pago;
                // Lets the form process pending paint and input messages before the blocking wait
                // loop starts.
                Application.DoEvents();
                TransaccionEnCurso = true;
                //conectar el puerto
                if (ConectarPuerto())
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando transacción de pago...", DateTime.Now, Usuario));
                    // Cleared so that a timeout, NAK limit or cancellation returns null instead of
                    // a reply kept from an earlier operation.
                    Recepcion = null;
                    EsperarInicioTrans();
                    Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Finalizando transacción de pago...", DateTime.Now, Usuario));
                    TransaccionEnCurso = false;
                    return Recepcion;
                }
                // Connection failure ends with null, the form flagged finished and the guard
                // cleared so a later call can start.
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: No se ha logrado conectar al POS, favor consulte con su dpto. de Sistemas...", DateTime.Now, Usuario));
                Frm.lblStatus.Text = "No se ha logrado conectar al POS..." + Environment.NewLine + "Presione ENTER para salir...";
                Status = "No se ha logrado conectar al POS..." + Environment.NewLine + "Presione ENTER para salir...";
                Frm._ProcesoFinalizado = true;
                TransaccionEnCurso = false;
                return null;
            }
            Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Ya existe una transacción en curso... Por favor espere....", DateTime.Now, Usuario));
            Frm._ProcesoFinalizado = true;
            // This throw exits through the catch in ProcesarPago, which leaves the port and the
            // flags of the running operation as they are before rethrowing.
            throw new CajaPosException("Ya existe una transacción en curso... Por favor espere....");
        }

        /// <summary>
        /// Proceso principal para la comunicacion con el datafono
        /// y ejecutar una anulacion de ventas "normal".
        /// </summary>
        /// <returns>Respuesta de la transacción de anulación</returns>
        private DatosRecepcion ProcesarAnulacionSerial(Boolean mostrarPopUp)
        {
            // Same sequence as ProcesarPagoSerial, except that TipoTran stays Anulacion, which
            // selects the void prompt in EsperarInicioTrans and the void result check in
            // EsperaResultado.
            if (!TransaccionEnCurso)
            {
                CancelarTransaccion = false;
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando proceso de anulación ent...", DateTime.Now, Usuario));
                MostrarForm(mostrarPopUp);
                TransaccionEnCurso = true;
                //conectar el puerto
                if (ConectarPuerto())
                {
                    ConectarPuerto();
                    Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando transacción de anulación...", DateTime.Now, Usuario));
                    Recepcion = null;
                    EsperarInicioTrans();
                    Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Finalizando transacción de anulación...", DateTime.Now, Usuario));
                    return Recepcion;
                }
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: No se ha logrado conectar al POS, favor consulte con su dpto. de sistemas...", DateTime.Now, Usuario));
                Frm.lblStatus.Text = "No se ha logrado conectar al POS..." + Environment.NewLine + "Presione ENTER para salir...";
                Status = "No se ha logrado conectar al POS..." + Environment.NewLine + "Presione ENTER para salir...";
                Frm._ProcesoFinalizado = true;
                TransaccionEnCurso = false;
                return null;
            }
            Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Ya existe una transacción en curso... Por favor espere....", DateTime.Now, Usuario));
            throw new CajaPosException("Ya existe una transacción en curso... Por favor espere....");
        }

        /// <summary>
        /// Proceso principal para la comunicacion con el datafono
        /// y obetener la última transacción Caja.
        /// </summary>
        /// <returns>Respuesta de la Última Transacción</returns>
        private DatosRecepcion ProcesarUltTrxSerial(Boolean mostrarPopUp)
        {
            // Connects and only listens: no start message, ACK wait or request frame is involved,
            // and EsperaResultado prompts the user to pick the last-transaction option on the
            // terminal.
            if (!TransaccionEnCurso)
            {
                CancelarTransaccion = false;
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando proceso de obtención...", DateTime.Now, Usuario));
                MostrarForm(mostrarPopUp);
                TransaccionEnCurso = true;
                //conectar el puerto
                if (ConectarPuerto())
                {
                    EsperaResultado();
                    return Recepcion;
                }
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: No se ha logrado conectar al POS, favor consulte con su dpto. de sistemas...", DateTime.Now, Usuario));
                Frm.lblStatus.Text = "No se ha logrado conectar al POS..." + Environment.NewLine + "Presione ENTER para salir...";
                Status = "No se ha logrado conectar al POS..." + Environment.NewLine + "Presione ENTER para salir...";
                Frm._ProcesoFinalizado = true;
                TransaccionEnCurso = false;
                return null;
            }
            throw new CajaPosException("Ya existe una transacción en curso... Por favor espere....");
        }

        /// <summary>
        /// TCP path for payments, voids and batch close: one frame is sent and Conx.TramaRespuesta
        /// is parsed right after EnviarDatos returns, with no ACK/NAK exchange and no polling loop.
        /// </summary>
        private DatosRecepcion ProcesarTransaccionLAN(Boolean mostrarPopUp)
        {
            MostrarForm(mostrarPopUp);
            // Primero crea la conexión con el POS
            if (!IsConnected())
                ConectarPuerto();

            // Unlike the serial paths, the link is opened before the guard is checked, and a busy
            // instance throws CajaPosException.
            if (TransaccionEnCurso)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Ya existe una transacción en curso... Por favor espere....", DateTime.Now, Usuario));
                throw new CajaPosException("Ya existe una transacción en curso... Por favor espere....");
            }

            Status = "Por favor espere que el POS inicie la Transaccion..." + Environment.NewLine + "Inserte o acerque la tarjeta, según lo indique el POS...";
            Frm.lblStatus.Text = Status;
            Application.DoEvents();
            TransaccionEnCurso = true;
            // The frame is stored on Envio as well as sent.
            Envio.TramaEnvio = Cdata.CrearTramaTransaccionEnvio(Envio);
            Conx.EnviarDatos(Envio.TramaEnvio);

            Status = "Transaccion Procesada..." + Environment.NewLine + "Se está decodificando la respuesta del POS...";
            Frm.lblStatus.Text = Status;
            Application.DoEvents();

            String retornoCampos = String.Empty;
            DatosRecepcion recepcion = new DatosRecepcion(GrabaLog);
            // A fresh DatosRecepcion is filled by RecibeTransaccion, and retornoCampos receives
            // the parser's text, used in the rejection log below.
            Boolean recibioTran = Cdata.RecibeTransaccion(Conx.TramaRespuesta, ref retornoCampos, ref recepcion);
            recepcion.BaseCero = Envio.Base0;
            // When a taxable base is sent with no IVA, the base reported back is net of the IVA
            // the terminal returned: BaseImponible 100.00 sent with IVA 0 and a returned IVA of
            // 12.00 gives 88.00. Otherwise the sent base is copied.
            if (Envio.BaseImponible > 0 && Envio.IVA == 0m)
            {
                recepcion.BaseImponible = Envio.BaseImponible - recepcion.IVA;
            }
            else
            {
                recepcion.BaseImponible = Envio.BaseImponible;
            }

            recepcion.BaseCero = Envio.Base0;
            // Fills Interes, GranTotal and Publicidad from field 57 when it has one of the
            // recognized layouts.
            SetearInteresPublicidad(ref recepcion);
            Recepcion = recepcion;
            // Approval needs a parsed frame, result code 00 and a payment or void; any other
            // TipoTran, such as Cierre, takes the rejection branch.
            if (recibioTran && recepcion.CodigoResultado == "00"
                && (TipoTran == TipoTrx.Pago || TipoTran == TipoTrx.Anulacion))
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, 
                    "INFO: Transacción aprobada satisfactoriamente: " + Recepcion.NumeroAprobacion, 
                    DateTime.Now, ""));

                Frm.lblStatus.Text = "Su transacción ha sido aprobada!!!" + Environment.NewLine + "Aprobación: " 
                    + Recepcion.NumeroAprobacion + " para " + Recepcion.NombreAdquiriente;
                Status = "Su transacción ha sido aprobada!!!" + Environment.NewLine + "Aprobación: " 
                    + Recepcion.NumeroAprobacion + " para " + Recepcion.NombreAdquiriente;
            }
            else
            {
                Status = "Su transacción ha sido rechazada..." + Environment.NewLine + "Presione ENTER para salir...";
                Frm.lblStatus.Text = Status;
                // The log uses the parser's text when it gave one and falls back to
                // TextoResultado.
                Log.AgregarEvento(
                    new Evento(ETipoEvento.Error, "ERROR: Transacción rechazada: "
                            + (String.IsNullOrEmpty(retornoCampos) ? recepcion.TextoResultado : retornoCampos)
                    , DateTime.Now, ""));
            }
            // Cleared on both branches; an exception from the send or parse skips this line and
            // reaches the catch in ProcesarPago or AnularPago when called through them.
            TransaccionEnCurso = false;
            return Recepcion;
        }

        /// <summary>
        /// Refuses the request on TCP: the form is flagged finished and an empty DatosRecepcion is
        /// returned rather than null.
        /// </summary>
        private DatosRecepcion ObtenerUltimaTransaccionLAN(Boolean mostrarPopUp)
        {
            MostrarForm(mostrarPopUp);
            Status = "Obtener última transacción no soportado por conexión LAN..." + Environment.NewLine + "Presione ENTER para salir...";
            Frm.lblStatus.Text = Status;
            Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Transacción rechazada: Obtener última transacción no soportado por conexión LAN", DateTime.Now, ""));
            Application.DoEvents();

            Frm._ProcesoFinalizado = true;
            TransaccionEnCurso = false;
            return new DatosRecepcion();
        }

        /// <summary>
        /// Order matters: Log must exist before it is handed to Conx, and Conx and Cdata must exist
        /// before any operation. The form is created here but stays hidden until MostrarForm shows
        /// it.
        /// </summary>
        private void Inicializar(Boolean grabaLog, ETipoConexion tipoConexion)
        {
            GrabaLog = grabaLog;

            Usuario = Environment.UserName;
            Log = new LogEventos(grabaLog);
            TipoComunicacion = tipoConexion;
            Conx = ComunicacionFactory.CrearComunicacion(tipoConexion);
            Conx.Log = Log;
            Cdata = new CDataTrans(grabaLog);
            Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando creación de instancia...", DateTime.Now, Usuario));
            TransaccionEnCurso = false;
            Frm = new frmPago();
            Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Instancia creada satisfactoriamente...", DateTime.Now, Usuario));
        }

        /// <summary>
        /// Does nothing unless asked. A form closed by the user is disposed, and Show on a disposed
        /// form throws, so a new frmPago replaces it first.
        /// </summary>
        private void MostrarForm(Boolean flag = false)
        {
            if (flag)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Mostrando formulario...", DateTime.Now, Usuario));
                if (Frm == null || Frm.IsDisposed)
                {
                    Frm = new frmPago();
                }
                Frm.Show();
                Frm.Visible = true;
            }
        }

        /// <summary>
        /// Reads at most 512 bytes in one RecibirByte call, which receives reintentos unchanged,
        /// and maps each byte to the char with the same code, so 0x41 becomes A. Returns null, not
        /// an empty string, when no byte arrived.
        /// </summary>
        private String RecibirDatos(int reintentos)
        {
            Frm.lblStatus.Text = "Recibiendo información del POS...";
            Byte[] inbuff;
            inbuff = new Byte[512];
            int entry = Conx.RecibirByte(ref inbuff, reintentos);

            String respuesta = null;
            char[] chars = new char[entry];

            for (int i = 0; i < entry; i++)
            {
                chars[i] = Convert.ToChar(inbuff[i]);
            }
            if (entry > 0)
            {
                respuesta = new String(chars);
            }

            return respuesta;
        }

        /// <summary>
        /// First serial stage: waits for the terminal's start message, answers ACK and sends the
        /// transaction frame, then hands over to EsperaACK, which in turn calls EsperaResultado, so
        /// this loop exits once the nested stages return.
        /// </summary>
        private void EsperarInicioTrans()
        {
            RetryInicioTran = 0;
            switch (TipoTran)
            {
                case TipoTrx.Pago:
                    Frm.lblStatus.Text = "Por favor inserte la tarjeta en el POS...";
                    Status = "Por favor inicie la transacción en el POS..." + Environment.NewLine + "Opción: Transacciones > Pago ";
                    break;
                case TipoTrx.Anulacion:
                    Frm.lblStatus.Text = "Por favor inicie la transacción en el POS..." + Environment.NewLine + "Opción: Transacciones > Anulación ";
                    Status = "Por favor inicie la transacción en el POS..." + Environment.NewLine + "Opción: Transacciones > Anulación ";
                    break;
                case TipoTrx.UltimaTrx:
                    break;
            }
            Application.DoEvents();
            TransaccionEnCurso = true;
            //espero la recepcion del mensaje de inicio
            Boolean salir = false;
            // Counts only empty reads. Sixty of them, each followed by a 500 ms pause plus the
            // read time, end the wait, giving the terminal at least 30 seconds to send its start
            // message.
            int timeWaitInicio = 0;
            while (!salir)
            {
                //verifico si se cancelo la transaccion
                if (CancelarTransaccion)
                {
                    // A cancel still lets this pass read once before the loop condition stops it.
                    salir = true;
                }

                // Ten retries are passed to the link for each read.
                String respuesta = RecibirDatos(10);
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "Variable Respuesta: " + respuesta, DateTime.Now, ""));

                String retornoCampos = "";

                if (respuesta != null && respuesta.Length != 0 && respuesta != String.Empty)
                {
                    // Any non-empty read ends the loop unless the invalid-message branch below
                    // resets salir from CancelarTransaccion.
                    salir = true;
                    if (Cdata.CheckFirstMessage(respuesta, ref retornoCampos))
                    {
                        // The ACK for the start message goes out before the transaction frame, and
                        // TimeWaitACK is then primed for EsperaACK.
                        Conx.EnviarDatos("\x06"); //Envía ACK
                        Conx.EnviarDatos(Cdata.CrearTramaTransaccionEnvio(Envio));
                        //Espera confirmacion de recepción de la tarjeta
                        TimeWaitACK = 1;
                        EsperaACK();
                    }
                    else
                    {
                        // A NAK (0x15) asks the terminal to resend its start message.
                        Conx.EnviarDatos("\x15");
                        // NAKs are counted up to 6 before giving up, even though the log message
                        // says 3. After an invalid message the loop keeps waiting for the resend
                        // unless the transaction was cancelled.
                        if (RetryInicioTran >= 6)
                        {
                            TransaccionEnCurso = false;
                            Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Esperando inicio de transacción: Se superaron los 3 intentos...", DateTime.Now, ""));
                            Frm.lblStatus.Text = "Error esperando inserción de la tarjeta...";
                            Status = "Error esperando inserción de la tarjeta...";
                            Frm._ProcesoFinalizado = true;
                            salir = true;
                        }
                        else
                        {
                            RetryInicioTran++;
                            salir = CancelarTransaccion;
                        }
                    }
                }
                else
                {
                    timeWaitInicio++;
                    if (timeWaitInicio == 60)
                    {
                        salir = true;
                        TransaccionEnCurso = false;
                        Frm.lblStatus.Text = "El tiempo de espera se ha agotado..." + Environment.NewLine + "Presione ENTER para continuar...";
                        Status = "El tiempo de espera se ha agotado..." + Environment.NewLine + "Presione ENTER para continuar...";
                        Frm._ProcesoFinalizado = true;
                    }
                }
                Application.DoEvents();
                // Half-second pause between polls; the DoEvents call just before keeps the form
                // responsive during the blocking loop.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Second serial stage: waits for a single ACK byte after the transaction frame. Starting
        /// from 1, failed polls take TimeWaitACK to 10, 20, 30, 40 and 50, each resending the
        /// frame, and at 60 the wait is abandoned, after about 59 polls and five resends.
        /// </summary>
        private void EsperaACK()
        {
            TimeWaitACK = 1;
            Frm.lblStatus.Text = "Esperando confirmación del POS...";
            Status = "Esperando confirmación del POS...";
            Application.DoEvents();
            Boolean salir = false;
            while (!salir)
            {
                //verifico si se cancelo la transaccion
                if (CancelarTransaccion)
                {
                    salir = true;
                    Frm._ProcesoFinalizado = true;
                }
                // One retry per read, so the resend cadence follows loop passes.
                String respuesta = RecibirDatos(1);

                // Only the first received byte is tested for ACK (6), and anything after it is
                // ignored. On ACK the third stage runs inside this pass.
                if (respuesta != null && respuesta.Length != 0 && respuesta != String.Empty && respuesta[0] == 06)
                {
                    salir = true;
                    RetryIResultado = 0;
                    EsperaResultado();
                    TimeWaitACK = 1;
                }
                else
                {
                    TimeWaitACK++;
                    if ((TimeWaitACK % 10) == 0)
                    {
                        if (TimeWaitACK == 60)
                        {
                            TimeWaitACK = 1;
                            TransaccionEnCurso = false;
                            Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Esperando ACK de transacción: Se superaron los intentos...", DateTime.Now, ""));
                            Frm.lblStatus.Text = "Error esperando confirmación del POS...";
                            Status = "Error esperando confirmación del POS...";
                            Frm._ProcesoFinalizado = true;
                            salir = true;
                        }
                        else
                        {
                            // The frame is rebuilt from Envio for each resend.
                            Conx.EnviarDatos(Cdata.CrearTramaTransaccionEnvio(Envio));
                            Frm.lblStatus.Text = "Reintentando envío...";
                            Status = "Reintentando envío...";
                        }
                    }
                }
                Application.DoEvents();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Third stage, and the only stage for the last-transaction query. Here salir means keep
        /// looping and becomes false to stop. A frame that parses is ACKed and stored in Recepcion;
        /// one that fails to parse is NAKed.
        /// </summary>
        private void EsperaResultado()
        {
            RetryIResultado = 0;
            if (TipoTran == TipoTrx.UltimaTrx)
            {
                Frm.lblStatus.Text = "Por favor inicie la transacción en el POS..." + Environment.NewLine + "Opción: Comercio > ULT. TRANS CAJA";
                Status = "Por favor inicie la transacción en el POS..." + Environment.NewLine + "Opción: Comercio > ULT. TRANS CAJA";
            }
            else
            {
                Frm.lblStatus.Text = "Esperando resultado de lectura...";
                Status = "Esperando resultado de lectura...";
            }
            Application.DoEvents();
            Boolean salir = true;
            while (salir)
            {
                //verifico si se cancelo la transaccion
                if (CancelarTransaccion)
                {
                    Frm._ProcesoFinalizado = true;
                    break;
                }
                // Ten retries per read, as in EsperarInicioTrans.
                String respuesta = RecibirDatos(10);

                String retornoCampos = "";

                // A new object on each pass, so fields from a frame that failed to parse are not
                // carried into the next attempt.
                DatosRecepcion recepcion = new DatosRecepcion(GrabaLog);

                //Espera a que se termine de llenar la respuesta
                if (respuesta != null && respuesta.Length != 0 && respuesta != String.Empty)
                {
                    salir = false;
                    if (Cdata.RecibeTransaccion(respuesta, ref retornoCampos, ref recepcion))
                    {
                        // The ACK is sent and Recepcion is set before the result code is
                        // inspected, so the parsed reply is returned even if the code below cannot
                        // be converted.
                        Conx.EnviarDatos("\x06"); //Envía ACK
                        Recepcion = recepcion;
                        try
                        {
                            switch (TipoTran)
                            {
                                case TipoTrx.Pago:
                                    // Result 00 converts to 0 and counts as approved. A
                                    // non-numeric code throws FormatException, which the catch
                                    // below reports as no response.
                                    if (Convert.ToInt32(recepcion.CodigoResultado) == 0)
                                    {
                                        Log.AgregarEvento(new Evento(ETipoEvento.Informativo, 
                                            "INFO: Transacción aprobada satisfactoriamente: " + recepcion.NumeroAprobacion, 
                                            DateTime.Now, ""));
                                        
                                        Frm.lblStatus.Text = "Su transacción ha sido aprobada!!!" + Environment.NewLine 
                                            + "Aprobación: " + Recepcion.NumeroAprobacion + " para " + Recepcion.TarjetaHabiente;
                                        
                                        Status = "Su transacción ha sido aprobada!!!" + Environment.NewLine + "Aprobación: " 
                                            + Recepcion.NumeroAprobacion + " para " + Recepcion.TarjetaHabiente;
                                    }
                                    else
                                    {
                                        Frm.lblStatus.Text = "Su transacción ha sido rechazada..." + Environment.NewLine + "Presione ENTER para salir...";
                                        Status = "Su transacción ha sido rechazada..." + Environment.NewLine + "Presione ENTER para salir...";
                                        Log.AgregarEvento(new Evento(ETipoEvento.Error, 
                                            "ERROR: Transacción rechazada: " + recepcion.NumeroAprobacion, 
                                            DateTime.Now, ""));
                                    }
                                    break;
                                case TipoTrx.Anulacion:
                                    // Same test for voids using int.Parse; the approved message
                                    // carries the void's approval number.
                                    if (int.Parse(recepcion.CodigoResultado) == 0)
                                    {
                                        Log.AgregarEvento(new Evento(ETipoEvento.Informativo, 
                                            "INFO: Transacción anulada satisfactoriamente: " + recepcion.NumeroAprobacion, 
                                            DateTime.Now, ""));
                                        
                                        Frm.lblStatus.Text = "Su transacción ha sido aprobada!!!" + Environment.NewLine 
                                            + "Aprobación (anulación): " + Recepcion.NumeroAprobacion + " para " + Recepcion.TarjetaHabiente;

                                        Status = "Su transacción ha sido aprobada!!!" + Environment.NewLine + "Aprobación (anulación): " 
                                            + Recepcion.NumeroAprobacion + " para " + Recepcion.TarjetaHabiente;
                                    }
                                    else
                                    {
                                        Frm.lblStatus.Text = "Su transacción ha sido rechazada..." + Environment.NewLine + "Presione ENTER para salir...";
                                        Status = "Su transacción ha sido rechazada..." + Environment.NewLine + "Presione ENTER para salir...";
                                        Log.AgregarEvento(new Evento(ETipoEvento.Error, 
                                            "ERROR: Transacción rechazada: " + recepcion.NumeroAprobacion, 
                                            DateTime.Now, ""));
                                    }
                                    break;
                                // For the last-transaction query the result code is not checked;
                                // the stored reply is simply reported as recovered.
                                case TipoTrx.UltimaTrx:
                                    Frm.lblStatus.Text = "Información recuperada!!!";
                                    Status = "Información recuperada!!!";
                                    break;
                            }

                        }
                        catch (Exception ex)
                        {
                            Frm.lblStatus.Text = "No se pudo obtener respuesta de la transacción" + Environment.NewLine + "Presione ENTER para salir...";
                            Status = "No se pudo obtener respuesta de la transacción" + Environment.NewLine + "Presione ENTER para salir...";
                            Log.AgregarEvento(new Evento(ETipoEvento.Error, 
                                "ERROR: Obteniendo respuesta: " + ex.Message, 
                                DateTime.Now, ""));
                        }

                        // One parsed frame ends the wait, whether approved, rejected or with an
                        // unreadable code.
                        salir = false;
                        Frm._ProcesoFinalizado = true;
                    }
                    else
                    {
                        Conx.EnviarDatos("\x15");
                        // RetryIResultado also grows by one on every pass below, so this limit of
                        // 10 counts empty polls too: after ten empty passes, the first frame that
                        // fails to parse ends the wait.
                        if (RetryIResultado >= 10)
                        {
                            TransaccionEnCurso = false;
                            Log.AgregarEvento(new Evento(ETipoEvento.Error, 
                                "ERROR: Esperando resultado de transacción: Se superaron los intentos...", 
                                DateTime.Now, ""));
                            Frm.lblStatus.Text = "Error esperando resultado de la trasacción..." + Environment.NewLine + "Presione ENTER para salir...";
                            Status = "Error esperando resultado de la trasacción..." + Environment.NewLine + "Presione ENTER para salir...";
                            Frm._ProcesoFinalizado = true;
                            salir = false;
                        }
                        else
                        {
                            RetryIResultado++;
                        }
                    }
                }
                // Overall cap: every pass adds one, so with no NAKs about 110 passes, at least 55
                // seconds of pauses, elapse before the wait gives up without a result.
                if (RetryIResultado >= 110)
                {
                    TransaccionEnCurso = false;
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Esperando resultado de transacción: Se superaron los intentos...", DateTime.Now, ""));
                    Frm.lblStatus.Text = "Error esperando resultado de la trasacción..." + Environment.NewLine + "Presione ENTER para salir...";
                    Status = "Error esperando resultado de la trasacción..." + Environment.NewLine + "Presione ENTER para salir...";
                    Frm._ProcesoFinalizado = true;
                    salir = false;
                }
                else
                {
                    RetryIResultado++;
                }
                Application.DoEvents();
                Thread.Sleep(500);
            }
            // Reached after a cancel, a parsed frame or either retry limit, releasing the guard
            // when this stage ends.
            TransaccionEnCurso = false;
        }

        //
        // FIN PROCESO DE COMUNICACION
        //

        #region Metodos Privados
        private DatosRecepcion ProcesarPago(Boolean MostrarPopUp)
        {
            // Read before dispatch because the serial path sets the flag itself; inside the catch,
            // the current value could not tell a busy-instance exception from a failure of this
            // call.
            Boolean enCursoPrevio = TransaccionEnCurso;
            try
            {
                switch (TipoComunicacion) {
                    case ETipoConexion.SERIAL:
                        return ProcesarPagoSerial(MostrarPopUp);
                    case ETipoConexion.TCP:
                        return ProcesarTransaccionLAN(MostrarPopUp);
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                // The link and the flag belong to the operation already running.
                if (enCursoPrevio) throw;
                //Vuelve a resetear la conexión
                if (IsConnected()) Conx.Desconectar();
                // After a failure of this call the link has been closed if it was open, so the
                // next ConectarPuerto opens a fresh one.
                Frm._ProcesoFinalizado = true;
                TransaccionEnCurso = false;
                Application.DoEvents();
                // Rethrows the same exception with its original stack trace to the caller.
                throw;
            }
        }

        /// <summary>
        /// Void counterpart of the private ProcesarPago, with the same capture of the prior flag
        /// and the same cleanup on failure.
        /// </summary>
        private DatosRecepcion AnularPago(Boolean MostrarPopUp)
        {
            Boolean enCursoPrevio = TransaccionEnCurso;
            try
            {
                switch (TipoComunicacion)
                {
                    case ETipoConexion.SERIAL:
                        return ProcesarAnulacionSerial(MostrarPopUp);
                    case ETipoConexion.TCP:
                        return ProcesarTransaccionLAN(MostrarPopUp);
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                // The link and the flag belong to the operation already running.
                if (enCursoPrevio) throw;
                //Vuelve a resetear la conexión
                if (IsConnected()) Conx.Desconectar();
                Frm._ProcesoFinalizado = true;
                TransaccionEnCurso = false;
                Application.DoEvents();
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Obtengo el campo 57 de la recepción
        /// </summary>
        /// <param name="recepRef"></param>
        public static void SetearInteresPublicidad(ref DatosRecepcion recepRef)
        {
            if (recepRef == null)
                return;

            if (String.IsNullOrEmpty(recepRef.P57))
                return;

            // Field 57 layouts: "021" + a 19-character interest block + "008" + advertising text,
            // or just the 19-character interest block. Text shorter than 22 characters after a
            // "021" prefix throws on Substring.
            var p57 = recepRef.P57.Trim();
            var textoInteres = String.Empty;
            if (p57.StartsWith("021"))
            {
                //proceso nuevo: combo de pagos.
                textoInteres = p57.Substring(3, 19);
                // Advertising follows only when 008 sits right after the 22-character prefix and
                // block; for 021, then the block, then 008PROMO, Publicidad becomes PROMO.
                if (p57.Length >= 25 && p57.Substring(22, 3) == "008") //tiene publicidad
                {
                    recepRef.Publicidad = p57.Substring(25);
                }
            }
            else
            {
                textoInteres = p57;
            }

            // Any block that is not exactly 19 characters leaves Interes and GranTotal untouched.
            if (textoInteres.Length != 19)
                return;

            // Interest block: 004, then two 8-digit amounts in cents. For 0040000125000011250,
            // Interes becomes 12.50 and GranTotal becomes 112.50.
            if (textoInteres.StartsWith("004"))
            {
                Decimal valorInteres;
                // TryParse leaves 0 when the digits do not parse, so a bad amount yields 0 rather
                // than an exception.
                Decimal.TryParse(textoInteres.Substring(3, 8), out valorInteres);
                recepRef.Interes = valorInteres / 100m;

                Decimal.TryParse(textoInteres.Substring(11, 8), out valorInteres);
                recepRef.GranTotal = valorInteres / 100m;
            }
        }
    }
}
