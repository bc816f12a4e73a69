namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Reservas fiscales locales, por clientReference.
/// </summary>
public interface IFiscalReservationStore
{
    /// <summary>Reserva guardada del clientReference; null si no hay.</summary>
    FiscalReservation? Get(string clientReference);

    /// <summary>Inserta la reserva de un clientReference si no existe ya (una liberada toma el número nuevo) y la devuelve.</summary>
    FiscalReservation Insert(string clientReference, string sessionClientReference, int sequential,
        string documentNumber, string accessKey, DateTime nowUtc);

    /// <summary>Cierra una reserva: Committed o Released.</summary>
    void Settle(string clientReference, string state, DateTime nowUtc);
}
