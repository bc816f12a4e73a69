using System;
using System.Text;

namespace GardeLix
{
    /// <summary>
    /// One frame field: a two-character ID, its declared length and its text. As a struct, a new
    /// array holds entries with null ID and Data and zero length.
    /// </summary>
    internal struct Campos
    {
        public string ID { get; set; }
        public int LengData { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// Utilerías del SDK: cálculo del LRC de las tramas, armado de la trama de envío de la transacción
    /// y verificación e interpretación de la trama de respuesta del POS, devolviendo el mensaje de error
    /// correspondiente cuando la trama no es válida.
    /// </summary>
    internal class CDataTrans
    {
        private readonly bool _grabaLog;
        private readonly LogEventos _log;
        private readonly string _usuario;

        internal CDataTrans(bool grabaLog)
        {
            _usuario = Environment.UserName;
            _grabaLog = grabaLog;
            _log = new LogEventos(grabaLog);
        }

        #region Operaciones de Comunicación

        /// <summary>
        /// Transforma una cadena Hexadecimal en una cadena de caracteres ASCII
        /// </summary>
        /// <param name="hexString">Cadena de caracteres HEXADECIMALES</param>
        /// <param name="err">Mensaje error</param>
        /// <returns>Cadena de caracteres ASCII convertidos desde el formato HEXADECIMAL.</returns>
        internal static string ConvertHex(string hexString, ref string err)
        {
            StringBuilder str = new StringBuilder();
            // Two hex digits make one output character, so "4142" gives "AB". An odd length makes
            // the last Substring throw ArgumentOutOfRangeException, since it sits outside the try.
            for (int i = 0; i < hexString.Length; i += 2)
            {
                string hexc = hexString.Substring(i, 2);
                int decValue;
                try
                {
                    decValue = Convert.ToInt32(hexc, 16);
                }
                catch (Exception)
                {
                    // Non-hex input is reported through err and returns null instead of throwing.
                    err = "Los datos ingresados no son hexadecimales";
                    return null;
                }
                char c = Convert.ToChar(decValue);
                str.Append(c);
            }
            return str.ToString();
        }

        /// <summary>
        /// Calcula el Lrc desde un String en formato Hexadecimal y lo devuelve
        /// </summary>
        /// <param name="hexString">Cadena HEXADECIMAL a calcular.</param>
        /// <param name="err">Colección de errores, si los hay.</param>
        /// <returns>Trama Lrc</returns>
        internal static byte CalcularLRC(string hexString, ref string err)
        {
            // Spaces and line breaks are stripped first, so "31 03\r\n" is read as two bytes.
            hexString = hexString.Replace(" ", "").Replace("\n", "").Replace("\r", "");
            err = "";

            // An odd digit count cannot form whole bytes and returns 0 with an error; an empty
            // string passes and yields 0.
            if (hexString.Length % 2 == 0)
            {
                // One spare slot past the parsed bytes: GetLRC's end index is inclusive, so
                // passing countByte reads this slot, which stays 0 and leaves the XOR unchanged.
                byte[] arrByte = new byte[(hexString.Length / 2) + 1];
                int countByte = 0;

                for (int i = 0; i < hexString.Length; i = i + 2)
                {
                    string hexString1 = hexString.Substring(i, 2);
                    try
                    {
                        uint decValue = Convert.ToUInt32(hexString1, 16);
                        byte byteValue = Convert.ToByte(decValue);
                        arrByte[countByte] = byteValue;
                        countByte++;
                    }
                    catch (Exception)
                    {
                        err = "Los datos ingresados no son hexadecimales";
                        return 0;
                    }
                }

                // Example: "3103" gives 0x31 ^ 0x03 = 0x32.
                return GetLRC(arrByte, 0, countByte);
            }

            err = "Error en la catidad de datos ingresados";
            return 0;
        }

        /// <summary>
        /// Trata los mensajes recibidos del POS
        /// </summary>
        /// <returns>True si se recibio correctamente, false si no</returns>
        internal bool RecibeTransaccion(string tramaRespuesta, ref string ErrorMessage, ref DatosRecepcion Recive)
        {
            // Logged before the null check so an absent reply still leaves a trace.
            _log.AgregarEvento(new Evento(ETipoEvento.Informativo, "Variable Buffer " + (tramaRespuesta ?? string.Empty),DateTime.Now,""));
            // The raw reply is stored even when parsing fails later, so the caller can inspect it.
            Recive.TramaRespuesta = tramaRespuesta;
            if (tramaRespuesta == null)
                return false;
            Header HeaderRecive = new Header(_grabaLog);
            // One slot per ECodigosRecepcion member; a reply with more fields than that is
            // rejected below.
            var Campos = new Campos[Enum.GetValues(typeof(ECodigosRecepcion)).Length];
            // Length, STX, ETX and LRC are checked before any field is read, so the field loop can
            // rely on an ETX being present.
            if (!CheckMessageHeader(tramaRespuesta, ref ErrorMessage, ref HeaderRecive))
                return false;
            // A final reply must carry the Fin indicator and transaction code "20"; the first
            // reply is checked separately in CheckFirstMessage.
            if (Header.EIndicador.Fin != HeaderRecive.Indicador)
            {
                ErrorMessage = "No se recibio el indicador de requerimiento";
                return false;
            }
            if ("20" != HeaderRecive.CodigoTransaccion)
            {
                ErrorMessage = "El codigo de la transaccion no es el esperado";
                return false;
            }

            //Quitar header
            tramaRespuesta = tramaRespuesta.Substring(tramaRespuesta.IndexOf((char)28) + 1);

            // Everything up to the first FS (char 28) was the fixed header. From here the text is
            // a run of fields: two-character ID, two BCD length characters, data, then FS or ETX.
            int cont = 0;
            while (tramaRespuesta.Length > 2)
            {
                // Fewer than four characters cannot hold an ID and a length; reaching the slot
                // count means more fields than known codes.
                if (cont >= Campos.Length || tramaRespuesta.Length < 4)
                {
                    ErrorMessage = "Error en la estructura de los campos de la respuesta";
                    return false;
                }
                Campos[cont].ID = tramaRespuesta.Substring(0, 2);
                try
                {
                    Campos[cont].LengData = GetLengthData(tramaRespuesta[2], tramaRespuesta[3]);
                }
                catch (FormatException)
                {
                    ErrorMessage = "Error en la longitud del Campo: " + Campos[cont].ID;
                    return false;
                }
                // The >= keeps at least one character after the data, so the separator read next
                // always exists. Example: a field with length 3 needs 4 + 3 + 1 = 8 characters
                // left.
                if (Campos[cont].LengData < 0 || Campos[cont].LengData + 4 >= tramaRespuesta.Length)
                {
                    ErrorMessage = "Error en la longitud del Campo: " + Campos[cont].ID + ", Longitud: " + Campos[cont].LengData;
                    return false;
                }
                Campos[cont].Data = tramaRespuesta.Substring(4, Campos[cont].LengData);
                tramaRespuesta = tramaRespuesta.Substring(Campos[cont].LengData + 4);
                // FS moves to the next slot. ETX ends parsing with the current field already
                // stored, so cont is not incremented there. Any other character means the declared
                // length did not land on a separator.
                if (tramaRespuesta[0] == (char)28)
                {
                    tramaRespuesta = tramaRespuesta.Substring(1);
                    cont++;
                    continue;
                }
                else if (tramaRespuesta[0] == (char)03)
                {
                    break;
                }
                else
                {
                    ErrorMessage = "Error en el Campo: " + Campos[cont].ID + ", Longitud: " + Campos[cont].LengData + ", Datos: " + Campos[cont].Data;
                    return false;
                }
            }

            // Every slot is visited, including unused ones: their null ID becomes 0 through
            // Convert.ToInt32, so they can only match a code whose value is 0. An ID that is not
            // decimal digits throws FormatException here. Unknown IDs are ignored, and a repeated
            // ID overwrites the earlier value.
            for (int i = 0; i < Campos.Length; i++)
            {
                int id = Convert.ToInt32(Campos[i].ID);
                switch (id)
                {
                    case ((int)ECodigosRecepcion.TarjetaHabiente):
                        Recive.TarjetaHabiente = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.NumeroAprobacion):
                        Recive.NumeroAprobacion = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.NombreEmisor):
                        Recive.NombreEmisor = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.Referencia):
                        Recive.Referencia = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.CodigoAdquiriente):
                        Recive.CodigoAdquiriente = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.NombreAdquiriente):
                        Recive.NombreAdquiriente = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.NumeroTarjeta):
                        Recive.NumeroTarjeta = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.Lote):
                        Recive.Lote = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.CodigoTerminal):
                        Recive.CodigoTerminal = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.CodigoComercio):
                        Recive.CodigoComercio = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.Fecha):
                        Recive.Fecha = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.Hora):
                        Recive.Hora = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.CodigoResultado):
                        Recive.CodigoResultado = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.P57):
                        Recive.P57 = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.Fijo):
                        Recive.Fijo = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.IVACalculado):
                        Recive._IVACalculado = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.TipoDifCuotas):
                        Recive._TipoDifCuotas = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.TipoLectura):
                        Recive.TipoLectura = Campos[i].Data;
                        break;
                    case ((int)ECodigosRecepcion.TipoTarjeta):
                        Recive.TipoTarjeta = Campos[i].Data;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Calcula el tamaño del campo de datos.
        /// </summary>
        /// <param name="Centenas">Carácter con las centenas de la longitud</param>
        /// <param name="Decimales">Carácter con las decenas y unidades de la longitud</param>
        /// <returns>Tamaño del campo de datos.</returns>
        internal static int GetLengthData(char Centenas, char Decimales)
        {
            // Each character is a BCD byte: its code is written in hex and read back as decimal.
            // Example: 0x01 and 0x25 give 1 * 100 + 25 = 125. A code containing a hex letter, such
            // as 0x1A, throws FormatException.
            int resCentenas = Convert.ToInt32((Convert.ToInt32(Centenas)).ToString("X")) * 100;
            int resDecimales = Convert.ToInt32((Convert.ToInt32(Decimales)).ToString("X"));
            return resCentenas + resDecimales;
        }

        /// <summary>
        /// Inverse of GetLengthData: each part's decimal digits are reused as hex and emitted as
        /// one character. Example: 125 gives (char)0x01 + (char)0x25, and lengths up to 99 get
        /// (char)0x00 first. Values above 9999 return the text "-1" instead of two characters.
        /// </summary>
        private static string ConvertLengthToString(int Length)
        {
            int Centenas = 0;

            if (Length > 9999)
                return "-1";
            else
            {
                if (Length > 99)
                {
                    Centenas = Length / 100;
                    Length = Length - Centenas * 100;
                }

                return ((char)Convert.ToInt32(Centenas.ToString(), 16)).ToString() + ((char)Convert.ToInt32(Length.ToString(), 16));
            }
        }

        /// <summary>
        /// Crea la trama de la transacción que se envía al POS
        /// </summary>
        internal string CrearTramaTransaccionEnvio(DatosEnvio envio)
        {
            // Fields are built in the order of LongitudesEnvioPago, which also caps each field's
            // declared length.
            Campos[] DatosCampos = new Campos[DatosEnvio.LongitudesEnvioPago.Length];
            string Cabecera = "";
            string Trama = "";
            // Amounts go out in cents; the int cast truncates, so 12.345 becomes "1234".
            string sT0 = ((int)(envio.Base0 * 100)).ToString();
            string sTI = ((int)(envio.BaseImponible * 100)).ToString();
            string sIVA = ((int)(envio.IVA * 100)).ToString();
            string sSERV = ((int)(envio.Servicio * 100)).ToString();
            string sPROP = ((int)(envio.Propina * 100)).ToString();
            string sIMP = ((int)(envio.Impuesto * 100)).ToString();
            string sO1 = ((int)(envio.Otros1 * 100)).ToString();
            string sO2 = ((int)(envio.Otros2 * 100)).ToString();
            string sO3 = ((int)(envio.Otros3 * 100)).ToString();
            string sO4 = ((int)(envio.Otros4 * 100)).ToString();
            string sA1 = ((int)(envio.Adicional1 * 100)).ToString();
            string sA2 = ((int)(envio.Adicional2 * 100)).ToString();
            // Installments keep only their last two digits: 3 gives "03", 123 gives "23".
            string sCredito = "00" + envio.Cuotas.ToString();
            sCredito = sCredito.Substring(sCredito.Length - 2, 2);
            // The wallet type becomes two digits the same way: 5 gives "05".
            string sTWA = "0" + ((int)envio.TipoBilletera).ToString();
            sTWA = sTWA.Substring(sTWA.Length - 2, 2);
            // A blank transaction type is filled from the credit type: "00" for Corriente or
            // MontoFijo, "01" otherwise. This runs first, so the next rule sees the filled value.
            if (string.IsNullOrEmpty(envio.TipoTransaccion?.Trim()))
                envio.TipoTransaccion = (envio.TipoCredito == ETipoCredito.Corriente || envio.TipoCredito == ETipoCredito.MontoFijo) ? "00" : "01";
            // An unset credit type with type "00" is sent as Corriente. Both rules write back into
            // envio.
            if (envio.TipoCredito == default(ETipoCredito) && envio.TipoTransaccion == "00")
                envio.TipoCredito = ETipoCredito.Corriente;

            StringBuilder sbMSJ = new StringBuilder();
            // sbMSJ is only a readable summary kept in envio.TramaTransaccion and the log; it is
            // not part of the frame.
            sbMSJ.Append("MSJ--");

            for (int i = 0; i < DatosEnvio.LongitudesEnvioPago.Length; i++)
            {
                // Slot i is sent with ID 40 + i, so the table length decides which IDs go out;
                // only 40 to 58 have a case.
                int jj = i + 40;
                DatosCampos[i].ID = jj.ToString();

                switch (jj)
                {
                    case 40:   //String NumReferencia
                        // The declared length is the smaller of the table maximum and the value's
                        // length.
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < envio.NumReferencia.Length ? DatosEnvio.LongitudesEnvioPago[i] : envio.NumReferencia.Length;
                        DatosCampos[i].Data = envio.NumReferencia;
                        sbMSJ.Append(";REF:" + envio.NumReferencia.ToString());
                        break;
                    case 41:     //ETipoCredito TipoCredito
                        // The text sent comes from DTipoCredito indexed by the enum's numeric
                        // value, so every ETipoCredito value needs an entry there.
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < DatosEnvio.DTipoCredito[(int)envio.TipoCredito].ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : DatosEnvio.DTipoCredito[(int)envio.TipoCredito].ToString().Length;
                        DatosCampos[i].Data = DatosEnvio.DTipoCredito[(int)envio.TipoCredito];
                        sbMSJ.Append(";TCR:" + envio.TipoCredito.ToString());
                        break;
                    case 42:   //Int Cuotas
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sCredito.Length ? DatosEnvio.LongitudesEnvioPago[i] : sCredito.Length;
                        DatosCampos[i].Data = sCredito;
                        sbMSJ.Append(";CUO:" + envio.Cuotas.ToString());
                        break;
                    case 43:   //Decimal BaseImponible
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sTI.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sTI.ToString().Length;
                        DatosCampos[i].Data = sTI.ToString();
                        break;
                    case 44:   //Decimal Iva
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sIVA.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sIVA.ToString().Length;
                        DatosCampos[i].Data = sIVA.ToString();
                        break;
                    case 45:    //Decimal Servicio
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sSERV.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sSERV.ToString().Length;
                        DatosCampos[i].Data = sSERV.ToString();
                        break;
                    case 46:    //Decimal Propina
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sPROP.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sPROP.ToString().Length;
                        DatosCampos[i].Data = sPROP.ToString();
                        break;
                    case 47:    //Decimal Impuesto
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sIMP.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sIMP.ToString().Length;
                        DatosCampos[i].Data = sIMP.ToString();
                        break;
                    case 48:    //String Terminal
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < envio.NumTerminal.Length ? DatosEnvio.LongitudesEnvioPago[i] : envio.NumTerminal.Length;
                        sbMSJ.Append(";TRM:" + envio.NumTerminal.ToString());
                        DatosCampos[i].Data = envio.NumTerminal;
                        break;
                    case 49:    //Decimal Otros1
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sO1.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sO1.ToString().Length;
                        DatosCampos[i].Data = sO1.ToString();
                        break;
                    case 50:   //Decimal Otros2
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sO2.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sO2.ToString().Length;
                        DatosCampos[i].Data = sO2.ToString();
                        break;
                    case 51:   //Decimal Otros3
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sO3.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sO3.ToString().Length;
                        DatosCampos[i].Data = sO3.ToString();
                        break;
                    case 52:   //Decimal Otros4
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sO4.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sO4.ToString().Length;
                        DatosCampos[i].Data = sO4.ToString();
                        break;
                    case 53:     //Decimal Adicional1
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sA1.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sA1.ToString().Length;
                        DatosCampos[i].Data = sA1.ToString();
                        break;
                    case 54:      //Decimal Adicional2
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sA2.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sA2.ToString().Length;
                        DatosCampos[i].Data = sA2.ToString();
                        break;
                    case 55:    //Decimal T0
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sT0.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sT0.ToString().Length;
                        DatosCampos[i].Data = sT0.ToString();
                        break;
                    case 56: //Int TipoWallet
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < sTWA.ToString().Length ? DatosEnvio.LongitudesEnvioPago[i] : sTWA.ToString().Length;
                        DatosCampos[i].Data = sTWA.ToString();
                        break;
                    case 57: //String TransactionType
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i] < envio.TipoTransaccion.Length ? DatosEnvio.LongitudesEnvioPago[i] : envio.TipoTransaccion.Length;
                        DatosCampos[i].Data = envio.TipoTransaccion;
                        break;
                    case 58: //String Flag Cierre Lote
                        // The batch-close flag always declares the table length, and a null flag
                        // is sent as "00".
                        DatosCampos[i].LengData = DatosEnvio.LongitudesEnvioPago[i];
                        DatosCampos[i].Data = envio.FlagCierreLote ?? "00";

                        break;
                }
            }

            StringBuilder sb = new StringBuilder();

            sb.Append(Cabecera);

            // Fields are separated by FS (char 28) with none after the last; ETX (char 3) then
            // closes the block.
            for (int i = 0; i < DatosCampos.Length; i++)
            {
                sb.Append(DatosCampos[i].ID);
                sb.Append(ConvertLengthToString(DatosCampos[i].LengData));
                sb.Append(DatosCampos[i].Data != null && DatosCampos[i].Data.Length > DatosCampos[i].LengData ? DatosCampos[i].Data.Substring(0, DatosCampos[i].LengData) : DatosCampos[i].Data);
                if (i != DatosCampos.Length - 1)
                    sb.Append((char)28);
            }

            Cabecera = sb.ToString();
            Cabecera = Cabecera + ((Char)3);
            sbMSJ.Append("; T0:" + sT0 + "; TI: " + sTI + "; IVA: " + sIVA + "; SRV: " + sSERV + "; PRP: " + sPROP + "; TWA: " + sTWA + "; TT: " + envio.TipoTransaccion);
            envio.TramaTransaccion = sbMSJ.ToString();

            Trama = ((Char)2).ToString();

            // The length counts the 18 fixed characters that follow it (header digits through the
            // FS) plus Cabecera without its trailing ETX: Cabecera.Length + 17. CheckMessageHeader
            // applies the same rule as total length minus 5.
            Trama += ConvertLengthToString(Cabecera.Length + 17);
            // Fixed header: transport digits, "1", indicator 1, code "G7", response code "00",
            // fixed "0", then FS.
            Trama += "6000018000";
            Trama += "1";
            Trama += "1";
            Trama += "G7";
            Trama += "00";
            Trama += "0";
            Trama += ((char)28).ToString();
            Trama += Cabecera;

            // The LRC is the XOR of every byte from the length characters through ETX, leaving out
            // STX; the end index is inclusive, so Trama.Length - 1 is the ETX.
            byte LRC = GetLRC(Encoding.ASCII.GetBytes(Trama), 1, Trama.Length - 1);

            Trama = Trama + ((char)LRC).ToString();
            envio.TramaEnvio = Trama;
            _log.AgregarEvento(new Evento(ETipoEvento.Informativo, "Transacción enviada: " + envio.TramaTransaccion, DateTime.Now,_usuario));
            _log.AgregarEvento(new Evento(ETipoEvento.Informativo, "Trama enviada: " + envio.TramaEnvio, DateTime.Now, _usuario));
            return Trama;
        }

        /// <summary>
        /// Revisa la integridad del mensaje del primer mensaje de envio de transacción
        /// </summary>
        internal bool CheckFirstMessage(String Data, ref string ErrorMessage)
        {
            Header HeaderRecive = new Header(_grabaLog);
            if (!CheckMessageHeader(Data, ref ErrorMessage, ref HeaderRecive))
                return false;
            // The first reply must carry the default indicator (value 0) and echo code "G7".
            if (default(Header.EIndicador) !=
                HeaderRecive.Indicador)
            {
                ErrorMessage = "No se recibio el indicador de requerimiento";
                return false;
            }
            if ("G7" != HeaderRecive.CodigoTransaccion)
            {
                ErrorMessage = "El codigo de la transaccion no es el esperado";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verificar la Integridad del mensaje recibido
        /// </summary>
        internal static bool CheckMessageHeader(String Data, ref string ErrorMessage, ref Header HeaderData)
        {
            if (string.IsNullOrEmpty(Data))
            {
                ErrorMessage = "Mensaje vacío desde dispositivo";
                return false;
            }
            char[] DataChar = Data.ToCharArray();
            int Tam = Data.Length;
            // Minimum size: STX and length (3), ten transport digits, "1", indicator, code (2),
            // response code (2), fixed "0", ETX and LRC (2): 22 characters.
            if (Tam < 3 + "6000000000".Length + 1 + 1 + 2 + 2 + 1 + 2)
            {
                ErrorMessage = "Error en la longitud del mensaje";
                return false;
            }
            if (DataChar[0] != (char)2)
            {
                ErrorMessage = "Mensaje no inicia con STX";
                return false;
            }
            if (DataChar[Tam - 2] != (char)3)
            {
                ErrorMessage = "Mensaje no finaliza con ETX";
                return false;
            }
            // Reading the response code before the length check stays in range because at least 22
            // characters are present.
            HeaderData.LRC = DataChar[Tam - 1];
            HeaderData._LongitudDatos = GetLengthData(Data[1], Data[2]);
            HeaderData.CodigoRespuesta = Data.Substring(3 + "6000000000".Length + 1 + 1 + 2, 2);
            // The declared length leaves out STX, the two length characters, ETX and LRC, hence +
            // 5.
            if (HeaderData._LongitudDatos + 5 != Data.Length)
            {
                ErrorMessage = "Error en la longitud del mensaje";
                return false;
            }
            bool par = true;
            int j = 0;

            // The LRC works on bytes: ans takes the low byte of each UTF-16 unit, so characters
            // 0x80 to 0xFF keep their own value, where ASCII encoding would turn them into '?'.
            byte[] ans = new byte[Encoding.ASCII.GetByteCount(Data)];
            byte[] bytes = Encoding.Unicode.GetBytes(Data);

            foreach (byte by in bytes)
            {
                if (par)
                {
                    ans[j++] = by;
                }
                par = !par;
            }
            // Covers the length characters through ETX; STX and the LRC itself are left out.
            if (GetLRC(ans, 1, Data.Length - 2) != HeaderData.LRC)
            {
                ErrorMessage = "Error en LRC, no coincide";
                return false;
            }
            // Field checks come after the LRC, so a corrupted frame reports an LRC error first.
            if ("6000000000" != Data.Substring(3, "6000000000".Length))
            {
                ErrorMessage = "Error en el TrasportHeader";
                return false;
            }
            if ("1" != Data.Substring(3 + "6000000000".Length, 1))
            {
                ErrorMessage = "Error en el Header";
                return false;
            }
            try
            {
                // The indicator is one decimal digit cast straight to EIndicador; the cast accepts
                // any digit.
                HeaderData.Indicador = (Header.EIndicador)Convert.ToInt32(Data.Substring(3 + "6000000000".Length + 1, 1));
            }
            catch (System.ArgumentOutOfRangeException exc)
            {
                ErrorMessage = "Error en el Indicador Requerimiento / Respuesta " + exc.Message;
                return false;
            }
            try
            {
                HeaderData.CodigoTransaccion = Data.Substring(3 + "6000000000".Length + 1 + 1, 2);
            }
            catch (System.ArgumentOutOfRangeException exc)
            {
                ErrorMessage = "Error en el código de la transacción " + exc.Message;
                return false;
            }
            if ("0" != Data.Substring(3 + "6000000000".Length + 1 + 1 + 2 + 2, 1))
            {
                ErrorMessage = "Error en el indicador fijo no llego en '0'";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calcular el LRC a partir de un Byte[Array] y la posición inicial y final
        /// </summary>
        internal static byte GetLRC(byte[] bArray, int start, int end)
        {
            // XOR over bArray[start..end], end inclusive. Example: {0x02, 0x31, 0x03} with 1 and 2
            // gives 0x31 ^ 0x03 = 0x32. When end is below start the result is 0.
            byte lrc = 0;
            for (int i = start; i <= end; i++)
                lrc = (byte)(lrc ^ bArray[i]);
            return lrc;
        }
        #endregion
    }
}
