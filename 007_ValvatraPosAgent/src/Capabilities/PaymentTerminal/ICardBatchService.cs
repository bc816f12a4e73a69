using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Cierre y apertura de lote por terminal.
/// </summary>
public interface ICardBatchService
{
    /// <summary>
    /// Every method is keyed by the (mid, tid) pair, as in ICardBatchStore. confirmed defaults to
    /// false, so it must be asked for explicitly, while simulate has no default and is always
    /// chosen by the caller.
    /// </summary>
    Task<CardBatchSettleResult> SettleAsync(
        string mid, string tid, bool simulate, bool confirmed = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Apertura de lote por terminal.
    /// </summary>
    Task InitializeAsync(
        string mid, string tid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Liquida los lotes que aún figuran pendientes de liquidar para el terminal.
    /// </summary>
    Task<CardBatchSettleResult> SettleStalePendingAsync(
        string mid, string tid, bool confirmed = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lectura del lote abierto de una terminal; null si no hay lote conocido.
    /// </summary>
    Task<long?> GetOpenLoteAsync(string mid, string tid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Terminales con lotes pendientes de liquidar.
    /// </summary>
    Task<IReadOnlyList<CardBatchState>> ListPendingAsync(
        CancellationToken cancellationToken = default);
}
