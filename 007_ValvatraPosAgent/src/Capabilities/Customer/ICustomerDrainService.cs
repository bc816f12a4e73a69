namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>Despacha la cola de operaciones de cliente a Management.</summary>
public interface ICustomerDrainService
{
    /// <summary>Una pasada por las operaciones drenables, en orden de encolado.</summary>
    Task DrainPendingAsync(CancellationToken cancellationToken);
}
