namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Códigos de error del componente <c>payment-terminal</c> (contrato V1.0, §7).
/// La categoría y el <c>ResultState</c> viajan en el envelope de error; estos códigos
/// son las variantes de negocio (<c>"payment-terminal.declined"</c>, …).
/// </summary>
public static class PaymentTerminalErrors
{
    /// <summary>
    /// Every code below is this prefix, a dot and a variant, for example
    /// "payment-terminal.declined".
    /// </summary>
    public const string Prefix = "payment-terminal";

    /// <summary>
    /// FromResult also returns Declined when neither the authorizer code nor the message code
    /// matches a known value.
    /// </summary>
    public const string Declined = "payment-terminal.declined";
    public const string InsufficientFunds = "payment-terminal.insufficient_funds";
    public const string Expired = "payment-terminal.expired";
    public const string Pin = "payment-terminal.pin";
    public const string ProcessError = "payment-terminal.process_error";
    public const string Timeout = "payment-terminal.timeout";
    public const string Canceled = "payment-terminal.canceled";
    /// <summary>El PinPad atendía otra operación (terminal ocupado). Reintentable.</summary>
    public const string TerminalBusy = "payment-terminal.terminal_busy";
    /// <summary>
    /// This is the message text that goes with TerminalBusy. The code and this text should be
    /// changed together.
    /// </summary>
    public const string TerminalBusyMessage = "El PinPad está procesando otra operación. Espere a que termine.";
    public const string Interrupted = "payment-terminal.interrupted";
    /// <summary>
    /// Both UnavailableCardPaymentTerminal and UnsupportedCardPaymentTerminal throw this code as
    /// non-retryable, so only the message tells their causes apart.
    /// </summary>
    public const string NotSupported = "payment-terminal.not_supported";
    public const string InvalidRequest = "payment-terminal.invalid_request";
    public const string Unreachable = "payment-terminal.unreachable";
    public const string DeviceNotFound = "payment-terminal.device_not_found";

    /// <summary>
    /// Traduce un resultado fallido del PinPad al código de error de negocio.
    /// La correspondencia por código de autorizador es la habitual de la adquirente
    /// ("51" fondos insuficientes, "54" tarjeta vencida, "55" PIN). Es contrato con el
    /// host, no con el autorizador concreto: cualquier autorizador que use estos
    /// códigos recibe el código específico; los que no, caen al genérico.
    /// </summary>
    public static string FromResult(ChargeResult result) => result.AuthorizerResponseCode switch
    {
        "51" => InsufficientFunds,
        "54" => Expired,
        "55" => Pin,
        _ => result.MessageResponseCode switch
        {
            "TO" => Timeout,        // el PinPad no respondió a tiempo
            "NS" => Unreachable,    // no hay servicio/comunicación
            "20" => ProcessError,   // error en el procesamiento del mensaje
            _ => Declined
        }
    };
}
