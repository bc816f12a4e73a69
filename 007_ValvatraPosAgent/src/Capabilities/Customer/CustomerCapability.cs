using System.Text.Json;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Capacidad <c>customer</c> del agente: aloja las operaciones <i>customer.*</i> con su cola
/// diferida propia y su servicio de drenaje.
///
/// El agente persiste la operación de forma OFFLINE-FIRST y responde un resultado
/// PROVISIONAL al llegar. Los comandos son el alta de cliente y la corrección de sus datos
/// de contacto; las consultas exponen los pendientes, el contacto pendiente de un cliente
/// y el resumen del drenaje.
/// </summary>
public sealed class CustomerCapability : IPosCapabilityModule
{
    /// <summary>Nombre estable de la capacidad que aparece en las rutas del agente.</summary>
    public const string CapabilityName = "customer";

    /// <summary>Versión de protocolo de la capacidad.</summary>
    private const int Version1 = 1;

    private readonly ICustomerStore _store;
    private readonly IAgentIdentityStore _identity;
    private readonly ICustomerDrainService _drain;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Null when no catalog is supplied; the create path then skips the local catalog upsert.
    /// </summary>
    private readonly ICatalogStore? _catalog;

    /// <summary>Crea la capacidad con su cola, su identidad, el servicio de drenaje y el catálogo.</summary>
    public CustomerCapability(
        ICustomerStore store,
        IAgentIdentityStore identity,
        ICustomerDrainService drain,
        TimeProvider clock,
        ICatalogStore? catalog = null)
    {
        _store = store;
        _identity = identity;
        _drain = drain;
        _clock = clock;
        _catalog = catalog;
    }

    /// <inheritdoc />
    public string Name => CapabilityName;

    /// <inheritdoc />
    public IReadOnlyList<int> SupportedVersions => [Version1];

    /// <inheritdoc />
    public CapabilityKind Kind => CapabilityKind.Command;

    /// <inheritdoc />
    public CapabilityDescriptor Describe()
    {
        // Readiness depends only on enrollment.
        string status = _identity.IsEnrolled ? "ready" : "unavailable";
        return new CapabilityDescriptor(
            Name, SupportedVersions, "command", status, ["pairing"]);
    }

