namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// Estado del lote de un terminal Bnet. Se persiste para que, tras un reinicio del
/// agente o un traspaso de caja, el siguiente pago parta del número de lote real
/// en vez de reiniciarse en 1 (provocaría colisiones de secuencia).
/// </summary>
public sealed record CardBatchState(
    string? Mid,
    string? Tid,
    long CurrentLote,
    string Status,
    DateTime? LastSettledAtUtc,
    DateTime UpdatedAtUtc);
