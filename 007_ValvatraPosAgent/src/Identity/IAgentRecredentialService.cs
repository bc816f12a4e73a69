namespace Valvatra.Pos.Agent.Identity;

/// <summary>Renueva la credencial de un agente ya enrolado.</summary>
public interface IAgentRecredentialService
{
    Task<RecredentialOutcome> RecredentialAsync(string grant, CancellationToken cancellationToken = default);
}

/// <summary>
/// Requires an existing identity. NotEnrolled and IdentityMismatch report that precondition.
/// </summary>
public enum RecredentialOutcome
{
    Ok,
    NotEnrolled,
    IdentityMismatch,
    Failed,
    Unavailable
}
