namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Fuente del material de la versión 1.71 del protocolo.
/// </summary>
public interface IPriroNorMaterialSource
{
    /// <summary>
    /// Only the 1.71 material is exposed.
    /// </summary>
    PriroNor171Material V171 { get; }
}
