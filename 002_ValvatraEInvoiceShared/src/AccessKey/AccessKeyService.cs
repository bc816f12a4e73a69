/*
 * Builds an access key by resolving the company's configuration asynchronously, merging it with
 * the header into AccessKeySegments and passing them to the injected generator. The header
 * supplies the date, document code, establishment, emission point and sequential. The
 * configuration supplies the RUC, environment, CodigoNumerico and emission type. No argument is
 * null-checked, and resolver exceptions propagate to the caller.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public sealed class AccessKeyService : IAccessKeyService
{
    private readonly IAccessKeyConfigSource _config;
    private readonly IAccessKeyGenerator _generator;

    public AccessKeyService(IAccessKeyConfigSource config, IAccessKeyGenerator generator)
    {
        _config = config;
        _generator = generator;
    }

    public async Task<string> GenerateAsync(int companyId, AccessKeyHeader header, CancellationToken ct = default)
    {
        var cfg = await _config.ResolveAsync(companyId, ct);

        // Composición en un único punto: campos de cabecera + config de empresa.
        var segments = new AccessKeySegments(
            FechaEmision: header.FechaEmision,
            CodDoc: header.CodDoc,
            Ruc: cfg.Ruc,
            Ambiente: cfg.Ambiente,
            Establecimiento: header.Establecimiento,
            PuntoEmision: header.PuntoEmision,
            Secuencial: header.Secuencial,
            CodigoNumerico: cfg.CodigoNumerico,
            TipoEmision: cfg.TipoEmision);

        return _generator.Compute(segments);
    }
}
