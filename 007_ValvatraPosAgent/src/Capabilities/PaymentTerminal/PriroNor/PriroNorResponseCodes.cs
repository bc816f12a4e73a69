using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Traduce el código de resultado del autorizador de la respuesta PriroNor a un motivo legible
/// para el cajero (spec §3.9, "el agente ya usa una conversión del estilo"). Los códigos son de
/// dos caracteres alfanuméricos; ante uno desconocido o vacío se usa <c>Trans rechazada</c>, que
/// cubre todo lo que no es un caso guiado específico.
/// </summary>
/// <remarks>
/// La guía (<c>docs/operations/prironor.md</c> §5.4) lista solo los códigos que refinan al
/// genérico. Este mapa lleva la tabla de la especificación Data Fast completa. Los códigos de
/// <i>mensaje</i> se mapean aparte (ver <see cref="DescribeMessageCode"/>).
/// </remarks>
public static class PriroNorResponseCodes
{
    /// <summary>
    /// Keys match exactly and case-sensitively after the callers' Trim. "05" and any unknown code
    /// yield the same text, so Describe alone cannot tell them apart; IsKnown does. "00" maps to
    /// the approval text, so Describe gives a rejection reason only for other codes. "91" shares
    /// its text with the "TO" case of DescribeMessageCode.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Messages = new Dictionary<string, string>
    {
        ["00"] = "APROBADA TRANS.",
        ["01"] = "Refiérase al emisor",
        ["03"] = "Comercio inválido",
        ["04"] = "Retener tarjeta",
        ["05"] = "Trans rechazada",
        ["12"] = "Transacción inválida",
        ["13"] = "Monto inválido",
        ["14"] = "Tarjeta inválida",
        ["30"] = "Error de formato",
        ["41"] = "Tarjeta extraviada",
        ["43"] = "Tarjeta robada",
        ["51"] = "Cupo no disponible",
        ["54"] = "Tarjeta expirada",
        ["55"] = "Pin incorrecto",
        ["57"] = "Transacción no permitida",
        ["58"] = "Terminal no habilitado",
        ["62"] = "Tarjeta restringida",
        ["75"] = "Excede reintentos de pin",
        ["76"] = "Saldo no disponible",
        ["91"] = "Entidad fuera de línea",
        ["96"] = "Error del sistema",
        ["NR"] = "Sin respuesta del autorizador. El cobro no fue autorizado",
    };

    /// <summary>True si <paramref name="code"/> es un código del autorizador conocido.</summary>
    public static bool IsKnown(string? code) => !string.IsNullOrWhiteSpace(code) && Messages.ContainsKey(code.Trim());

    /// <summary>
    /// Motivo legible de un código del autorizador. Si el código no es conocido o viene vacío,
    /// devuelve el motivo genérico "Trans rechazada".
    /// </summary>
    public static string Describe(string? authorizerCode)
        => !string.IsNullOrWhiteSpace(authorizerCode) && Messages.TryGetValue(authorizerCode.Trim(), out string? reason)
            ? reason
            : "Trans rechazada";

    /// <summary>
    /// Motivo de un código de <i>mensaje</i> (no del autorizador): los que indican que no hubo un
    /// rechazo del emisor sino un fallo del canal o del equipo, por lo que el cobro no se autorizó.
    /// Usado por la ruta <c>CodigoRespuesta</c> que solo trae el mensaje (spec §3.7/§3.9).
    /// </summary>
    public static string DescribeMessageCode(string? messageCode) => messageCode?.Trim() switch
    {
        "TO" => "Entidad fuera de línea",
        "20" => "Error durante el proceso",
        _ => "Error de comunicación",
    };
}
