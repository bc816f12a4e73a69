namespace Valvatra.Pos.Agent.Identity;

/// <summary>Canjea un permiso de enrolamiento ante el servidor.</summary>
public interface IEnrollmentGrantRedeemer
{
    Task<RedeemResult> RedeemAsync(string grant, CancellationToken cancellationToken = default);
}
