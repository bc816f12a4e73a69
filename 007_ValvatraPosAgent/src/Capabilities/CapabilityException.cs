using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities;

/// <summary>An error a capability answers with its stable code; the host maps it to an HTTP status.</summary>
public sealed class CapabilityException : Exception
{
    public CapabilityException(string code, string message, bool retryable = false, object? detail = null)
        : base(message)
    {
        Code = code;
        Retryable = retryable;
        Detail = detail;
    }

    public string Code { get; }
    public bool Retryable { get; }
    public object? Detail { get; }
}

/// <summary>The error of a job, stored as JSON in CapabilityJobs.ErrorJson (the SQL reads $.code).</summary>
public sealed record CapabilityError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("retryable")] bool Retryable = false,
    [property: JsonPropertyName("details")] object? Details = null);
