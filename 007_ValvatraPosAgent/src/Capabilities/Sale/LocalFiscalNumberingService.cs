using Valvatra.EInvoice.Shared.AccessKey;
using Valvatra.Pos.Agent.Data;

namespace Valvatra.Pos.Agent.Capabilities.Sale;

/// <summary>
/// Local fiscal numbering over the reserved block: each sequential becomes the document number
/// "EEE-PPP-SSSSSSSSS" and, unless the block's keys come from an external issuer, its 49-digit
/// access key (002's <see cref="IAccessKeyService"/>, company data from the lease).
/// </summary>
public sealed class LocalFiscalNumberingService : ILocalFiscalNumberingService
{
    private readonly IFiscalLeaseStore _lease;
    private readonly IAccessKeyService _accessKeys;
    private readonly IAgentIdentityStore _identity;

    public LocalFiscalNumberingService(IFiscalLeaseStore lease, IAccessKeyService accessKeys, IAgentIdentityStore identity)
    {
        _lease = lease;
        _accessKeys = accessKeys;
        _identity = identity;
    }

    public AssignedLocalNumber? TryAssign(DateTime nowUtc)
    {
        if (_lease.TryReserveNext() is not var (config, sequential))
            return null;

        var secuencial = sequential.ToString("D9");
        string? accessKey = null;
        // With EXTERNAL_ISSUER the issuer assigns the key later; the local number goes out without one.
        if (AccessKeySources.Normalize(config.AccessKeySource) == AccessKeySources.Local)
        {
            var header = new AccessKeyHeader(
                FiscalEmissionDate.ForUtcInstant(nowUtc), config.CodDoc, config.Establishment, config.EmissionPoint, secuencial);
            // The lease's config source answers synchronously.
            accessKey = _accessKeys.GenerateAsync(_identity.GetIdentity()?.CompanyId ?? 0, header).GetAwaiter().GetResult();
        }

        return new AssignedLocalNumber(DocumentNumber(config, secuencial), accessKey, sequential);
    }

    public bool TryRelease(int sequential) => _lease.TryReleaseSequential(sequential);

    public string? PeekNextDocumentNumber() =>
        _lease.PeekNext() is var (config, sequential) ? DocumentNumber(config, sequential.ToString("D9")) : null;

    public int Remaining() => _lease.Remaining();

    private static string DocumentNumber(FiscalLeaseConfig config, string secuencial) =>
        $"{config.Establishment}-{config.EmissionPoint}-{secuencial}";
}

/// <summary>
/// The access key's company data (RUC, environment, numeric code, emission type) as the server
/// sent them with the active fiscal block.
/// </summary>
public sealed class FiscalLeaseAccessKeyConfigSource : IAccessKeyConfigSource
{
    private readonly IFiscalLeaseStore _lease;

    public FiscalLeaseAccessKeyConfigSource(IFiscalLeaseStore lease) => _lease = lease;

    public Task<AccessKeyConfig> ResolveAsync(int companyId, CancellationToken ct = default)
    {
        var config = _lease.GetState().Config
            ?? throw new InvalidOperationException("No hay un bloque fiscal activo.");
        return Task.FromResult(new AccessKeyConfig(config.Ruc, config.Ambiente, config.CodigoNumerico, config.TipoEmision));
    }
}
