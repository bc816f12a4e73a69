using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Anulación de un cobro con tarjeta asociada a una nota de crédito.
/// </summary>
public interface ICreditNoteVoidService
{
    /// <summary>
    /// The cancellation token is required here and has no default.
    /// </summary>
    Task<CreditNoteVoidResult> VoidAsync(CreditNoteVoidRequest request, CancellationToken cancellationToken);
}
