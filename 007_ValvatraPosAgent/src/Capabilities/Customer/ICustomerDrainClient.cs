using Valvatra.Pos.Agent.Capabilities.OfflineSync;

namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>Resultado de despachar una operación de cliente a Management.</summary>
public enum CustomerDrainOutcome
{
    Success,
    TransientFailure,
    PermanentFailure,
    Forbidden,
    DuplicateDocument,
}

/// <summary>Cliente HTTP del drenaje de clientes (Management) y de la búsqueda por documento (API de ventas).</summary>
public interface ICustomerDrainClient
{
    /// <summary>POST del alta encolada; en éxito trae el id real.</summary>
    Task<CustomerDrainResult> CreateAsync(string payloadJson, CancellationToken cancellationToken = default);

    /// <summary>PATCH del contacto de un cliente ya conocido por el hub.</summary>
    Task<CustomerDrainResult> UpdateContactAsync(int customerId, string payloadJson, CancellationToken cancellationToken = default);

    /// <summary>El cliente del hub con ese número de identificación, o null.</summary>
    Task<CatalogCustomer?> FindByDocumentAsync(string taxId, CancellationToken cancellationToken = default);
}
