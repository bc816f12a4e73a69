using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Valvatra.Pos.Agent.Data;
using Valvatra.EInvoice.Shared;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Lote actual de cada terminal y liquidación (cierre) de los lotes pendientes.
/// </summary>
public sealed partial class CardBatchService : ICardBatchService
{
    /// <summary>Un terminal nuevo empieza en el lote 1.</summary>
    private const long FirstLote = 1;

    /// <summary>
    /// Static so every instance shares one gate per pair. The key is "mid|tid", so a null MID gives
    /// "|tid" and two nulls give "|".
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    private readonly ICardBatchStore _store;
    private readonly ICardPaymentTerminal _terminal;
    private readonly ICardTerminalDeviceRegistry? _registry;
    private readonly PaymentTerminalOptions.BatchReconcilerOptions _options;
    private readonly ILogger<CardBatchService> _logger;
    private readonly IJobRegistry? _jobs;

    /// <summary>Un gate por terminal: serializa las operaciones del mismo Mid/Tid.</summary>
    private static SemaphoreSlim GateFor(string? mid, string? tid)
        => Gates.GetOrAdd($"{mid}|{tid}", _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Terminal físico para un (MID, TID). Sin registro, el del alta; si el registro no
    /// reconoce el par, ninguno.
    /// </summary>
    private ICardPaymentTerminal ResolveTerminal(string? mid, string? tid)
    {
        if (_registry is null)
        {
            return _terminal;
        }

        try
        {
            return _registry.Resolve(mid, tid);
        }
        catch (CapabilityException)
        {
            // A pair the registry does not recognise yields null rather than an exception, and
            // every caller checks for null.
            return null!;
        }
    }

    public CardBatchService(
        ICardBatchStore store,
        ICardPaymentTerminal terminal,
        IOptions<PaymentTerminalOptions> options,
        ILogger<CardBatchService> logger,
        ICardTerminalDeviceRegistry? registry = null,
        IJobRegistry? jobs = null)
    {
        _registry = registry;
        _store = store;
        _terminal = terminal;
        _options = options.Value.BatchReconciler;
        _logger = logger;
        _jobs = jobs;
    }

    public async Task InitializeAsync(string mid, string tid, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim gate = GateFor(mid, tid);
        // The wait stays outside the try, so Release runs only after the gate was actually
        // acquired.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Ya inicializado: se respeta el lote que tenga.
            CardBatchState? existing = await _store.GetAsync(mid, tid, cancellationToken);
            // An existing state is kept whatever its status or lote, so repeating the call never
            // resets a terminal to lote 1.
            if (existing is not null)
            {
                return;
            }

            await _store.UpsertAsync(mid, tid, FirstLote, "OPEN", lastSettledAtUtc: null, cancellationToken);
            _logger.LogInformation("[BATCH] Lote inicializado en 1 para el terminal nuevo {Mid}/{Tid}.", mid, tid);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<CardBatchSettleResult?> SettleStalePendingAsync(
        string mid, string tid, bool confirmed = false, CancellationToken cancellationToken = default)
    {
        // El registro decide si el par pertenece a esta caja; un par ajeno no se toca.
        ICardPaymentTerminal terminal = ResolveTerminal(mid, tid);
        // A null here means the registry does not own this pair, so another till's batch is left
        // alone.
        if (terminal is null)
        {
            _logger.LogDebug(
                "[BATCH] {Mid}/{Tid} tiene lote pendiente pero no está vinculado a esta caja; no se toca.", mid, tid);
            return null;
        }

        // Terminals that close their own batch unattended are not settled when the till opens.
        if (terminal.AllowsUnattendedBatchClose)
        {
            return null;
        }

        CardBatchState? pending = await _store.GetAsync(mid, tid, cancellationToken);
        // Only a batch left in PENDING_SETTLE is settled; an OPEN batch or a missing state returns
        // null.
        if (pending is null || pending.Status != "PENDING_SETTLE")
        {
            return null;
        }

        _logger.LogInformation(
            "[BATCH] Apertura de caja: liquidando el lote {Lote} de {Mid}/{Tid} que quedó pendiente el {Fecha:yyyy-MM-dd HH:mm}.",
            pending.CurrentLote, mid, tid, pending.UpdatedAtUtc.ToLocalTime());

        return await SettleAsync(mid, tid, simulate: false, confirmed, cancellationToken);
    }

    public Task<IReadOnlyList<CardBatchState>> ListPendingAsync(CancellationToken cancellationToken = default)
        => _store.ListByStatusAsync("PENDING_SETTLE", cancellationToken);

    public async Task<long?> GetOpenLoteAsync(string mid, string tid, CancellationToken cancellationToken = default)
    {
        CardBatchState? state = await _store.GetAsync(mid, tid, cancellationToken);
        return state?.CurrentLote;
    }

    /// <summary>
    /// Cobros a tarjeta sin resolver (incluidos los ya acusados por el operador) que pertenecen
    /// al terminal y al lote que se va a cerrar.
    /// </summary>
    /// <remarks>
    /// Solo aplica cuando el terminal no admite compensación desatendida.
    /// </remarks>
    private async Task<IReadOnlyList<OrphanChargeRow>> UnresolvedChargesAsync(
        string mid, string tid, long loteToClose, CancellationToken cancellationToken)
    {
        // Without a job registry there is nothing to check, and the close sees an empty list.
        if (_jobs is null)
        {
            return Array.Empty<OrphanChargeRow>();
        }

        ICardPaymentTerminal terminal = ResolveTerminal(mid, tid);
        // Terminals that compensate unattended report no unresolved charges here, so the close is
        // not held back by them.
        if (terminal is null || terminal.AllowsUnattendedCompensation)
        {
            return Array.Empty<OrphanChargeRow>();
        }

        IReadOnlyList<OrphanChargeRow> orphans = await _jobs.GetOrphanChargesAsync(
            DateTime.UtcNow, includeAcknowledged: true, cancellationToken);

        // Los cobros sin par anotado pertenecen al dispositivo del alta.
        bool closesDefaultDevice = ReferenceEquals(terminal, ResolveTerminal(null, null));
        // A charge counts when its MID/TID match, ignoring case. A charge with no pair counts only
        // when closing the default device. A charge with no lote is treated as part of the lote
        // being closed.
        return orphans
            .Where(r => (string.Equals(r.Mid, mid, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(r.Tid, tid, StringComparison.OrdinalIgnoreCase))
                        || (closesDefaultDevice && string.IsNullOrEmpty(r.Mid) && string.IsNullOrEmpty(r.Tid)))
            .Where(r => r.Lote is null || r.Lote == loteToClose)
            .ToList();
    }

    private async Task MarkSettledWithoutDocumentAsync(
        IReadOnlyList<OrphanChargeRow> charges, CancellationToken cancellationToken)
    {
        if (_jobs is null)
        {
            return;
        }

        foreach (OrphanChargeRow charge in charges)
        {
            try
            {
                // Each charge is marked on its own. A failure is logged and the loop goes on, so
                // one bad job does not stop the rest.
                await _jobs.MarkCompensatedAsync(charge.JobId, "SETTLED_NO_DOC", cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex, "[BATCH] no se pudo marcar el cobro {JobId} como liquidado sin documento tras el cierre.", charge.JobId);
            }
        }
    }
}
