namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>Lo que el agente necesita para mover, comprobar y lanzar el 32-bit.</summary>
public sealed record BridgeInstallation(
    string SourceDirectory,
    string ComponentSourcePath,
    string RuntimeDirectory,
    string ExecutablePath,
    string ComponentPath,
    string ExpectedSha256,
    bool RequiresComponent);
