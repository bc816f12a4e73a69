using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Capabilities;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// The offline-sale capability. <c>PersistSale</c> validates, persists and acknowledges a
/// venta on the workstation; the capability also manages the local fiscal numbering,
/// receipt reprints and the drain of pending sales to the server.
/// </summary>
public sealed class SaleCapability : IPosCapabilityModule
{
    public const string CapabilityName = "sale";
    private const int Version1 = 1;

    private readonly ISaleStore _store;
    private readonly ISaleDrainService _drain;
    private readonly ILocalFiscalNumberingService _numbering;
    private readonly IFiscalReservationStore _reservations;
    private readonly IAgentIdentityStore _identity;
    private readonly IOfflineReceiptService _receipts;
    private readonly TimeProvider _clock;

    public SaleCapability(
        ISaleStore store,
        ISaleDrainService drain,
        ILocalFiscalNumberingService numbering,
        IFiscalReservationStore reservations,
        IAgentIdentityStore identity,
        IOfflineReceiptService receipts,
        TimeProvider clock)
    {
        _store = store;
        _drain = drain;
        _numbering = numbering;
        _reservations = reservations;
        _identity = identity;
        _receipts = receipts;
        _clock = clock;
    }

    public string Name => CapabilityName;

    public IReadOnlyList<int> SupportedVersions => [Version1];

    public CapabilityKind Kind => CapabilityKind.Command;

