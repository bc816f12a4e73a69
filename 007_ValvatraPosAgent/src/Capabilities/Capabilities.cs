/*
 * Two immutable records carry capability traffic: CapabilityEvent for a named event with optional
 * data and job id, and CapabilityJob for a job's state, result or error and metadata.
 */
using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities;

public sealed record CapabilityEvent(string Capability, string Event, object? Data = null, string? JobId = null)
{
    /// <summary>
    /// Type always returns "event", so a serialized event carries this fixed marker alongside its
    /// other properties.
    /// </summary>
    public string Type => "event";
}

public sealed record CapabilityJob(
    string JobId,
    string Capability,
    string? Operation,
    JobState State,
    object? Result = null,
    CapabilityError? Error = null,
    string? Mid = null,
    string? Tid = null,
    long Seq = 0,
    string? ConsumeState = null,
    string? ClientReference = null,
    long? Lote = null,
    DateTime CreatedAtUtc = default,
    DateTime? ReportedAtUtc = null);
