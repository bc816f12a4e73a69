using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Fotografía atómica de la configuración compartida de terminales.
///
/// La huella evita recrear los drivers Prironor cuando KeyValueService llama ON_UPDATE sin
/// cambios. La lista vacía es válida: significa que la configuración existe pero no declara
/// terminales remotas, no que falte la configuración compartida.
/// </summary>
public sealed record ServerTerminalSnapshot(
    string Fingerprint,
    IReadOnlyList<ServerTerminalConfig> Terminals)
{
    /// <summary>
    /// Returned when the config is absent, unparsable, or has no paymentTerminal.devices. Its
    /// fingerprint is empty, unlike a valid config with zero devices.
    /// </summary>
    public static readonly ServerTerminalSnapshot Empty = new(string.Empty, []);
}
