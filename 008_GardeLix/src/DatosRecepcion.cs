/*
 * Holds the fields of one device reply and checks each against its width in Longitudes. Each
 * string setter stores a value as given when it fits. Otherwise it logs through Log and throws
 * ArgumentOutOfRangeException, so an over-long value is never stored. Fecha rewrites
 * four-character values and Fijo accepts only Campo84Fijo. The read-only members IVA, TipoCredito,
 * Cuotas, MontoTotal and TextoResultado derive their values from the raw fields on every read. The
 * class is exposed to COM.
 */
using System;
using System.Runtime.InteropServices;

namespace GardeLix
{
    [ComVisible(true)]
    public class DatosRecepcion
    {

        /// <summary>
        /// Fijo compares against this exact text, so any other two characters are rejected,
        /// lowercase included.
        /// </summary>
        public const string Campo84Fijo = "CR";
        /// <summary>
        /// Field widths in reply order. A field's offset is the sum of the widths before it, so
        /// referencia starts at 26 + 6 + 20 = 52, and the nineteen widths total 264. The first
        /// fifteen equal the limits checked by the setters below, so a change here must be made
        /// there too. The last four have no setter check in this class.
        /// </summary>
        public static readonly int[] Longitudes = new int[] { 26 //tarjetahabiente    (0-25)
                                                            , 6 //numeroaprobacion  (26-31)
                                                            , 20 //nombreemisor        (32-51)
                                                            , 6 //referencia        (52-57)
                                                            , 2 //codigo            (58-59)
                                                            , 16 //nombre_adquiriente (60-75)
                                                            , 19 //numerotarjeta(ticket)  (76-94)
                                                            , 6 //lote              (95-100)
                                                            , 8 //idterminal        (101-108)
                                                            , 15 //comercio          (109-123)
                                                            , 6 //fecha             (124-129)
                                                            , 4 //hora              (130-133)
                                                            , 2 //resultado         (134-135)
                                                            , 100 //P57              (136-236)
                                                            , 2 //FIJO '84'          (237-238)
                                                            , 12 //IVA(1)+TIPO(1)+CUOTA(2)+... Iva para convenciones, Tipo de Tarjeta convenciones, IVA calculado para plazo fijo
                                                            , 4 //NOVALOR
                                                            , 2 //FRANCES, ALEMAN
                                                            , 8};//NOVALOR

        #region Miembros de clase
        /// <summary>
        /// Backing fields for the checked properties. They stay null until set, and nothing pads
        /// them to their widths.
        /// </summary>
        private string _TarjetaHabiente;
        private string _NumeroAprobacion;
        private string _NombreEmisor;
        private string _Referencia;
        private string _CodigoAdquiriente;
        private string _NombreAdquiriente;
        private string _NumeroTarjeta;
        private string _Lote;
        private string _CodigoTerminal;
        private string _CodigoComercio;
        private string _Fecha;
        private string _Hora;
        private string _CodigoResultado;
        private string _P57;
        private string _Fijo;
        /// <summary>
        /// Internal, so code in the assembly can fill these two without any length check. IVA,
        /// TipoCredito and Cuotas parse them on every read.
        /// </summary>
        internal string _IVACalculado;
        internal string _TipoDifCuotas;

        /// <summary>
        /// Set only by the internal constructor. The public parameterless one leaves it null.
        /// </summary>
        private LogEventos Log { get; set; }
        #endregion

        #region Propiedades de clase

