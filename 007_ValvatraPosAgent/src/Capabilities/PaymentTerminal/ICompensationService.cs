using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Compensación de un cobro con tarjeta.
/// </summary>
public interface ICompensationService
{
    /// <summary>
    /// Takes the whole charge job plus intent and simulate, and the cancellation token has no
    /// default here.
    /// </summary>
    Task<CompensationResult> CompensateAsync(
        CapabilityJob chargeJob,
        CompensationIntent intent,
        bool simulate,
        CancellationToken cancellationToken);
}
