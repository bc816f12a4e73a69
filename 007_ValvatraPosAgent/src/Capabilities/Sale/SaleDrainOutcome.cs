using System.Text.Json.Serialization;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Envía una venta guardada localmente al servidor.</summary>
public interface ISaleDrainClient
{
    /// <summary>
    /// A duplicate sale comes back as Success, so resending an accepted payload still clears it
    /// from the queue. Forbidden defers the sale without counting an attempt.
    /// </summary>
    Task<SaleDrainResult> DrainSaleAsync(string payloadJson, CancellationToken cancellationToken = default);
}

/// <summary>
/// Resultado de drenar una venta contra el servidor. Cuatro salidas distintas con significados
/// opuestos en cómo el llamador sigue.
/// </summary>
public enum SaleDrainOutcome
{
    /// <summary>2xx confirmado, o venta duplicada (ya estaba).</summary>
    Success,

    /// <summary>Error transitorio de red: reintentar con backoff en la próxima vuelta.</summary>
    TransientFailure,

    /// <summary>Error permanente reconocido: la venta pasa a DeadLetter.</summary>
    PermanentFailure,

    /// <summary>El servidor no admite la emisión por ahora: diferir sin contar intento.</summary>
    Forbidden
}
