/*
 * Holds the nine header and company-configuration inputs that an access-key generator combines.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public record AccessKeySegments(
    string FechaEmision,
    string CodDoc,
    string Ruc,
    string Ambiente,
    string Establecimiento,
    string PuntoEmision,
    string Secuencial,
    string CodigoNumerico,
    string TipoEmision);