    /// <inheritdoc />
    public Task<CapabilityHealth> HealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new CapabilityHealth(_identity.IsEnrolled ? "ready" : "unavailable"));

    /// <inheritdoc />
    public void MapOperations(ICapabilityRouteBuilder routes)
    {
        routes.MapCommand("create", CreateAsync);
        routes.MapCommand("update-contact", UpdateContactAsync);
        routes.MapQuery("pending", PendingAsync);
        routes.MapQuery("pending-contact", PendingContactAsync);
        routes.MapQuery("drain-summary", DrainSummaryAsync);
        routes.MapCommand("drain-now", DrainNowAsync);
    }

    /// <summary>
    /// Último contacto pendiente (alta o corrección) de un cliente: teléfono y correo de la
    /// operación pendiente más reciente. Si el cliente no tiene operación pendiente responde
    /// <c>HasPending=false</c>.
    /// </summary>
    private async Task<object?> PendingContactAsync(
        CapabilityContext context, CancellationToken cancellationToken)
    {
        PendingContactQuery? req = await context.ReadBodyAsync<PendingContactQuery>(cancellationToken);
        // Zero is the only rejected id here. Negative ids (provisional) and positive ids (synced)
        // are both queried.
        if (req is null || req.CustomerId == 0)
        {
            throw new CapabilityException(
                "customer.invalid_request",
                "Consulta de contacto pendiente inválida (falta el cliente).",
                retryable: false);
        }

        // The most recent pending operation may be a create or a contact update. Any operation
        // other than "create" is read with the update shape.
        LocalCustomerOperation? latest = _store.GetLatestPendingForCustomer(req.CustomerId);
        if (latest is null)
        {
            return new PendingCustomerContact(
                req.CustomerId, false, null, null, null);
        }

        (string? phone, string? email) = latest.Operation == "create"
            ? ReadContact<CreateCustomerCommand>(
                latest.PayloadJson, c => (c.PrimaryPhone, c.PrimaryEmail))
            : ReadContact<UpdateCustomerContactCommand>(
                latest.PayloadJson, c => (c.PrimaryPhone, c.PrimaryEmail));

        return new PendingCustomerContact(
            req.CustomerId, true, phone, email, latest.CreatedAtUtc);
    }

    /// <summary>
    /// Lee los campos de contacto de un cuerpo JSON pendiente; los CUERPOS MALFORMADOS
    /// caen a <c>(null, null)</c> (una fila dañada de <c>GetLatestPendingForCustomer</c>
    /// no debe reventar la consulta).
    /// </summary>
    private static (string? Phone, string? Email) ReadContact<T>(
        string payloadJson,
        Func<T, (string? Phone, string? Email)> select)
        where T : class
    {
        try
        {
            T? command = JsonSerializer.Deserialize<T>(payloadJson);
            // A JSON literal null deserializes to null and also yields (null, null). Only
            // JsonException is absorbed; other exceptions still propagate.
            return command is null ? (null, null) : select(command);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Alta de cliente de forma OFFLINE-FIRST: persiste el comando (cuerpo canónico sin la
    /// referencia de cliente) en la cola, le asigna un identificador PROVISIONAL y
    /// responde al toque. Idempotente por clientReference (se genera si no llega). Exige
    /// que el agente esté enrolado.
    /// </summary>
    private async Task<object?> CreateAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException(
                "customer.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        CreateCustomerCommand? request = await context.ReadBodyAsync<CreateCustomerCommand>(cancellationToken);
        if (request is null
            || string.IsNullOrWhiteSpace(request.LegalName)
            // Mismo invariante del formulario del POS, antes de persistir la operación
            // offline: el agente no acepta datos de identificación vacíos ni los mete a la cola.
            || string.IsNullOrWhiteSpace(request.IdTypeCode)
            || string.IsNullOrWhiteSpace(request.TaxId))
        {
            throw new CapabilityException(
                "customer.invalid_request",
                "Alta de cliente inválida (falta razón social, tipo de identificación o número).",
                retryable: false);
        }

        // A generated reference is new on every call, so retries that omit clientReference are not
        // deduplicated.
        string clientReference = string.IsNullOrWhiteSpace(request.ClientReference)
            ? Guid.NewGuid().ToString()
            : request.ClientReference;

        // Idempotencia por clientReference: si ya se encoló, devuelve ese registro.
        LocalCustomerOperation? existing = _store.Get(clientReference);
        // A replay returns the stored record without comparing bodies; a retried create with
        // different data is not applied.
        if (existing is not null)
        {
            return new CustomerQueuedResult(clientReference, existing.ProvisionalCustomerId);
        }

        // The id is drawn only after the idempotency check, so a replayed create gets the stored
        // provisional id instead of a new one.
        int provisional = _store.NextProvisionalCustomerId();
        // El cuerpo canónico viaja sin clientReference: lo correlaciona aparte la clave de
        // la cola, así no queda duplicado.
        string payloadJson = JsonSerializer.Serialize(request with { ClientReference = null });

        DateTime now = _clock.GetUtcNow().UtcDateTime;
        // The same timestamp goes to the queue and to the local catalog. The catalog is optional;
        // without it the new customer is queued but not searchable locally.
        _store.EnqueueCreate(clientReference, provisional, payloadJson, now);

        // Mete el cliente provisional al catálogo LOCAL, para que el buscador del POS lo
        // encuentre en esta misma sesión.
        _catalog?.UpsertLocalCustomer(ToCatalogCustomer(provisional, request), now);

        return new CustomerQueuedResult(clientReference, provisional);
    }

    /// <summary>
    /// La fila provisional del cliente recién encolado, en la forma del contrato de catálogo:
    /// el mínimo que necesita la búsqueda del POS, armado localmente.
    /// </summary>
    internal static CatalogCustomer ToCatalogCustomer(int customerId, CreateCustomerCommand request) =>
        new(
            customerId,
            request.TaxId.Trim(),
            request.LegalName.Trim(),
            request.TradeName?.Trim(),
            request.PersonType.Trim(),
            request.IdTypeCode.Trim(),
            request.TaxId.Trim(),
            request.CustomerTypeId,
            false);

    /// <summary>
    /// Corrección de LOS DATOS DE CONTACTO de un cliente: a un cliente provisional con alta
    /// pendiente se aplica como enmienda del alta (el hub aún no conoce el identificador);
    /// al ya sincronizado se encola como operación propia.
    /// </summary>
    private async Task<object?> UpdateContactAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException(
                "customer.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        UpdateCustomerContactCommand? request =
            await context.ReadBodyAsync<UpdateCustomerContactCommand>(cancellationToken);
        if (request is null || request.CustomerId == 0)
        {
            throw new CapabilityException(
                "customer.invalid_request",
                "Edición de contacto inválida (falta el cliente).",
                retryable: false);
        }

        string clientReference = string.IsNullOrWhiteSpace(request.ClientReference)
            ? Guid.NewGuid().ToString()
            : request.ClientReference;

        // Cliente provisional (su creación aún está pendiente): la enmienda corrige el
        // alta antes de que el drenaje la despache.
        if (request.CustomerId < 0)
        {
            // A negative id marks a provisional customer whose create is still queued. The
            // correction rewrites that create's body instead of queueing its own operation. Once
            // the create has been drained or has left the pending set, the call is rejected rather
            // than falling through to the update path.
            LocalCustomerOperation? pendingCreate = _store.GetPendingCreate(request.CustomerId);
            if (pendingCreate is null)
            {
                throw new CapabilityException(
                    "customer.unknown_customer",
                    "El cliente provisional ya no está pendiente: no se puede corregir su contacto.",
                    retryable: false);
            }

            string amendedPayload = AmendContact(pendingCreate.PayloadJson, request);
            _store.TryAmendPendingCreate(request.CustomerId, amendedPayload);

            // The reply carries the create's clientReference, not the one in this request, so the
            // caller keeps correlating with the original create.
            return new CustomerQueuedResult(pendingCreate.ClientReference, request.CustomerId);
        }

        // Idempotencia por clientReference: si ya se encoló, devuelve ese registro.
        LocalCustomerOperation? existing = _store.Get(clientReference);
        if (existing is not null)
        {
            // A replay echoes the request's customer id, which for this path equals the one stored
            // with the operation.
            return new CustomerQueuedResult(clientReference, request.CustomerId);
        }

        // El cuerpo canónico viaja sin clientReference: lo correlaciona aparte la clave de
        // idempotencia de la cola, así no queda duplicado.
        string payloadJson = JsonSerializer.Serialize(request with { ClientReference = null });
        _store.EnqueueUpdateContact(
            clientReference, request.CustomerId, payloadJson, _clock.GetUtcNow().UtcDateTime);

        return new CustomerQueuedResult(clientReference, request.CustomerId);
    }

    /// <summary>
    /// Corrige los datos de contacto del cuerpo pendiente de un alta: los campos que trae
    /// la corrección reemplazan a los del alta; los ausentes se conservan.
    /// </summary>
    private static string AmendContact(string createPayloadJson, UpdateCustomerContactCommand contact)
    {
        // A null field in the correction keeps the create's value, so this path can replace a
        // phone or email but never clear it. Example: the create has phone A and email B, and the
        // correction has phone C and no email. The result is phone C, email B.
        CreateCustomerCommand create = JsonSerializer.Deserialize<CreateCustomerCommand>(createPayloadJson)
            ?? throw new CapabilityException(
                "customer.invalid_request", "El alta pendiente no se pudo leer.", retryable: false);

        CreateCustomerCommand amended = create with
        {
            PrimaryPhone = contact.PrimaryPhone ?? create.PrimaryPhone,
            PrimaryEmail = contact.PrimaryEmail ?? create.PrimaryEmail,
        };

        return JsonSerializer.Serialize(amended);
    }

    private Task<object?> DrainSummaryAsync(CapabilityContext context, CancellationToken cancellationToken) =>
        Task.FromResult<object?>(BuildSummary());

    private async Task<object?> DrainNowAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Draining requires enrollment; reading the summary does not.
        if (!_identity.IsEnrolled)
        {
            throw new CapabilityException(
                "customer.not_enrolled", "El agente no está enrolado.", retryable: false);
        }

        await _drain.DrainPendingAsync(cancellationToken);
        // The summary is built after the drain completes, so it reflects that run's results.
        return BuildSummary();
    }

    private CustomerDrainSummary BuildSummary()
    {
        // Historial: las operaciones aún drenables y las que quedaron en cuarentena,
        // ordenadas por fecha de encolado, cada una con su estado derivado.
        var history = _store.GetDrainable().Concat(_store.GetDeadLettered()).OrderBy(o => o.CreatedAtUtc)
            .Select(o => new CustomerStatusResult(
                o.ClientReference, o.Operation, o.ProvisionalCustomerId, o.State, o.CreatedAtUtc,
                o.AttemptCount, o.DeadLettered, o.LastError))
            .ToList();

        // The counts and the history come from separate store reads, not from the list built
        // above.
        return new CustomerDrainSummary(
            _store.CountDrainable(), _store.CountDeadLetter(), history);
    }

    private Task<object?> PendingAsync(CapabilityContext context, CancellationToken cancellationToken)
    {
        // Only drainable operations are listed; dead-lettered ones appear only in the drain
        // summary. The anonymous type's member names become the response's field names.
        var items = _store
            .GetDrainable()
            .Select(o => new
            {
                o.ClientReference,
                o.Operation,
                o.ProvisionalCustomerId,
                o.CreatedAtUtc,
                o.AttemptCount,
                o.LastError,
                o.State,
            })
            .ToList();

        return Task.FromResult<object?>(items);
    }
}
