namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Pide un bloque de secuenciales fiscales al servidor.
/// </summary>
public interface IFiscalBlockClient
{
    /// <summary>Pide un bloque de este tamaño.</summary>
    Task<FiscalBlockResponse> ReserveAsync(int count, CancellationToken cancellationToken = default);
}
