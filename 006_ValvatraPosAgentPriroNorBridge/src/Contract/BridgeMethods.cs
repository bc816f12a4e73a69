namespace Valvatra.Pos.Agent.PriroNorBridge.Contract;

/// <summary>Nombres de método JSON-RPC.</summary>
public static class BridgeMethods
{
    /// <summary>
    /// These strings are the method names callers use on the wire. Renaming one breaks clients
    /// without any compile error.
    /// </summary>
    public const string Health = "health";
    public const string Charge = "charge";
    public const string Void = "void";
    public const string BatchClose = "batchClose";
    public const string Shutdown = "shutdown";

    /// <summary>Notificación: el flujo de cobro cruzó el punto de no retorno.</summary>
    public const string Dispatched = "dispatched";
}
