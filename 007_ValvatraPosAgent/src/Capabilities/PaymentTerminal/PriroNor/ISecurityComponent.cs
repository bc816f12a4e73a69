namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Generación y validación del bloque de seguridad de un mensaje.
/// </summary>
public interface ISecurityComponent
{
    string Generate(string message);
    /// <summary>
    /// The message passed in must be the same one the block was generated for.
    /// </summary>
    bool Validate(string message, string block);
}
