/*
 * Produces an access key for a company's document header asynchronously.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public interface IAccessKeyService
{
    Task<string> GenerateAsync(int companyId, AccessKeyHeader header, CancellationToken ct = default);
}
