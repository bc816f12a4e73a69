using Microsoft.Data.Sqlite;
using Valvatra.Pos.Agent.Storage;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// A self-queued sale as stored: the tag, the opaque body verbatim (sale JSON exactly as
/// POSTed), the indexed document number / access key, creation time, and the queue control
/// columns: DrainedAtUtc marks a sale the server has leased or committed; AttemptCount/LastError/
/// DeadLetteredAtUtc record a document retired as dead-lettered, kept here for inspection.
/// </summary>
public sealed partial record LocalSale(
    string ClientReference,
    string? SessionClientReference,
    string PayloadJson,
    string? DocumentNumber,
    string? AccessKey,
    DateTime CreatedAtUtc,
    DateTime? DrainedAtUtc = null,
    int AttemptCount = 0,
    string? LastError = null,
    DateTime? DeadLetteredAtUtc = null)
{
    /// <summary>
    /// Pending (not yet leased), Drained (leased/committed), or DeadLetter (kept for
    /// inspection, never re-offered).
    /// </summary>
    public string State => Drained ? "Drained" : DeadLettered ? "DeadLetter" : "Pending";
}
