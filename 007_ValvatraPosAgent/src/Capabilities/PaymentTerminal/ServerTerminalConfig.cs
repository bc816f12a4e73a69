namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Una terminal de tarjeta desde la configuración compartida del punto de venta.
///
/// El servidor registra los parámetros comunes en KeyValueService; cada cliente elige una
/// terminal y recibe aquí sólo los parámetros opacos de su adquirente.
/// </summary>
public sealed record ServerTerminalConfig(
    string Mid,
    string Tid,
    string Adapter,
    PaymentTerminalOptions.PriroNorOptions PriroNor);
