/*
 * Turns composed segments into the final access-key string, synchronously.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public interface IAccessKeyGenerator
{
    string Compute(AccessKeySegments segments);
}
