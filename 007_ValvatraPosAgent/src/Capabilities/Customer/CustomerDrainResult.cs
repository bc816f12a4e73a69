namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>What draining one pending customer create or contact update did.</summary>
public sealed record CustomerDrainResult(
    CustomerDrainOutcome Outcome,
    int? CustomerId = null,
    string? Detail = null);
