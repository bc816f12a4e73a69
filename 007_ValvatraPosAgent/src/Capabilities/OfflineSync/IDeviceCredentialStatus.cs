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