    /// <summary>
    /// Readiness depends only on enrollment; "pairing" is listed as the prerequisite capability.
    /// </summary>
    public CapabilityDescriptor Describe() => new(
        Name,
        SupportedVersions,
        "command",
        _identity.IsEnrolled ? "ready" : "unavailable",
        ["pairing"],
        null,
        null);

    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(new CapabilityHealth(
            _identity.IsEnrolled ? "ready" : "unavailable",
            null));
    }

    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        routes.MapCommand("persist-sale", new CapabilityHandler(PersistSaleAsync));
        routes.MapCommand("assign-number", new CapabilityHandler(AssignNumberAsync));
        routes.MapCommand("commit-number", new CapabilityHandler(CommitNumberAsync));
        routes.MapCommand("release-number", new CapabilityHandler(ReleaseNumberAsync));
        routes.MapCommand("reprint-document", new CapabilityHandler(ReprintDocumentAsync));
        routes.MapCommand("drain-now", new CapabilityHandler(DrainNowAsync));
        routes.MapQuery("next-number", new CapabilityHandler(NextNumberAsync));
        routes.MapQuery("sale-status", new CapabilityHandler(SaleStatusAsync));
        routes.MapQuery("drain-summary", new CapabilityHandler(DrainSummaryAsync));
    }

    /// <summary>
    /// Persists a local sale and acknowledges.
    /// Idempotent on ClientReference: retrying the same reference returns the same state.
    /// Numbering is local: the number comes from the locally reserved block.
    /// </summary>
    private async Task<object> PersistSaleAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Enrollment is checked before the body is read, so an unenrolled agent rejects every sale
        // without parsing it.
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException("sale.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        var request = await context.ReadBodyAsync<PersistSaleRequest>(cancellationToken);
        // A missing Guid deserializes to Guid.Empty, so the Empty checks reject absent references.
        // The payload must be a JSON object because properties are added to it below.
        if (request is null
            || request.ClientReference == Guid.Empty
            || request.SessionClientReference == Guid.Empty
            || request.Payload.ValueKind != JsonValueKind.Object)
        {
            throw new CapabilityException(
                "sale.invalid_request",
                "Venta inválida (falta clientReference, sessionClientReference o payload).",
                retryable: false);
        }

        // The Guid's ToString form is the key for both the sale store and the reservation store.
        // Lookups by reference must use the same format.
        var reference = request.ClientReference.ToString();

        // Idempotent on ClientReference: a retry returns the same persisted state; both
        // the voucher and its snapshot travel in the same retry, so an interrupted
        // emission completes here instead of inventing a second sequential.
        var existing = _store.Get(reference);
        // Retry path: nothing is renumbered or re-inserted. A receipt is emitted only if this
        // retry carries a snapshot and none is cached yet. retriedReceipt stays null when no
        // emission was attempted.
        if (existing is not null)
        {
            bool? retriedReceipt = null;
            if (request.ReceiptSnapshot is not null && !_receipts.HasReceipt(request.ClientReference))
            {
                retriedReceipt = await _receipts.EmitAsync(
                    request.ClientReference, request.ReceiptSnapshot,
                    existing.DocumentNumber, existing.AccessKey, existing.CreatedAtUtc,
                    cancellationToken);
            }

            // The drain is triggered on retries too, so a resent sale that has not yet synced gets
            // another upload attempt.
            TriggerDrain();
            return new SaleAckResult(existing.ClientReference, existing.DocumentNumber, existing.AccessKey, existing.State, retriedReceipt);
        }

        var identity = _identity.GetIdentity()
            ?? throw new CapabilityException("sale.not_enrolled", "El agente no tiene identidad (no enrolado).", retryable: false);
        // One timestamp is shared by the reservation, its settlement, the payload, the sale row
        // and the receipt, so they all agree on the capture time.
        var capturedAtUtc = _clock.GetUtcNow().UtcDateTime;

        // Folio: if this ClientReference already holds a pending reservation we reuse it;
        // otherwise it is taken from the local block. If the block is exhausted we report it
        // rather than inventing a number (no_fiscal_block).
        var pending = PendingReservation(request.ClientReference);
        // Reusing a Pending reservation keeps the number that assign-number handed out before
        // checkout. FromStore turns the stored empty access key back into null, so both paths
        // yield the same AssignedLocalNumber shape.
        var assigned = pending is not null
            ? new AssignedLocalNumber(pending.DocumentNumber, FromStore(pending.AccessKey), pending.Sequential)
            : _numbering.TryAssign(capturedAtUtc);
        // A null from TryAssign means the local block is exhausted. The error is retryable because
        // the block can be refilled once the server is reachable.
        if (assigned is null)
        {
            throw new CapabilityException(
                "sale.no_fiscal_block",
                "Se agotó el cupo de numeración fiscal de esta caja. Restablezca la conexión con el servidor para reponerlo; si la caja está conectada, avise a soporte antes de continuar vendiendo.",
                retryable: true);
        }

        // If the number was assigned via assign-number before checkout, the reservation is
        // already there; otherwise we register it now.
        if (pending is null)
        {
            // Only a fresh folio gets a reservation row here; a reused one already has it. The row
            // is then settled as Committed before the sale row is written, so if the sale insert
            // below fails, the number stays consumed and is never handed back to the block.
            _reservations.Insert(
                reference,
                request.SessionClientReference.ToString(),
                assigned.Sequential,
                assigned.DocumentNumber,
                ToStore(assigned.AccessKey),
                capturedAtUtc);
        }

        // The number is used (even if it takes days to sync): hold it as committed so
        // it is never released back to the block.
        _reservations.Settle(reference, "Committed", capturedAtUtc);

        // Enrich the payload with the offline provenance.
        var payload = JsonNode.Parse(request.Payload.GetRawText())!.AsObject();
        // This forces the payload's clientReference to match the idempotency key, even if the
        // caller's payload holds a different one.
        payload["clientReference"] = request.ClientReference.ToString();
        // This overwrites any offlineOrigin the caller sent. The server gets the agent's cash
        // register, folio and capture time, not client-supplied values.
        payload["offlineOrigin"] = new JsonObject
        {
            ["sessionClientReference"] = request.SessionClientReference.ToString(),
            ["cashRegisterId"] = identity.CashRegisterId,
            ["documentNumber"] = assigned.DocumentNumber,
            ["fiscalAccessKey"] = assigned.AccessKey,
            ["capturedAtUtc"] = capturedAtUtc,
        };
        var payloadJson = payload.ToJsonString();

        // The acknowledgement below reports the values of the row this call returns.
        var sale = _store.InsertOrGet(
            reference,
            request.SessionClientReference.ToString(),
            payloadJson,
            assigned.DocumentNumber,
            ToStore(assigned.AccessKey),
            capturedAtUtc);

        bool? receiptPrinted = null;
        // The receipt is emitted only after the sale row exists, so a printing failure cannot lose
        // the sale.
        if (request.ReceiptSnapshot is not null)
        {
            // The sale is already persisted before the receipt is emitted.
            receiptPrinted = await _receipts.EmitAsync(
                request.ClientReference, request.ReceiptSnapshot,
                sale.DocumentNumber, sale.AccessKey, sale.CreatedAtUtc, cancellationToken);
        }

        TriggerDrain();
        return new SaleAckResult(sale.ClientReference, sale.DocumentNumber, sale.AccessKey, sale.State, receiptPrinted);
    }

    /// <summary>
    /// Reserves the fiscal number for an offline sale.
    /// Idempotent: the same ClientReference always gets the same number. If the block is
    /// exhausted it returns a retryable error.
    /// </summary>
    private async Task<object> AssignNumberAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException("sale.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        var request = await context.ReadBodyAsync<AssignNumberRequest>(cancellationToken);
        if (request is null || request.ClientReference == Guid.Empty || request.SessionClientReference == Guid.Empty)
        {
            throw new CapabilityException("sale.invalid_request", "Falta clientReference o sessionClientReference.", retryable: false);
        }

        var identity = _identity.GetIdentity()
            ?? throw new CapabilityException("sale.not_enrolled", "El agente no tiene identidad (no enrolado).", retryable: false);
        var reference = request.ClientReference.ToString();

        // Once the sale is persisted the folio belongs to the sale: it always returns
        // the same one.
        var sale = _store.Get(reference);
        // A persisted sale wins over the reservation table and is always reported as Committed,
        // whatever the reservation row says.
        if (sale is not null)
        {
            return new AssignNumberResult(sale.ClientReference, sale.DocumentNumber, sale.AccessKey, identity.CashRegisterId, "Committed");
        }

        // Idempotent: a previous attempt already assigned the folio for this sale.
        var pending = _reservations.Get(reference);
        // A Released reservation is not reused; a new number is taken from the block instead. A
        // Committed reservation without a sale row is returned as it stands.
        if (pending is not null && pending.State != "Released")
        {
            return new AssignNumberResult(pending.ClientReference, pending.DocumentNumber, pending.AccessKey, identity.CashRegisterId, pending.State);
        }

        var capturedAtUtc = _clock.GetUtcNow().UtcDateTime;
        var assigned = _numbering.TryAssign(capturedAtUtc)
            ?? throw new CapabilityException(
                "sale.no_fiscal_block",
                "Se agotó el cupo de numeración fiscal de esta caja. Restablezca la conexión con el servidor para reponerlo; si la caja está conectada, avise a soporte antes de continuar vendiendo.",
                retryable: true);

        var reservation = _reservations.Insert(
            reference,
            request.SessionClientReference.ToString(),
            assigned.Sequential,
            assigned.DocumentNumber,
            ToStore(assigned.AccessKey),
            capturedAtUtc);

        return new AssignNumberResult(reservation.ClientReference, reservation.DocumentNumber, reservation.AccessKey, identity.CashRegisterId, reservation.State);
    }

    /// <summary>
    /// No-null access key as it is persisted (empty = missing).
    /// </summary>
    private static string ToStore(string? accessKey)
        => accessKey ?? string.Empty;

    /// <summary>
    /// The inverse conversion: null when the stored key is empty.
    /// </summary>
    private static string? FromStore(string accessKey)
        => string.IsNullOrEmpty(accessKey) ? null : accessKey;

    /// <summary>
    /// Confirms a reservation as used (→ Committed). Fails when there is no reservation.
    /// Never returns the number to the block.
    /// </summary>
    private async Task<object> CommitNumberAsync(CapabilityContext context, CancellationToken cancellationToken)
        => await SettleNumberAsync(context, release: false, cancellationToken);

    /// <summary>
    /// Settles a reservation not used (Pending → Released) and, if the cursor hasn't moved,
    /// gives the number back to the block so it isn't wasted.
    /// </summary>
    private async Task<object> ReleaseNumberAsync(CapabilityContext context, CancellationToken cancellationToken)
        => await SettleNumberAsync(context, release: true, cancellationToken);

    /// <summary>
    /// Shared body of commit-number and release-number. Only the release branch may return a number
    /// to the block.
    /// </summary>
    private async Task<object> SettleNumberAsync(CapabilityContext context, bool release, CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException("sale.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        var request = await context.ReadBodyAsync<SettleNumberRequest>(cancellationToken);
        if (request is null || request.ClientReference == Guid.Empty)
        {
            throw new CapabilityException("sale.invalid_request", "Falta clientReference.", retryable: false);
        }

        var reference = request.ClientReference.ToString();
        var reservation = _reservations.Get(reference)
            ?? throw new CapabilityException("sale.no_reservation", "No hay un número reservado para esta venta.", retryable: false);

        var capturedAtUtc = _clock.GetUtcNow().UtcDateTime;

        // Commit needs only that a reservation exist; the reservation's current state is not
        // checked.
        if (!release)
        {
            _reservations.Settle(reference, "Committed", capturedAtUtc);
            return new SettleNumberResult(reference, "Committed", false, null);
        }

        // Idempotent: if it was already settled, return that state.
        if (reservation.State != "Pending")
        {
            // The state is Committed or Released. The stored state is returned unchanged and
            // nothing goes back to the block.
            return new SettleNumberResult(reference, reservation.State, false, "La reserva ya estaba cerrada; el número no se devuelve.");
        }

        // The sale is already persisted: the number is consumed.
        if (_store.Get(reference) is not null)
        {
            // A sale holding this reference has consumed the number, so a release request closes
            // the reservation as Committed instead.
            _reservations.Settle(reference, "Committed", capturedAtUtc);
            return new SettleNumberResult(reference, "Committed", false, "La venta quedó custodiada con ese número.");
        }

        // TryRelease only succeeds while the block cursor still sits just past this sequential.
        // Otherwise the reservation is settled as Committed, so the number is recorded as not
        // emitted and is never reused.
        var returned = _numbering.TryRelease(reservation.Sequential);
        _reservations.Settle(reference, returned ? "Released" : "Committed", capturedAtUtc);
        return new SettleNumberResult(
            reference,
            returned ? "Released" : "Committed",
            returned,
            returned ? null : "El cursor del bloque ya avanzó; el número queda registrado como no emitido.");
    }

    /// <summary>
    /// The pending reservation of this ClientReference, or null if it has none or it is closed
    /// (settled reservations are not reused).
    /// </summary>
    private FiscalReservation? PendingReservation(Guid clientReference)
    {
        var reservation = _reservations.Get(clientReference.ToString());
        // Only Pending counts. Committed and Released reservations are never reused for a new
        // sale.
        return reservation is not null && reservation.State == "Pending"
            ? reservation
            : null;
    }

    /// <summary>
    /// Reprints from the local cache.
    /// </summary>
    private async Task<object> ReprintDocumentAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException("sale.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        var request = await context.ReadBodyAsync<ReprintDocumentRequest>(cancellationToken);
        if (request is null || request.ClientReference == Guid.Empty)
        {
            throw new CapabilityException("sale.invalid_request", "Falta clientReference.", retryable: false);
        }

        var outcome = await _receipts.ReprintAsync(request.ClientReference, cancellationToken);
        if (!outcome.Found)
        {
            throw new CapabilityException("sale.no_document", "No hay comprobante reimprimible offline para esta venta.", retryable: false);
        }

        return new ReprintDocumentResult(outcome.Printed, outcome.Pages);
    }

    /// <summary>
    /// Read-only query with no enrollment check; it peeks at the block without reserving anything.
    /// </summary>
    private Task<object> NextNumberAsync(CapabilityContext context, CancellationToken cancellationToken)
        => Task.FromResult<object>(new NextNumberResult(
            _numbering.PeekNextDocumentNumber(),
            _numbering.Remaining()));

    private Task<object> SaleStatusAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // The query value is passed to the store unparsed. Stored keys come from Guid.ToString
        // (lowercase, hyphenated), so a reference in another format will not match.
        var clientReference = context.Http.Request.Query["clientReference"].ToString();
        if (string.IsNullOrWhiteSpace(clientReference))
        {
            throw new CapabilityException("sale.invalid_request", "Falta el parámetro 'clientReference'.", retryable: false);
        }

        // A missing sale reports sale.invalid_request, not a separate not-found code.
        var sale = _store.Get(clientReference) ?? throw new CapabilityException(
            "sale.invalid_request",
            "Venta local no encontrada.",
            retryable: false);

        return Task.FromResult<object>(new SaleStatusResult(
            sale.ClientReference,
            sale.DocumentNumber,
            sale.State,
            sale.Drained,
            sale.AttemptCount,
            sale.DeadLettered,
            sale.LastError));
    }

    private Task<object> DrainSummaryAsync(CapabilityContext context, CancellationToken cancellationToken)
        => Task.FromResult<object>(BuildSummary());

    private SaleDrainSummary BuildSummary()
    {
        // Only sales the store reports as pending are listed. The counts come from separate store
        // queries.
        var pending = _store.GetPending()
            .Select(s => new SaleStatusResult(
                s.ClientReference,
                s.DocumentNumber,
                s.State,
                s.Drained,
                s.AttemptCount,
                s.DeadLettered,
                s.LastError))
            .ToList();

        return new SaleDrainSummary(_store.CountDrainable(), _store.CountDeadLetter(), pending);
    }

    private async Task<object> DrainNowAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException("sale.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        // Unlike TriggerDrain, this awaits the drain and honors the request's cancellation, so the
        // summary reflects the finished pass.
        await _drain.DrainPendingAsync(cancellationToken);
        return BuildSummary();
    }

    /// <summary>
    /// Fire-and-forget drain after persisting a sale.
    /// </summary>
    private void TriggerDrain()
    {
        // CancellationToken.None detaches the drain from the request, so it keeps running after
        // the response. The discarded task means drain failures never reach the caller.
        _ = Task.Run(() => _drain.DrainPendingAsync(CancellationToken.None));
    }
}

/// <summary>
/// A sale persisted offline by the POS. ClientReference is required and is the
/// idempotency key: retrying with the same reference returns the same state.
/// SessionClientReference associates it with the offline session.
/// </summary>
public sealed record PersistSaleRequest(
    Guid ClientReference,
    Guid SessionClientReference,
    JsonElement Payload,
    OfflineReceiptSnapshot? ReceiptSnapshot = null);

/// <summary>
/// Acknowledgement of a persisted sale.
/// </summary>
public sealed record SaleAckResult(
    string ClientReference,
    string? DocumentNumber,
    string? AccessKey,
    string State,
    bool? ReceiptPrinted = null);

/// <summary>
/// Reservation request of the fiscal number for a sale captured offline, bound to the
/// sale and to the local session.
/// </summary>
public sealed record AssignNumberRequest(Guid ClientReference, Guid SessionClientReference);
