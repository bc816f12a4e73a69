/*
 * Sends request frames to a POS terminal over TCP and reads back its reply. ConfigurarPuerto or
 * Conectar opens the socket with the stored IP, port and timeout. EnviarDatos prefixes the frame
 * with its length, writes it, gathers the reply into TramaRespuesta and then closes the stream and
 * client, so each exchange needs a fresh connect first. Connection failures are logged rather than
 * thrown, and Conectar reports them as false. ConfigurarConexion and RecibirByte throw
 * NotSupportedException on this channel.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace GardeLix
{
    /// <summary>
    /// Clase para la gestión de las operaciones por el puerto LAN
    /// Permite configurar la IP, el puerto TCP y el tiempo de espera para la comunicación con el equipo.
    /// 
    /// Enviar y recibir tramas de comunicación.
    /// </summary>
    internal class ComLAN : IComunicacion
    {
        /// <summary>
        /// The connect, send and disconnect methods all write events here, so it must be assigned
        /// before any of them runs.
        /// </summary>
        public LogEventos Log { get; set; }
        public string TramaEnvio
        {
            get;
            set;
        }
        public string TramaRespuesta
        {
            get;
            set;
        }

        private string IP { get; set; }

        private int Puerto { get; set; }
        /// <summary>
        /// Milliseconds, applied to sends, receives and stream reads; zero leaves them without a
        /// limit.
        /// </summary>
        private int TimeOut { get; set; }

        private TcpClient ClienteLan { get; set; }

        private NetworkStream NwStream { get; set; }
        internal ComLAN()
        {
        }

        private void InicializaClienteLAN()
        {
            Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Creando conexión TCP...", DateTime.Now,""));
             // This constructor connects at once, before the initializer sets the timeouts, so
             // TimeOut does not bound the connect attempt; a refused or unreachable host throws to
             // the caller.
             ClienteLan = new TcpClient(IP, Puerto)
            {
                ReceiveTimeout = TimeOut,
                SendTimeout = TimeOut
            };
             NwStream = ClienteLan.GetStream();
             NwStream.ReadTimeout = TimeOut;
            Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "INFO: Puerto configurado satisfactoriamente: " + IP + ":" + Puerto, DateTime.Now, ""));
        }

        /// <summary>
        /// The settings are stored even when the connect fails, so Conectar can retry later with
        /// the same values.
        /// </summary>
        public void ConfigurarPuerto(string ipPOS, int puertoPOS, int timeOut)
        {
            IP = ipPOS;
            Puerto = puertoPOS;
            TimeOut = timeOut;
            try
            {
               InicializaClienteLAN();
            }
            catch (Exception exc)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Configurando Puerto: " + exc.Message, DateTime.Now, ""));
            }
        }

        public bool ConfigurarConexion(bool buscarPuerto=false)
        {
            throw new NotSupportedException();
        }

        public void EnviarDatos(string datos)
        {
            try
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"Env: Completando trama...",DateTime.Now,""));
                // The full sent frame is kept in TramaEnvio, so it can be read back after the
                // call.
                TramaEnvio = CompletaTrama(datos);
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"Env: Trama completada...",DateTime.Now,""));
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo, "TRAMA: " + TramaEnvio, DateTime.Now, ""));
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"Env: Obteniendo bytes de envío...",DateTime.Now,""));
                Byte[] toSendBytes = Encoding.ASCII.GetBytes(TramaEnvio);

                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"Env: Escribiendo datos TCP...",DateTime.Now,""));
                NwStream.Write(toSendBytes, 0, toSendBytes.Length);
                var toRecvBytes = new Byte[ClienteLan.ReceiveBufferSize];
                // The reply may come in several segments: reading goes on until STX, the BCD length,
                // the data, ETX and LRC are in, the POS closes, or ReceiveBufferSize bytes are held.
                var bytesRcvd = NwStream.Read(toRecvBytes, 0, ClienteLan.ReceiveBufferSize);
                int leidos;
                // The +5 adds the framing bytes around the data length decoded from bytes 1 and 2.
                // If the first read returns zero bytes, the loop is skipped and the reply is
                // empty.
                while (bytesRcvd > 0 && bytesRcvd < toRecvBytes.Length
                    && (bytesRcvd < 3 || bytesRcvd < CDataTrans.GetLengthData((char)toRecvBytes[1], (char)toRecvBytes[2]) + 5)
                    && (leidos = NwStream.Read(toRecvBytes, bytesRcvd, toRecvBytes.Length - bytesRcvd)) > 0)
                    bytesRcvd += leidos;
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"Env: Bytes leídos TCP...",DateTime.Now,""));

                // Each byte keeps its value (ISO-8859-1), as CheckMessageHeader and the serial path
                // expect: a BCD length byte of 0x80 or above would turn into '?' under ASCII.
                TramaRespuesta = Encoding.GetEncoding("ISO-8859-1").GetString(toRecvBytes, 0, bytesRcvd);
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"Env: Transformando respuesta...",DateTime.Now, ""));
            }
            catch (Exception exc)
            {
                // Callers get this fixed text instead of an exception whenever writing, reading or
                // decoding fails.
                TramaRespuesta = "ERROR EN LA CONEXIÓN CON EL POS";
                Log.AgregarEvento(new Evento(ETipoEvento.Error,"Error en escritura/lectura TCP: " + exc.Message,DateTime.Now, ""));
            }
            finally
            {
                // This runs on success and failure alike, so the connection is closed after every
                // exchange and Conectar must be called before the next send.
                if (NwStream != null)
                {
                    NwStream.Flush();
                    NwStream.Close();
                }
                if (ClienteLan != null)
                    ClienteLan.Close();
            }
        }

        /// <summary>
        /// Appends the security component and then prefixes the length of the whole result: a
        /// 26-character result gets "001A" in front.
        /// </summary>
        private static string CompletaTrama(string Trama)
        {
            //Trama/Requerimiento + Componente de Seguridad
            string tramaCompleta = Trama + ComponenteSeguridad.GenerarComponente();

            //Devuelve la trama para enviar como Tamaño + Trama/Requerimiento + Componente de Seguridad
            tramaCompleta = HexSize(tramaCompleta) + tramaCompleta;
            return tramaCompleta;
        }

        private static string HexSize(string trama)
        {
            // The length is written as uppercase hex padded to four digits. Lengths above 65535
            // give more than four digits, because PadLeft never truncates.
            return trama.Length.ToString("X").PadLeft(4, ('0'));
        }

        public bool GetEstadoConexion()
        {
            return ClienteLan != null && ClienteLan.Connected;
        }

        public bool Conectar()
        {
            try
            {
                InicializaClienteLAN();
                return true;
            }
            catch (Exception e)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: No se puede conectar con la IP " + IP + " : " + e.Message,DateTime.Now,""));
                return false;
            }
        }

        /// <summary>
        /// If no connection was ever opened, the null stream makes this throw internally, log the
        /// error and return false.
        /// </summary>
        public bool Desconectar()
        {
            try
            {
                NwStream.Close();
                ClienteLan.Close();
                Log.AgregarEvento(new Evento(ETipoEvento.Informativo,"INFO: Desconexión exitosa.",DateTime.Now, ""));
                return true;
            }
            catch (Exception e)
            {
                Log.AgregarEvento(new Evento(ETipoEvento.Error,"ERROR: Desconexión: " + e.Message,DateTime.Now,""));
                return false;
            }
        }

        public void LimpiarBuffer()
        {
            // This needs a stream from an earlier connect; with none, the null stream throws to
            // the caller.
            NwStream.Flush();
        }

        public int RecibirByte(ref byte[] data, int reintentos)
        {
            throw new NotSupportedException();
        }
    }
}
