using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Bitácora de las tramas de protocolo intercambiadas con el procesador.
/// </summary>
public interface ICardProtocolFrameStore
{
    /// <summary>ANTES de enviar el mensaje. Retorna el id para cerrarlo al llegar la respuesta.</summary>
    Task<long> WriteBeforeSendAsync(ProtocolFrameIntent intent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the frame opened by WriteBeforeSendAsync, using its id, and records the two response
    /// codes separately. A frame that was written before sending but never closed here is an
    /// exchange with no recorded response.
    /// </summary>
    Task WriteOnResponseAsync(
        long frameId,
        string receivedFrame,
        string messageResponseCode,
        string authorizerResponseCode,
        CancellationToken cancellationToken = default);

    /// <summary>La última trama del terminal.</summary>
    Task<ProtocolFrame?> GetLastForTerminalAsync(string mid, string tid, CancellationToken cancellationToken = default);

    /// <summary>Las tramas de un cobro por jobId.</summary>
    Task<IReadOnlyList<ProtocolFrame>> GetByJobAsync(string jobId, CancellationToken cancellationToken = default);
}
