namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>
/// Huella publicada (SHA-256, HEXA) del componente oficial que se entrega con cada versión del
/// satélite. La escribe el build a partir del GardeLix.dll que este agente trae
/// (PriroNorComponentManifest.g.cs, target WritePriroNorComponentManifest del csproj).
/// </summary>
public static partial class PriroNorComponentManifest
{
    /// <summary>Null para una versión sin componente publicado: el localizador la rechaza.</summary>
    public static string? ExpectedSha256(string version)
        => version == PriroNorVersions.V171 && !string.IsNullOrEmpty(GardeLix171Sha256) ? GardeLix171Sha256 : null;
}
