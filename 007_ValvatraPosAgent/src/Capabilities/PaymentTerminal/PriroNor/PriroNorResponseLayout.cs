namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Posiciones de campo (1-based) del cuerpo de la trama de RESPUESTA PriroNor, spec §3.4 al pie.
/// Las respuestas llegan en campos de ancho fijo <i>a nivel de trama</i> (no TLV), y VALVATRA las lee
/// por posición.
/// </summary>
/// <remarks>
/// Largo del cuerpo de respuesta: <b>332</b> caracteres (V2).
/// </remarks>
public static class PriroNorResponseLayout
{
    /// <summary>Largo total del cuerpo de la respuesta PriroNor (V2): 332 caracteres.</summary>
    public const int BodyLength = 332;

    /// <summary>1-2: código de respuesta del mensaje.</summary>
    public static readonly (int Offset, int Length) MessageCode = (1, 2);

    /// <summary>3-4: código de respuesta del autorizador.</summary>
    public static readonly (int Offset, int Length) AuthorizerCode = (3, 2);

    /// <summary>5-10: lote.</summary>
    public static readonly (int Offset, int Length) Lote = (5, 6);

    /// <summary>11-16: #Secuencial.</summary>
    public static readonly (int Offset, int Length) Secuencial = (11, 6);

    /// <summary>17-22: código de autorización.</summary>
    public static readonly (int Offset, int Length) Authorization = (17, 6);

    /// <summary>23-37: MID del comercio.</summary>
    public static readonly (int Offset, int Length) Mid = (23, 15);

    /// <summary>38-45: TID del terminal.</summary>
    public static readonly (int Offset, int Length) Tid = (38, 8);

    /// <summary>46-57: monto total con decimales al final.</summary>
    public static readonly (int Offset, int Length) Total = (46, 12);

    /// <summary>58-60: código de publicidad del autorizador.</summary>
    public static readonly (int Offset, int Length) PublicityCode = (58, 3);

    /// <summary>84-95: monto de intereses.</summary>
    public static readonly (int Offset, int Length) Interest = (84, 12);

    /// <summary>96-175: promoción del autorizador.</summary>
    public static readonly (int Offset, int Length) Publicity = (96, 80);

    /// <summary>176-195: marca de la tarjeta.</summary>
    public static readonly (int Offset, int Length) Brand = (176, 20);

    /// <summary>196-215: nombre del adquiriente o red de pago.</summary>
    public static readonly (int Offset, int Length) Acquirer = (196, 20);

    /// <summary>216-233: nombre del tarjetahabiente.</summary>
    public static readonly (int Offset, int Length) CardHolder = (216, 18);

    /// <summary>234-235: modo de lectura.</summary>
    public static readonly (int Offset, int Length) ReadMode = (234, 2);

    /// <summary>236-254: PAN enmascarado (BIN = primeros 6 dígitos).</summary>
    public static readonly (int Offset, int Length) MaskedPan = (236, 19);

    /// <summary>255-258: fecha de expiración.</summary>
    public static readonly (int Offset, int Length) Expiry = (255, 4);

    /// <summary>259-274: cifrado EMV.</summary>
    public static readonly (int Offset, int Length) Arqc = (259, 16);

    /// <summary>275-282: estado EMV.</summary>
    public static readonly (int Offset, int Length) Tvr = (275, 8);

    /// <summary>283-286: instantánea de la terminal.</summary>
    public static readonly (int Offset, int Length) Tsi = (283, 4);

    /// <summary>288-307: cripto EMV.</summary>
    public static readonly (int Offset, int Length) Cryptogram = (288, 20);

    /// <summary>308-327: AID EMV.</summary>
    public static readonly (int Offset, int Length) Aid = (308, 20);

    /// <summary>329-330: código de red de la transacción actual.</summary>
    public static readonly (int Offset, int Length) CurrentNetwork = (329, 2);

    /// <summary>331-332: código de red de pagos diferidos.</summary>
    public static readonly (int Offset, int Length) DeferredNetwork = (331, 2);
}
