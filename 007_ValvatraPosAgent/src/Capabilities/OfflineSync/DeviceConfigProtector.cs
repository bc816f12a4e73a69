using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

/// <summary>
/// Cifra de la custodia <c>device-config</c> con DPAPI en alcance
/// <b>LocalMachine</b>.
///
/// <para><b>Por qué LocalMachine y no CurrentUser.</b> El agente corre como
/// servicio; con <c>CurrentUser</c> el descifrado depende de tener cargado el
/// perfil de la cuenta, y desde otra cuenta <see cref="Unprotect"/> fallaría.</para>
///
/// <para>Fuera de Windows no hay DPAPI: el valor se guarda tal cual.</para>
/// </summary>
public sealed class DeviceConfigProtector : IDeviceConfigProtector
{
    /// <summary>
    /// The prefix tells encrypted values apart from ones stored in plain text, which Unprotect
    /// returns unchanged.
    /// </summary>
    private const string Prefix = "dpapi:v1:";

    /// <summary>
    /// Propósito acotado al dato que cifra, para que un blob no pueda
    /// intercambiarse entre colecciones custodiadas aunque vivan en la misma
    /// máquina.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valvatra.Pos.Agent.DeviceConfig.v1");

    private readonly ILogger<DeviceConfigProtector>? _logger;

    public DeviceConfigProtector(ILogger<DeviceConfigProtector>? logger = null)
    {
        _logger = logger;
    }

    private static bool IsSupported => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public string? Protect(string plainJson)
    {
        // Empty input and platforms without DPAPI return the input unchanged, so the stored value
        // is plain there.
        if (string.IsNullOrEmpty(plainJson) || !IsSupported)
        {
            return plainJson;
        }

        try
        {
            // Entropy must match exactly on Unprotect; changing the string makes every existing
            // blob unreadable.
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainJson), Entropy, DataProtectionScope.LocalMachine);
            return Prefix + Convert.ToBase64String(cipher);
        }
        catch (CryptographicException ex)
        {
            // No se vuelve a claro: se relanza.
            _logger?.LogError(ex, "No se pudo proteger el snapshot de device-config. NO se guarda en claro: la caja resolverá su configuración contra el servidor hasta que esto se resuelva.");
            throw;
        }
    }

    public string? Unprotect(string storedValue)
    {
        if (string.IsNullOrEmpty(storedValue))
        {
            return null;
        }

        // Values without the prefix, such as ones written on a platform without DPAPI, are
        // returned as they are.
        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Valor sin prefijo (guardado en claro): se sirve tal cual.
            return storedValue;
        }

        // A protected blob cannot be read without DPAPI, so null is returned and the next sync
        // fetches again.
        if (!IsSupported)
        {
            _logger?.LogWarning("Snapshot protegido con DPAPI en una plataforma que no lo soporta. Se descarta.");
            return null;
        }

        try
        {
            var cipher = Convert.FromBase64String(storedValue[Prefix.Length..]);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            _logger?.LogWarning(ex, "El snapshot de device-config no se pudo descifrar en esta máquina y se descarta. Causa habitual: el archivo fue copiado desde otro equipo. Se resolverá con el próximo sync.");
            return null;
        }
    }
}
