namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Fuente de la config del terminal derivada de la config de dispositivo sincronizada desde el servidor.
/// </summary>
public interface IServerTerminalConfigSource
{
    /// <summary>
    /// A synchronous read whose values come from the device config already synced.
    /// </summary>
    ServerTerminalSnapshot GetSnapshot();
}
