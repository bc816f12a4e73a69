/*
 * Carries the per-document header fields that feed access-key generation and matching.
 */
using System.Text.Json.Serialization;

namespace Valvatra.EInvoice.Shared.AccessKey;

public record AccessKeyHeader(
    string FechaEmision,
    string CodDoc,
    string Establecimiento,
    string PuntoEmision,
    string Secuencial);
