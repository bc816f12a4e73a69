/*
 * Immutable record of one charge row: merchant and terminal ids, amount, reference, authorization
 * and card details, creation time and status flags. The trailing members default to false or null,
 * so shorter constructions remain valid.
 */
using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities;

public sealed record OrphanChargeRow(
    string JobId,
    string Mid,
    string Tid,
    decimal Amount,
    string ReferenceNumber,
    string AuthorizationCode,
    string CardBrandName,
    string CardMaskedPan,
    DateTime CreatedAtUtc,
    bool Ambiguous,
    bool Acknowledged = false,
    bool NeedsManualVoid = false,
    long? Lote = null,
    string? TerminalBatchNumber = null,
    bool Uncertain = false,
    string? ResponseCode = null);
