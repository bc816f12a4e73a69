/*
 * Drives a serial device through one SerialPort. ConfigurarPuerto builds the port object without
 * opening it, Conectar or ConfigurarConexion open it, and EnviarDatos and the Recibir methods
 * exchange text or raw bytes. Each method catches its own exceptions and reports them through Log,
 * returning false, null or a partial count instead of throwing. EstadoConexion is state shared by
 * the connection methods, which write it and return it. Log must be assigned before any method
 * runs, and a port must be configured before connecting, sending or reading.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace GardeLix
{
    internal class ComSerial : IComunicacion
    {

        #region Variables

        /// <summary>
        /// Every log entry goes here, and nothing in this class creates it, so the caller must set
        /// it right after construction.
        /// </summary>
        public LogEventos Log { get; set; }
        public string TramaEnvio { get; set; }
        public string TramaRespuesta { get; set; }

        private string Puerto { get; set; }
        private int BaudRate { get; set; }
        private int DataBits { get; set; }
        private SerialPort PuertoSerial { get; set; }
        private bool EstadoConexion { get; set; }
        /// <summary>
        /// Captured once in the constructor and passed only with the ConfigurarConexion log
        /// entries. The other entries pass an empty user, which Evento replaces with the same
        /// Environment.UserName.
        /// </summary>
        private string Usuario { get; set; }

        #endregion

        public ComSerial()
        {
            Usuario = Environment.UserName;
        }

        #region Manejo de configuración

        /// <summary>
        /// Obtiene el estado de la conexión.
        /// </summary>
        /// <returns></returns>
        public bool GetEstadoConexion()
        {
            // Only an already open port is touched: pending input is drained, then the port is
            // closed and reopened, and the result is true if the reopen works. A closed port
            // returns false with no open attempt. A port never configured (PuertoSerial null)
            // fails on IsOpen and lands in the outer catch, which also gives false.
            try
            {
                EstadoConexion = PuertoSerial.IsOpen;
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Verificando si el puesto está abierto: " + EstadoConexion, DateTime.Now, string.Empty));

                if (EstadoConexion)
                {
                    try
                    {
                        // Si está abierto, vaciar el buffer y reintentar la conexión.
                        if (PuertoSerial.BytesToRead > 0)
                        {
                            LimpiarBuffer();
                        }

                        // Close then Open resets the connection. If Open throws, the inner catch
                        // reports false even though the port was open a moment before.
                        PuertoSerial.Close();
                        PuertoSerial.Open();
                        EstadoConexion = true;

                        Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Puerto Abierto: " + EstadoConexion, DateTime.Now, string.Empty));

                    }
                    catch (Exception)
                    {
                        EstadoConexion = false;
                        Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Puerto NO Abierto: " + EstadoConexion, DateTime.Now, string.Empty));
                    }
                }
            }
            catch (Exception)
            {
                EstadoConexion = false;
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Puerto NO Abierto: " + EstadoConexion, DateTime.Now, string.Empty));
            }

            return EstadoConexion;
        }

        /// <summary>
        /// Configura el puerto serial.
        /// </summary>
        /// <param name="nombrePuerto"></param>
        /// <param name="baudRate"></param>
        /// <param name="dataBits"></param>
        public void ConfigurarPuerto(string nombrePuerto, int baudRate, int dataBits)
        {
            // These are stored before the try, so ConfigurarConexion reuses the new values even
            // when building the port fails.
            Puerto = nombrePuerto;
            BaudRate = baudRate;
            DataBits = dataBits;
            try
            {
                // The new port is built first and the previous one is disposed only afterwards. If
                // the constructor throws, for example for a non-positive baud rate or data bits
                // outside 5 to 8, the old port stays in place and only an error is logged. The
                // port is not opened here. ReadTimeout of 1500 ms bounds RecibirLinea,
                // RecibirMultiLinea and each ReadByte.
                SerialPort anterior = PuertoSerial;
                PuertoSerial = new SerialPort(nombrePuerto, baudRate, System.IO.Ports.Parity.None, dataBits, StopBits.One)
                {
                    Handshake = System.IO.Ports.Handshake.None,
                    ReadTimeout = 1500,
                    PortName = nombrePuerto,
                };
                if (anterior != null)
                {
                    anterior.Dispose();
                }
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Puerto configurado satisfactoriamente: " + nombrePuerto, DateTime.Now, string.Empty));
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Configurando Puerto: " + exc.Message, DateTime.Now, string.Empty));

            }
        }

        /// <summary>
        /// Configura la conexión y busca un puerto en caso de que se lo solicite.
        /// </summary>
        public bool ConfigurarConexion(bool buscarPuerto = false)
        {
            try
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Iniciando configuración de conexión...", DateTime.Now, Usuario));
                // i counts dialog prompts. The loop condition calls Conectar before it checks i,
                // so the port is tried up to four times with three prompts. Attempts 1 to 3 fail
                // and each asks for a new name, then the fourth attempt runs with i = 3 and ends
                // the loop whatever its result. If the first attempt succeeds, no dialog appears.
                int i = 0;
                if (buscarPuerto)
                {
                    // Starts from the name returned by Log.LeerPuerto. Each name chosen in the
                    // dialog is handed back to Log.EscribirPuerto.
                    Puerto = Log.LeerPuerto();
                    while (!Conectar() && i < 3)
                    {
                        frmPuerto frmPuerto = new frmPuerto { _Puerto = Puerto };
                        frmPuerto.ShowDialog();
                        Puerto = frmPuerto._Puerto;
                        frmPuerto.Close();
                        // Rebuilds the port with the chosen name but keeps BaudRate and DataBits
                        // from an earlier ConfigurarPuerto call, so that call must come first.
                        ConfigurarPuerto(Puerto, BaudRate, DataBits);
                        i++;
                        Log.EscribirPuerto(Puerto);
                    }

                    // EstadoConexion here comes from the fourth Conectar. If that attempt
                    // succeeded, execution falls through to the success entry and returns true.
                    if (i == 3 && !EstadoConexion)
                    {
                        Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: No se ha logrado conectar al POS, favor consulte con su dpto. de sistemas...", DateTime.Now, Usuario));
                        return false;
                    }
                }

                else
                {
                    // Without a search, the port is rebuilt from the stored name and settings and
                    // the result of a single Conectar is returned. The success entry below is not
                    // logged on this path.
                    ConfigurarPuerto(Puerto, BaudRate, DataBits);
                    return Conectar();
                }
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Conexión configurada satisfactoriamente...", DateTime.Now, Usuario));
                return true;
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Configuración incorrecta de parámetros: " + exc.Message, DateTime.Now, Usuario));
                return false;
            }
        }

        /// <summary>
        /// Conecta el puesto al dispositivo.
        /// </summary>
        /// <returns></returns>
        public bool Conectar()
        {
            try
            {
                {
                    // Closing first lets Conectar be called on an open port to force a fresh open,
                    // since SerialPort.Open throws on a port that is already open.
                    if (PuertoSerial.IsOpen)
                    {
                        PuertoSerial.Close();
                    }

                    PuertoSerial.Open();
                    Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Conexión exitosa al puerto " + PuertoSerial.PortName, DateTime.Now, string.Empty));
                    EstadoConexion = true;
                }
            }
            catch (UnauthorizedAccessException exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Puerto ocupado: " + exc.Message, DateTime.Now, string.Empty));
                EstadoConexion = false;
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Conexión con puerto: " + exc.Message, DateTime.Now, string.Empty));
                EstadoConexion = false;
            }
            return EstadoConexion;
        }

        /// <summary>
        /// Desconecta el puesto del dispositivo.
        /// </summary>
        /// <returns></returns>
        public bool Desconectar()
        {
            try
            {
                PuertoSerial.Close();
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Desconexión exitosa del puerto " + PuertoSerial.PortName, DateTime.Now, string.Empty));
                EstadoConexion = true;
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Desconexión con puerto: " + exc.Message, DateTime.Now, string.Empty));
                EstadoConexion = false;
            }
            return EstadoConexion;
        }

        /// <summary>
        /// Envía datos al dispositivo.
        /// </summary>
        /// <param name="datos"></param>
        public void EnviarDatos(string datos)
        {
            try
            {
                // WriteLine appends the port's NewLine, left at its default "\n" because
                // PuertoSerial is only created in ConfigurarPuerto. Errors are logged and
                // swallowed, so the caller cannot tell whether the text went out.
                PuertoSerial.WriteLine(datos);
            }
            catch (TimeoutException)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Timeout en envío de datos.", DateTime.Now, string.Empty));
            }
            catch (ArgumentNullException)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Null en envío de datos.", DateTime.Now, string.Empty));
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Enviando datos: " + exc.Message, DateTime.Now, string.Empty));
            }
        }

        public void LimpiarBuffer()
        {
            try
            {
                // Pending input is read with ReadExisting only so it can be written to the log,
                // and then both buffers are discarded. With no pending input nothing happens, and
                // the output buffer is left as it is too.
                if (PuertoSerial.BytesToRead > 0)
                {
                    string btr = PuertoSerial.ReadExisting();
                    PuertoSerial.DiscardInBuffer();
                    PuertoSerial.DiscardOutBuffer();
                    Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Buffer limpiado " + btr, DateTime.Now, string.Empty));
                }
            }
            catch (Exception ex)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Error limpiando buffer " + ex.Message, DateTime.Now, string.Empty));
            }
        }

        #endregion

        #region Recepcion de datos

        /// <summary>
        /// Recibe datos del dispositivo.
        /// </summary>
        /// <returns></returns>
        internal string RecibirDatos()
        {
            string DatosRecibidos = null;
            try
            {
                // ReadExisting does not wait, so this returns null both when nothing has arrived
                // yet and when reading fails. Callers must poll.
                if (PuertoSerial.BytesToRead > 0)
                    DatosRecibidos = PuertoSerial.ReadExisting();
            }
            catch (TimeoutException)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Timeout en recepción de datos.", DateTime.Now, string.Empty));
                DatosRecibidos = null;
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Recibiendo datos: " + exc.Message, DateTime.Now, string.Empty));
                DatosRecibidos = null;
            }

            return DatosRecibidos;
        }

        /// <summary>
        /// Recibe datos codificados.
        /// </summary>
        public int RecibirByte(ref byte[] data, int reintentos)
        {

            // Polls the port, appends every available byte to data and returns the number of bytes
            // stored. data must be large enough for the whole reply. Reading stops when the byte
            // before the last is 3, or after reintentos rounds of 200 ms each, so reintentos = 5
            // waits about one second at most. Zero or fewer rounds return 0 at once. The count is
            // returned even when an exception cuts the loop short.
            Int32 longitud = 0;
            try
            {
                byte c;
                Int32 reintentosActuales = 0;

                while (reintentosActuales < reintentos)
                {
                    while (PuertoSerial.BytesToRead > 0)
                    {
                        c = Convert.ToByte(PuertoSerial.ReadByte());
                        data[longitud] = c;
                        longitud++;
                    }

                    // The end test checks the second-to-last byte, so the reply ends with one more
                    // byte after the value 3. With longitud 10 the loop stops when data[8] is 3.
                    if (longitud >= 2 && data[longitud - 2] == 03)
                        break; //fin de la recepción de datos

                    // The end check runs before the sleep, so a reply that is already complete
                    // costs no wait. Otherwise the calling thread blocks for 200 ms before the
                    // next poll.
                    Thread.Sleep(200);
                    reintentosActuales++;
                }
            }
            catch (TimeoutException exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Timeout en recepción de datos. " + exc.Message, DateTime.Now, string.Empty));
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Recibiendo datos: " + exc.Message, DateTime.Now, string.Empty));
            }

            return longitud;
        }

        internal string RecibirLinea()
        {
            try
            {
                // Blocks up to ReadTimeout (1500 ms) for a full line and returns it without the
                // line ending. A timeout or any other error returns null.
                return PuertoSerial.ReadLine();
            }
            catch (TimeoutException)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Timeout en recepción de datos.", DateTime.Now, string.Empty));
                return null;
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Recibiendo datos: " + exc.Message, DateTime.Now, string.Empty));
                return null;
            }

        }

        internal string RecibirMultiLinea()
        {
            string DatosRecibidos = null;
            try
            {
                DatosRecibidos = PuertoSerial.ReadLine();
                // Reads exactly two lines and joins them with "\n". If the second read times out,
                // the result is null and the first line, already taken from the port, is dropped.
                DatosRecibidos = DatosRecibidos + "\n" + PuertoSerial.ReadLine();
            }
            catch (TimeoutException)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Timeout en recepción de datos.", DateTime.Now, string.Empty));
                DatosRecibidos = null;
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Recibiendo datos: " + exc.Message, DateTime.Now, string.Empty));
                DatosRecibidos = null;
            }

            return DatosRecibidos;
        }

        #endregion
    }
}
