namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Numeración fiscal local a partir del bloque de secuenciales reservado.
/// </summary>
public interface ILocalFiscalNumberingService
{
    /// <summary>
    /// Da un secuencial del bloque local y avanza el cursor; null si no hay secuencial disponible.
    /// </summary>
    AssignedLocalNumber? TryAssign(DateTime nowUtc);

    /// <summary>Devuelve un secuencial al bloque.</summary>
    bool TryRelease(int sequential);

    /// <summary>Número de documento del próximo secuencial sin consumirlo; null si no hay bloque.</summary>
    string? PeekNextDocumentNumber();

    /// <summary>Secuenciales pendientes en el bloque.</summary>
    int Remaining();
}
