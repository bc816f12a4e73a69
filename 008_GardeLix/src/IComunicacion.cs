/*
 * Declares the communication channel contract: port setup, connection control, sending string
 * frames and reading bytes into a caller buffer, with sent and received frames and a log exposed.
 */
namespace GardeLix
{
    public interface IComunicacion
    {
        LogEventos Log { get; set; }

        string TramaEnvio { get; set; }

        string TramaRespuesta { get; set; }

        void ConfigurarPuerto(string puerto, int velocidad, int timeout);

        bool ConfigurarConexion(bool buscarPuerto = false);

        bool GetEstadoConexion();

        bool Conectar();

        bool Desconectar();

        void LimpiarBuffer();

        void EnviarDatos(string datos);

        /// <summary>
        /// The buffer is passed by ref, so implementations may replace the array.
        /// </summary>
        int RecibirByte(ref byte[] data, int reintentos);
    }
}