        /// <summary>
        /// The length check runs on value.ToString(), which is the string itself. A null value
        /// throws NullReferenceException before the check, so no setter here can store null. Values
        /// shorter than 26 are kept as they are, without padding.
        /// </summary>
        public string TarjetaHabiente
        {
            get { return _TarjetaHabiente; }
            set
            {
                if (value.ToString().Length <= 26)
                    _TarjetaHabiente = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de tarjetahabiente fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// Same pattern as TarjetaHabiente with a limit of 6, the second width in Longitudes.
        /// </summary>
        public string NumeroAprobacion
        {
            get { return _NumeroAprobacion; }
            set
            {
                if (value.ToString().Length <= 6)
                    _NumeroAprobacion = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de número de aprobación fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string NombreEmisor
        {
            get { return _NombreEmisor; }
            set
            {
                if (value.ToString().Length <= 20)
                    _NombreEmisor = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de nombre emisor fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string Referencia
        {
            get { return _Referencia; }
            set
            {
                if (value.ToString().Length <= 6)
                    _Referencia = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de referencia fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// The limit of 2 matches the width of the codigo entry in Longitudes.
        /// </summary>
        public string CodigoAdquiriente
        {
            get { return _CodigoAdquiriente; }
            set
            {
                if (value.ToString().Length <= 2)
                    _CodigoAdquiriente = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de código adquiriente fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string NombreAdquiriente
        {
            get { return _NombreAdquiriente; }
            set
            {
                if (value.ToString().Length <= 16)
                    _NombreAdquiriente = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de nombre de adquiriente fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// Unlike the other setters, the error entry holds only the length, so the rejected card
        /// number is not written to the log.
        /// </summary>
        public string NumeroTarjeta
        {
            get { return _NumeroTarjeta; }
            set
            {
                if (value.ToString().Length <= 19)
                    _NumeroTarjeta = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de número de tarjeta fuera de rangos, longitud: " + value.Length, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string Lote
        {
            get { return _Lote; }
            set
            {
                if (value.ToString().Length <= 6)
                    _Lote = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de lote fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string CodigoTerminal
        {
            get { return _CodigoTerminal; }
            set
            {
                if (value.ToString().Length <= 8)
                    _CodigoTerminal = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de código de terminal fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string CodigoComercio
        {
            get { return _CodigoComercio; }
            set
            {
                if (value.ToString().Length <= 15)
                    _CodigoComercio = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de código de comercio fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// The 6-character limit is checked on the raw value, but the reorder test uses the trimmed
        /// value. A four-character value is read as two pairs that are swapped and followed by the
        /// last two digits of the current year, so "0715" becomes "1507" plus those digits. Any
        /// other length up to 6, spaces included, is stored unchanged.
        /// </summary>
        public string Fecha
        {
            get { return _Fecha; }
            set
            {
                if (value.ToString().Length <= 6)
                {
                    if (value.Trim().Length == 4)
                        _Fecha = value.Trim()[2].ToString() + value.Trim()[3].ToString() + value.Trim()[0].ToString() + value.Trim()[1].ToString() + DateTime.Now.ToString("yy");
                    else
                        _Fecha = value;
                }
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de fecha fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string Hora
        {
            get { return _Hora; }
            set
            {
                if (value.ToString().Length <= 4)
                    _Hora = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de hora fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string CodigoResultado
        {
            get { return _CodigoResultado; }
            set
            {
                if (value.ToString().Length <= 2)
                    _CodigoResultado = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de código de resultado fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        public string P57
        {
            // The getter trims, so spaces around the value stay in _P57 but are never returned.
            get { return _P57.Trim(); }
            set
            {
                if (value.ToString().Length <= 100)
                    _P57 = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de campo P57 fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// Only exactly Campo84Fijo passes. The length rule of the other setters does not apply
        /// here.
        /// </summary>
        public string Fijo
        {
            get { return _Fijo; }
            set
            {
                if (value.ToString() == Campo84Fijo)
                    _Fijo = value;
                else
                {
                    Log.AgregarEvento(new Evento(ETipoEvento.Error, "ERROR: Datos de campo fijo fuera de rangos: " + value, DateTime.Now, string.Empty));
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// The stored text is an amount in hundredths, so "001250" parses to 1250 and yields 12.50.
        /// A null field gives 0. Text that decimal.Parse cannot read throws FormatException on
        /// every read, and parsing follows the current culture.
        /// </summary>
        public decimal IVA { get { if (_IVACalculado == null) return 0; else return decimal.Parse(_IVACalculado) / 100; } }
        /// <summary>
        /// _TipoDifCuotas holds the credit type followed by the instalments, so "0312" gives
        /// TipoCredito "03" and Cuotas "12". When the field is null, the first read of either
        /// property stores "0000", and both then return "00". A value shorter than the part being
        /// read makes Substring throw.
        /// </summary>
        public string TipoCredito { get { if (_TipoDifCuotas == null) _TipoDifCuotas = "0000"; return _TipoDifCuotas.Substring(0, 2); } }
        public string Cuotas { get { if (_TipoDifCuotas == null) _TipoDifCuotas = "0000"; return _TipoDifCuotas.Substring(2, 2); } }
        public string TextoResultado
        {
            get
            {
                int Codigo;
                // A null or non-numeric code gives "ERROR", and any number not listed gives "N/A".
                // For example "05" parses to 5 and gives "Transacción Rechazada". Several codes
                // share one text, so a text cannot be mapped back to a single code.
                if (!int.TryParse(_CodigoResultado, out Codigo)) return "ERROR";
                switch (Codigo)
                {
                    case 0: return "Transacción Aprobada";
                    case 1: return "Transacción declinada";
                    case 2: return "Consulte a su emisor";
                    case 3: return "Establecimiento Inválido";
                    case 4: return "Retenga tarjeta y llame";
                    case 5: return "Transacción Rechazada";
                    case 12: return "Transacción Inválida";
                    case 13: return "Monto Inválido";
                    case 14: return "Error en número de tarjeta";
                    case 15: return "Error en número de tarjeta";
                    case 17: return "Socio cancelado";
                    case 18: return "Error en fecha";
                    case 19: return "Por favor reintente";
                    case 25: return "Transacción incorrecta";
                    case 30: return "Error en formato";
                    case 31: return "Banco no aceptado";
                    case 38: return "Error en número de tarjeta";
                    case 39: return "No tarjeta de crédito";
                    case 41: return "Retenga tarjeta y llame";
                    case 43: return "Retenga tarjeta y llame";
                    case 51: return "Cupo no disponible";
                    case 52: return "Error en tipo de cuenta";
                    case 53: return "Error en tipo de cuenta";
                    case 54: return "Tarjeta expirada";
                    case 55: return "PIN Incorrecto";
                    case 56: return "Retenga tarjeta y llame";
                    case 57: return "Transación Inválida";
                    case 58: return "Servicio Inválido";
                    case 61: return "Monto límite excedido";
                    case 62: return "Tarjeta no permitida";
                    case 65: return "Límite de transacciones excedido";
                    case 67: return "Retenga tarjeta y llame";
                    case 68: return "Respuesta tardía";
                    case 75: return "Límite de PIN excedido";
                    case 76: return "Cuenta inválida";
                    case 77: return "Modalidad inválida";
                    case 78: return "Tarjeta no procesable";
                    case 79: return "Vigencia errada";
                    case 80: return "Establecimiento cancelado";
                    case 81: return "Número de cuotas errado";
                    case 82: return "Autorización no existe";
                    case 85: return "Llamar a emisor";
                    case 87: return "KR Reintente";
                    case 88: return "Favor reintente";
                    case 89: return "Terminal inválido";
                    case 91: return "Entidad fuera de línea";
                    case 92: return "Error en número de tarjeta";
                    case 93: return "No disponible";
                    case 94: return "No disponible";
                    case 95: return "Descuadre presentado";
                    case 96: return "Entidad fuera de línea";
                    case 99: return "KR Reintente";
                    default: return "N/A";

                }
            }
        }
        /// <summary>
        /// These plain properties carry no length or format checks, unlike the fields above.
        /// </summary>
        public string TramaRespuesta { get; set; }
        public string TipoLectura { get; set; }
        public decimal BaseImponible { get; set; }
        public decimal BaseCero { get; set; }
        public string TipoTarjeta { get; set; }
        /// <summary>
        /// Adds BaseCero, BaseImponible and the derived IVA, leaving out Interes and GranTotal.
        /// With BaseCero 10, BaseImponible 100 and _IVACalculado "1200", the total is 10 + 100 + 12
        /// = 122.
        /// </summary>
        public decimal MontoTotal { get { return BaseCero + BaseImponible + IVA; } }
        public decimal Interes { get; set; }
        public decimal GranTotal { get; set; }
        #endregion

        public string Publicidad { get; set; }

        #region Métodos de clase

        public DatosRecepcion()
        {
        }
        /// <summary>
        /// Creates the LogEventos that the setters write their errors to, and hands grabaLog to it
        /// unchanged.
        /// </summary>
        internal DatosRecepcion(bool grabaLog)
        {
            Log = new LogEventos(grabaLog);
        }

        #endregion
    }
}
