using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Data;
using System.Text.Json;

namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Resultado liviano de mapear un ProvisionalCustomerId a su RealCustomerId.
/// </summary>
public sealed record CustomerIdMapping(int ProvisionalCustomerId, int RealCustomerId, string Reason);

/// <summary>Estado resumido de un envío al backend.</summary>
public sealed record CustomerStatusResult(
    string ClientReference,
    string Operation,
    int ProvisionalCustomerId,
    string State,
    DateTime CreatedAtUtc,
    int AttemptCount,
    bool DeadLettered,
    string? LastError);

/// <summary>Resumen del drenaje: cuántos quedaron pendientes y cuántos están en dead-letter.</summary>
public sealed record CustomerDrainSummary(
    int PendingCount,
    int DeadLetterCount,
    IReadOnlyList<CustomerStatusResult> Pending);

/// <summary>
/// Datos de dirección de un cliente.
/// </summary>
public sealed record CustomerAddressCommand(
    string? AddressLine1,
    string? AddressLine2,
    string? Neighborhood,
    decimal? Latitude,
    decimal? Longitude,
    int? LocationId);
