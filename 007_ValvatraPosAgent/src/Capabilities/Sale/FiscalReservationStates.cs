namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>Constantes de estado de una reserva fiscal local. String abierto en BD, no enum.</summary>
public static class FiscalReservationStates
{
    /// <summary>Reservado localmente; la venta aún no se confirmó en el servidor.</summary>
    public const string Pending = "Pending";

    /// <summary>El servidor confirmó el secuencial.</summary>
    public const string Committed = "Committed";

    /// <summary>La venta falló de forma permanente: el secuencial no se llegó a confirmar.</summary>
    public const string Released = "Released";
}
