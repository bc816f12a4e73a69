/*
 * Issues and validates offline pairing grants tied to a cash register and a user, checked against
 * a credential secret.
 */
namespace Valvatra.Pos.Agent.Pairing;

/// <summary>Permisos de emparejamiento válidos sin conexión.</summary>
public interface IOfflinePairingGrantService
{
    int GrantTtlSeconds { get; }

    string Issue(long cashRegisterId, string userId, string credentialSecret);

    bool TryValidate(string grant, string credentialSecret, out long cashRegisterId, out string userId);
}
