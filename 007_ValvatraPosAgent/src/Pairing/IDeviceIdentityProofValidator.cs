using System.Security.Claims;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Pairing;

/// <summary>Comprueba que la identidad presentada corresponde a la caja enrolada.</summary>
public interface IDeviceIdentityProofValidator
{
    /// <summary>
    /// Compares the presented claims with the stored enrolled identity. False means they do not
    /// match.
    /// </summary>
    bool MatchesEnrolledCashRegister(ClaimsPrincipal principal, AgentIdentity identity);
}
