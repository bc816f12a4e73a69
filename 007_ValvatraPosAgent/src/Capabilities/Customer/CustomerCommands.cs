namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Alta de cliente que envía el POS. Se guarda en la cola (sin <see cref="ClientReference"/>)
/// y ese cuerpo es el que se despacha a Management.
/// </summary>
public sealed record CreateCustomerCommand(
    string? ClientReference,
    string LegalName,
    string? TradeName,
    string PersonType,
    string IdTypeCode,
    string TaxId,
    int CustomerTypeId,
    string? PrimaryPhone,
    string? PrimaryEmail);

/// <summary>Corrección de los datos de contacto de un cliente (provisional o ya sincronizado).</summary>
public sealed record UpdateCustomerContactCommand(
    string? ClientReference,
    int CustomerId,
    string? PrimaryPhone,
    string? PrimaryEmail);

/// <summary>Cuerpo de <c>customer/pending-contact</c>.</summary>
public sealed record PendingContactQuery(int CustomerId);

/// <summary>Contacto de la operación pendiente más reciente de un cliente.</summary>
public sealed record PendingCustomerContact(
    int CustomerId,
    bool HasPending,
    string? Phone,
    string? Email,
    DateTime? QueuedAtUtc);

/// <summary>Respuesta de los comandos: la referencia de la operación encolada y el id (provisional si es negativo).</summary>
public sealed record CustomerQueuedResult(string ClientReference, int CustomerId);
