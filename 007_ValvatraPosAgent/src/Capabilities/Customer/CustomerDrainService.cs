using System.Text.Json;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Capabilities.Sale;

namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Despacha la cola de clientes a Management, en orden de encolado. Un alta aceptada (o
/// rechazada por documento ya existente, que se resuelve buscando el cliente por su número)
/// mapea el id provisional al real en el catálogo local, en las ventas pendientes y en las
/// correcciones encoladas. Forbidden deja la operación como está sin contar intento; un rechazo
/// permanente la pasa a cuarentena con su detalle; uno transitorio cuenta el intento.
/// </summary>
public sealed class CustomerDrainService : ICustomerDrainService
{
    private readonly ICustomerStore _store;
    private readonly ICustomerDrainClient _client;
    private readonly TimeProvider _clock;
    private readonly ILogger<CustomerDrainService> _logger;
    private readonly ISaleStore? _sales;
    private readonly ICatalogStore? _catalog;

    /// <summary>Una sola pasada a la vez (bucle y drain-now), así un alta no se envía dos veces.</summary>
    private readonly SemaphoreSlim _pass = new(1, 1);

    public CustomerDrainService(
        ICustomerStore store,
        ICustomerDrainClient client,
        TimeProvider clock,
        ILogger<CustomerDrainService> logger,
        ISaleStore? sales = null,
        ICatalogStore? catalog = null)
    {
        _store = store;
        _client = client;
        _clock = clock;
        _logger = logger;
        _sales = sales;
        _catalog = catalog;
    }

    public async Task DrainPendingAsync(CancellationToken cancellationToken)
    {
        await _pass.WaitAsync(cancellationToken);
        try
        {
            // Each item is re-read before sending: a create drained earlier in this pass may have
            // re-targeted the contact updates that follow it.
            foreach (var queued in _store.GetDrainable())
            {
                var op = _store.Get(queued.ClientReference);
                if (op is null || op.Drained || op.DeadLettered)
                    continue;

                if (op.Operation == "create")
                    await DrainCreateAsync(op, cancellationToken);
                else
                    Apply(op, await _client.UpdateContactAsync(op.ProvisionalCustomerId, op.PayloadJson, cancellationToken));
            }
        }
        finally
        {
            _pass.Release();
        }
    }

    private async Task DrainCreateAsync(LocalCustomerOperation op, CancellationToken cancellationToken)
    {
        var result = await _client.CreateAsync(op.PayloadJson, cancellationToken);
        var command = JsonSerializer.Deserialize<CreateCustomerCommand>(op.PayloadJson)!;

        if (result.Outcome == CustomerDrainOutcome.Success && result.CustomerId is int created)
        {
            Map(op, CustomerCapability.ToCatalogCustomer(created, command), "created");
            return;
        }

        if (result.Outcome == CustomerDrainOutcome.DuplicateDocument)
        {
            var existing = await _client.FindByDocumentAsync(command.TaxId, cancellationToken);
            if (existing is not null)
            {
                Map(op, existing, "duplicate-document");
                return;
            }

            // The hub says the tax id exists but the lookup did not find it (yet): try again later.
            _store.MarkAttempt(op.ClientReference, result.Detail ?? "duplicate document not found");
            return;
        }

        Apply(op, result);
    }

    /// <summary>Marks the operation by its outcome; a success needs no mapping here.</summary>
    private void Apply(LocalCustomerOperation op, CustomerDrainResult result)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        switch (result.Outcome)
        {
            case CustomerDrainOutcome.Success:
                _store.MarkDrained(op.ClientReference, now);
                break;
            case CustomerDrainOutcome.Forbidden:
                _logger.LogWarning("customer drain: {Operation} {Ref} denegada (403); queda diferida", op.Operation, op.ClientReference);
                break;
            case CustomerDrainOutcome.TransientFailure:
                _store.MarkAttempt(op.ClientReference, result.Detail ?? nameof(CustomerDrainOutcome.TransientFailure));
                break;
            default:
                _store.MarkDeadLettered(op.ClientReference, result.Detail ?? result.Outcome.ToString(), now);
                _logger.LogWarning("customer drain: {Operation} {Ref} en cuarentena: {Detail}", op.Operation, op.ClientReference, result.Detail);
                break;
        }
    }

    /// <summary>
    /// The provisional id becomes the real one everywhere the agent holds it: the create is
    /// drained, the local catalog row is replaced, pending sales carrying it are rewritten and
    /// queued contact updates are re-targeted.
    /// </summary>
    private void Map(LocalCustomerOperation op, CatalogCustomer real, string reason)
    {
        var mapping = new CustomerIdMapping(op.ProvisionalCustomerId, real.CustomerId, reason);
        var now = _clock.GetUtcNow().UtcDateTime;
        _store.MarkDrained(op.ClientReference, now);

        _catalog?.RemoveLocalCustomer(mapping.ProvisionalCustomerId);
        _catalog?.UpsertLocalCustomer(real, now);

        if (_sales is not null)
        {
            foreach (var sale in _sales.GetPending())
            {
                if (SalePayloadCustomer.ReadCustomerId(sale.PayloadJson) == mapping.ProvisionalCustomerId)
                    _sales.RemapCustomerId(sale.ClientReference, mapping.RealCustomerId);
            }
        }

        foreach (var pending in _store.GetDrainable())
        {
            if (pending.Operation == "create" || pending.ProvisionalCustomerId != mapping.ProvisionalCustomerId)
                continue;
            var update = JsonSerializer.Deserialize<UpdateCustomerContactCommand>(pending.PayloadJson)!;
            _store.Retarget(pending.ClientReference, mapping.RealCustomerId,
                JsonSerializer.Serialize(update with { CustomerId = mapping.RealCustomerId }));
        }

        _logger.LogInformation("customer drain: {Provisional} → {Real} ({Reason})",
            mapping.ProvisionalCustomerId, mapping.RealCustomerId, mapping.Reason);
    }
}
