namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>Resolves the injected card-terminal driver for a terminal identity.</summary>
public interface ICardTerminalDeviceRegistry
{
    ICardPaymentTerminal Resolve(string mid, string tid);

    bool HasAvailableDevice { get; }

    string? UnavailableReason => null;

    // Called only by the explicit health/provision actions. It must never run
    // on an ordinary sale.
    void WarmUp()
    {
    }

    /// <summary>
    /// Defaults to false, so a registry that does not override it reports no terminal as operating.
    /// </summary>
    bool IsTerminalOperating(string mid, string tid) => false;
}
