using System.Threading;
using System.Threading.Tasks;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Notificación de avance de una operación con el terminal de tarjetas.
/// </summary>
public delegate ValueTask CardTerminalProgress(string stage, object? data, CancellationToken cancellationToken);
