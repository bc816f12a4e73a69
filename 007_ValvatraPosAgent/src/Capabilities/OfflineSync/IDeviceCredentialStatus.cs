namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Estado observado de la credencial del dispositivo: aceptada, rechazada o desconocida.
/// </summary>
public interface IDeviceCredentialStatus
{
    DeviceCredentialAuthState State { get; }

    /// <summary>
    /// Each Mark method sets one of the three states: accepted, rejected or unknown.
    /// </summary>
    void MarkOk();

    void MarkRejected();

    void MarkUnknown();
}

/// <summary>Unknown is 0: the state a new status starts in.</summary>
public enum DeviceCredentialAuthState
{
    Unknown = 0,
    Ok = 1,
    Rejected = 2,
}
