namespace Valvatra.EInvoice.Shared.AccessKey;

/// <summary>Parámetros por empresa para la clave de acceso.</summary>
public record AccessKeyConfig(
    string Ruc,
    string Ambiente,
    string CodigoNumerico,
    string TipoEmision);
