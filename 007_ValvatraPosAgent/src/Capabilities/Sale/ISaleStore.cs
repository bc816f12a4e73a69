namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Cola de ventas pendientes de drenar. Idempotencia = nuestro clientReference, único por caja.
/// </summary>
public interface ISaleStore
{
    /// <summary>Guarda la venta si de la referencia no hay; devuelve la guardada o la ya existente.</summary>
    LocalSale InsertOrGet(string clientReference, string sessionClientReference, string payloadJson,
        string? documentNumber, string? accessKey, DateTime nowUtc);

    /// <summary>
    /// Returns null when the reference was never stored. Because clientReference is unique per
    /// register, a repeated InsertOrGet with the same reference returns the stored row rather than
    /// a second one. That is why the same reference can be reused when a sale is retried after a
    /// failure.
    /// </summary>
    LocalSale? Get(string clientReference);

    /// <summary>
    /// Ventas listas para drenar.
    /// </summary>
    IReadOnlyList<LocalSale> GetDrainable();

    /// <summary>Marca una venta cuando fue aceptada.</summary>
    void MarkDrained(string clientReference, DateTime nowUtc);

    /// <summary>Cuenta un intento fallido transitorio y guarda su motivo.</summary>
    void MarkAttempt(string clientReference, string? error);

    /// <summary>La pasa a DeadLetter, guarda el motivo y cuenta el intento.</summary>
    void MarkDeadLettered(string clientReference, string error, DateTime nowUtc);

    /// <summary>Cuenta las ventas listas para drenar.</summary>
    int CountDrainable();

    /// <summary>Cuenta las ventas en DeadLetter.</summary>
    int CountDeadLetter();

    /// <summary>Ventas en DeadLetter.</summary>
    IReadOnlyList<LocalSale> GetDeadLettered();

    /// <summary>Ventas aún no drenadas.</summary>
    IReadOnlyList<LocalSale> GetPending();

    /// <summary>Cuenta las ventas aún no drenadas de una sesión.</summary>
    int CountPendingForSession(string sessionClientReference);

    /// <summary>Cambia el identificador provisional del cliente de una venta por el real.</summary>
    void RemapCustomerId(string clientReference, int realCustomerId);
}
