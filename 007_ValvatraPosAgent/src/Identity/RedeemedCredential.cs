using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Identity;

/// <summary>
/// Resultado de una redención: la identidad fija de la caja (debe ser la MISMA que el agente ya tiene) + el secreto
/// long-lived plano. El secreto de la caja no está enterrado en el host: el agente redime un vale y persiste la credencial
/// que el servidor devuelve. pos::INV-POS-034 / INV-POS-058 / INV-POS-425.
/// </summary>
public sealed record RedeemedCredential(AgentIdentity Identity, string Secret);
