using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Intercambio de tramas con el procesador.
/// </summary>
public interface IPriroNorTransport
{
    /// <summary>
    /// Sends one frame and returns the reply frame as a string, and the token is required.
    /// </summary>
    Task<string> ExchangeAsync(string frame, CancellationToken cancellationToken);
}
