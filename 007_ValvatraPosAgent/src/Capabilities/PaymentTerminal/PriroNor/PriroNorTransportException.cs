namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Falla de comunicación con el equipo PriroNor. <see cref="IsTimeout"/> indica si la falla
/// se debió a un tiempo de espera agotado.
/// </summary>
public sealed class PriroNorTransportException : Exception
{
    public PriroNorTransportException(string message, bool isTimeout = false, Exception? inner = null)
        : base(message, inner)
    {
        // The simulated transport raises this with true for .99 cents, so callers can tell a
        // timeout apart.
        IsTimeout = isTimeout;
    }

    public bool IsTimeout { get; }
}
