/*
 * Supplies a company's access-key configuration, looked up by company id.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public interface IAccessKeyConfigSource
{
    Task<AccessKeyConfig> ResolveAsync(int companyId, CancellationToken ct = default);
}
