namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Protección en reposo de la config de dispositivo cacheada.
/// </summary>
public interface IDeviceConfigProtector
{
    /// <summary>
    /// The returned value is what gets stored, and Unprotect must accept exactly that value back.
    /// </summary>
    string Protect(string plainJson);

    /// <summary>
    /// Inverso de <see cref="Protect"/>.
    /// </summary>
    string Unprotect(string storedValue);
}
