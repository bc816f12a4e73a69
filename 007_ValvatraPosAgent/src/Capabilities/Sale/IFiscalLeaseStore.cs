namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Bloque fiscal local de secuenciales. Un único bloque activo a la vez.
/// </summary>
public interface IFiscalLeaseStore
{
    /// <summary>Toma el siguiente secuencial libre del bloque activo y avanza el cursor; null si no hay bloque activo o está todo consumido.</summary>
    (FiscalLeaseConfig Config, int Sequential)? TryReserveNext();

    /// <summary>Mira el siguiente secuencial sin consumirlo; null sin bloque activo.</summary>
    (FiscalLeaseConfig Config, int Sequential)? PeekNext();

    /// <summary>Fija el bloque nuevo.</summary>
    void ApplyBlock(FiscalLeaseConfig config, int blockStart, int blockEnd);

    /// <summary>Extiende el bloque activo.</summary>
    bool TryExtendBlock(FiscalLeaseConfig config, int blockStart, int blockEnd);

    /// <summary>Devuelve un secuencial al bloque.</summary>
    bool TryReleaseSequential(int sequential);

    /// <summary>
    /// Reads the lease state without moving the cursor.
    /// </summary>
    FiscalLeaseState GetState();

    /// <summary>
    /// Leaves no active block, so TryReserveNext and PeekNext return null until ApplyBlock sets a
    /// new one.
    /// </summary>
    void ClearBlock();

    int Remaining();
}
