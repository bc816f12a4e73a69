namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Cola local de operaciones <c>customer.*</c>, clave = clientReference, y la secuencia de
/// identificadores provisionales (negativos, nunca reutilizados).
/// </summary>
public interface ICustomerStore
{
    /// <summary>La operación encolada con esa referencia, o null.</summary>
    LocalCustomerOperation? Get(string clientReference);

    /// <summary>El siguiente identificador provisional: -1, -2, … aunque se borre la cola.</summary>
    int NextProvisionalCustomerId();

    void EnqueueCreate(string clientReference, int provisionalCustomerId, string payloadJson, DateTime nowUtc);

    void EnqueueUpdateContact(string clientReference, int customerId, string payloadJson, DateTime nowUtc);

    /// <summary>El alta aún drenable de ese cliente provisional, o null.</summary>
    LocalCustomerOperation? GetPendingCreate(int provisionalCustomerId);

    /// <summary>Reemplaza el cuerpo del alta si sigue drenable; false si ya no lo está.</summary>
    bool TryAmendPendingCreate(int provisionalCustomerId, string payloadJson);

    /// <summary>La operación drenable más reciente de ese cliente, o null.</summary>
    LocalCustomerOperation? GetLatestPendingForCustomer(int customerId);

    IReadOnlyList<LocalCustomerOperation> GetDrainable();

    IReadOnlyList<LocalCustomerOperation> GetDeadLettered();

    int CountDrainable();

    int CountDeadLetter();

    void MarkDrained(string clientReference, DateTime nowUtc);

    /// <summary>Cuenta un intento fallido transitorio y guarda su motivo.</summary>
    void MarkAttempt(string clientReference, string error);

    /// <summary>La pasa a cuarentena, guarda el motivo y cuenta el intento.</summary>
    void MarkDeadLettered(string clientReference, string error, DateTime nowUtc);

    /// <summary>Lleva una operación drenable a otro cliente (el id real de un provisional) con su cuerpo.</summary>
    void Retarget(string clientReference, int customerId, string payloadJson);
}
