namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Guarda del snapshot de un documento no fiscal en la base local.
/// </summary>
public interface IDocumentSnapshotStore
{
    /// <summary>
    /// Guarda el snapshot de un <paramref name="clientReference"/> o devuelve el que ya estaba.
    /// </summary>
    StoredDocumentSnapshot InsertOrGet(string clientReference, string documentType, string modelJson,
        int paperWidthMm, DateTime nowUtc);

    /// <summary>
    /// Lo que hay de una referencia; null si no hay ninguno.
    /// </summary>
    StoredDocumentSnapshot? Get(string clientReference);

    /// <summary>
    /// Borra todas las filas y devuelve cuántas había.
    /// </summary>
    int Clear();
}
