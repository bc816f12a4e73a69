/*
 * Holds one cash session row from the local database in a record with init-only properties, a
 * positional constructor and a matching Deconstruct. State turns the session's flags into one text
 * label by testing them in a fixed order of priority. Frozen mirrors whether a close was
 * registered. The constructor and Deconstruct list the fields in the same order, so a value can be
 * built and taken apart positionally.
 */
using System;

namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>
/// A cash session as the local database sees it. Its state is derived from the
/// recorded timestamps rather than stored on its own.
/// </summary>
public sealed partial record LocalSession
{
    /// <summary>
    /// SupersededAtUtc is the only optional parameter and defaults to null, so callers may pass
    /// thirteen arguments.
    /// </summary>
    public LocalSession(
        string LocalSessionId,
        Guid OpenClientReference,
        string OpenPayloadJson,
        long? CashSessionId,
        string? ClosePayloadJson,
        Guid? CloseClientReference,
        DateTime CreatedAtUtc,
        DateTime? OpenDrainedAtUtc,
        DateTime? CloseRegisteredAtUtc,
        DateTime? CloseDrainedAtUtc,
        int AttemptCount,
        string? LastError,
        DateTime? DeadLetteredAtUtc,
        DateTime? SupersededAtUtc = null)
    {
        this.LocalSessionId = LocalSessionId;
        this.OpenClientReference = OpenClientReference;
        this.OpenPayloadJson = OpenPayloadJson;
        this.CashSessionId = CashSessionId;
        this.ClosePayloadJson = ClosePayloadJson;
        this.CloseClientReference = CloseClientReference;
        this.CreatedAtUtc = CreatedAtUtc;
        this.OpenDrainedAtUtc = OpenDrainedAtUtc;
        this.CloseRegisteredAtUtc = CloseRegisteredAtUtc;
        this.CloseDrainedAtUtc = CloseDrainedAtUtc;
        this.AttemptCount = AttemptCount;
        this.LastError = LastError;
        this.DeadLetteredAtUtc = DeadLetteredAtUtc;
        this.SupersededAtUtc = SupersededAtUtc;
    }

    public string LocalSessionId { get; init; }

    public Guid OpenClientReference { get; init; }

    public string OpenPayloadJson { get; init; }

    public long? CashSessionId { get; init; }

    public string? ClosePayloadJson { get; init; }

    public Guid? CloseClientReference { get; init; }

    public DateTime CreatedAtUtc { get; init; }

    public DateTime? OpenDrainedAtUtc { get; init; }

    public DateTime? CloseRegisteredAtUtc { get; init; }

    public DateTime? CloseDrainedAtUtc { get; init; }

    public int AttemptCount { get; init; }

    public string? LastError { get; init; }

    public DateTime? DeadLetteredAtUtc { get; init; }

    /// <summary>
    /// This is the one property that is left null when the constructor call omits its argument.
    /// </summary>
    public DateTime? SupersededAtUtc { get; init; }

    /// <summary>
    /// A session whose close was registered is frozen.
    /// </summary>
    public bool Frozen => CloseRegistered;

    /// <summary>
    /// The checks run in priority order, and the first match wins. A session that is both
    /// superseded and close-drained reports "Closed". A dead-lettered session whose close was
    /// registered reports "DeadLetter", not "PendingClose".
    /// </summary>
    public string State
    {
        get
        {
            if (CloseDrained)
            {
                return "Closed";
            }

            if (Superseded)
            {
                return "Superseded";
            }

            if (DeadLettered)
            {
                return "DeadLetter";
            }

            if (CloseRegistered)
            {
                return "PendingClose";
            }

            // This line runs only when none of the four earlier flags hold. OpenDrained alone then
            // picks between "Open" and "PendingOpen".
            return OpenDrained ? "Open" : "PendingOpen";
        }
    }

    /// <summary>
    /// All fourteen outputs are required, including SupersededAtUtc. Positional deconstruction must
    /// therefore name every field, even though the constructor lets the last one be left out.
    /// </summary>
    public void Deconstruct(
        out string LocalSessionId,
        out Guid OpenClientReference,
        out string OpenPayloadJson,
        out long? CashSessionId,
        out string? ClosePayloadJson,
        out Guid? CloseClientReference,
        out DateTime CreatedAtUtc,
        out DateTime? OpenDrainedAtUtc,
        out DateTime? CloseRegisteredAtUtc,
        out DateTime? CloseDrainedAtUtc,
        out int AttemptCount,
        out string? LastError,
        out DateTime? DeadLetteredAtUtc,
        out DateTime? SupersededAtUtc)
    {
        LocalSessionId = this.LocalSessionId;
        OpenClientReference = this.OpenClientReference;
        OpenPayloadJson = this.OpenPayloadJson;
        CashSessionId = this.CashSessionId;
        ClosePayloadJson = this.ClosePayloadJson;
        CloseClientReference = this.CloseClientReference;
        CreatedAtUtc = this.CreatedAtUtc;
        OpenDrainedAtUtc = this.OpenDrainedAtUtc;
        CloseRegisteredAtUtc = this.CloseRegisteredAtUtc;
        CloseDrainedAtUtc = this.CloseDrainedAtUtc;
        AttemptCount = this.AttemptCount;
        LastError = this.LastError;
        DeadLetteredAtUtc = this.DeadLetteredAtUtc;
        SupersededAtUtc = this.SupersededAtUtc;
    }
}
