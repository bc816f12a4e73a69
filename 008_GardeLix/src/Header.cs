/*
 * Holds the fixed values of the POS message header: header strings, version, the two accepted
 * transaction codes and the ASCII control characters. It also holds two validated fields,
 * Indicador and CodigoTransaccion, whose setters accept only a closed set of values. A rejected
 * value is written to the instance's own log and then throws ArgumentOutOfRangeException, so the
 * field keeps its previous value.
 */
using System;

namespace GardeLix
{
    class Header
    {
        #region Constantes y Enumeradores

        public const string HeaderPOS   = "6000000000";
        public const string HeaderCaja  = "6000018000";
        public const string Version     = "1";
        public const string IndicadorFijo = "0";
        public const string CodTransRequerimiento = "G7";
        public const string CodTransRespuesta     = "20";

        public enum ECodigosAscii {
            STX = 0x02,
            ETX = 0x03,
            ACK = 0x06,
            NAK = 0x15,
            FS = 0x1c
        }

        private EIndicador _Indicador;
        public enum EIndicador
        {
            Requerimiento = 0,
            Respuesta = 1,
            Fin = 2
        }
        private string _CodigoTransaccion;

        #endregion
        #region Variables privadas
        public int _LongitudDatos;
        private LogEventos _log;
        #endregion
        #region Propiedades

        public string CodigoRespuesta { get; set; }
        public char LRC { get; set; }

        /// <summary>
        /// Each Header owns a separate LogEventos built from grabaLog, used only to record values
        /// rejected by the setters.
        /// </summary>
        public Header(Boolean grabaLog)
        {
            _log = new LogEventos(grabaLog);
        }

        public EIndicador Indicador
        {
            get { return _Indicador; }
            set
            {
                // An enum variable can hold any integer, e.g. (EIndicador)5, so only the three
                // declared values pass; anything else is logged and rejected.
                if (value == EIndicador.Fin || value == EIndicador.Requerimiento || value == EIndicador.Respuesta)
                {
                    _Indicador = value;
                }
                else
                {
                    _log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Indicador fuera de parámetros: " + value.ToString(), DateTime.Now, ""));
                    throw new ArgumentOutOfRangeException(); ;
                }
            }
        }

        public string CodigoTransaccion
        {
            get { return _CodigoTransaccion; }
            set
            {
                // Only "G7" (request) or "20" (response) pass, compared exactly and
                // case-sensitively; a null value throws NullReferenceException on ToString before
                // anything is logged.
                if (value.ToString() == CodTransRequerimiento || value.ToString() == CodTransRespuesta)
                {
                    _CodigoTransaccion = value;
                }
                else
                {
                    _log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Código de transacción fuera de parámetros: " + value, DateTime.Now, ""));
                    throw new ArgumentOutOfRangeException(); ;
                }
            }
        }
        #endregion
    }
}
