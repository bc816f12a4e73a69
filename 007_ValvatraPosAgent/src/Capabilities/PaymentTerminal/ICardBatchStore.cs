using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Estado del lote por terminal, con llave (MID, TID).
/// </summary>
public interface ICardBatchStore
{
    Task<CardBatchState> GetAsync(string mid, string tid, CancellationToken cancellationToken = default);

    /// <summary>
    /// status takes a CardBatchStatuses value, and lastSettledAtUtc is nullable for a batch that
    /// has not been settled.
    /// </summary>
    Task UpsertAsync(
        string mid, string tid, long currentLote, string status, DateTime? lastSettledAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Terminales cuyo lote está en el estado indicado.
    /// </summary>
    Task<IReadOnlyList<CardBatchState>> ListByStatusAsync(
        string status, CancellationToken cancellationToken = default);
}
