namespace Valvatra.Pos.Agent.Data;

/// <summary>La impresora que la estación usa para imprimir comprobantes y, cuando queda registrada, su última prueba.</summary>
public sealed record PrintingSettings(string? PrinterName, string? Kind, PrintingSelfTestRecord LastTest)
{
    /// <summary>Nada registrado aún: ninguna impresora, y ninguna prueba jamás.</summary>
    public static readonly PrintingSettings Empty = new(null, null, PrintingSelfTestRecord.Never);
}

/// <summary>Resultados posibles de la prueba de impresión.</summary>
public static class SelfTestOutcomes
{
    /// <summary>
    /// These strings are stored as LastTestOutcome, so changing a value leaves rows already written
    /// under the old text unmatched.
    /// </summary>
    public const string Failed = "failed";
    public const string Submitted = "submitted";
    public const string PrintedUnconfirmed = "printed-unconfirmed";
    /// <summary>
    /// Failed and null fail the configured gate, so a declined confirmation takes the printer back
    /// to unconfigured.
    /// </summary>
    public const string Confirmed = "confirmed";

    /// <summary>True cuando el resultado basta para dar la impresora por configurada.</summary>
    public static bool SatisfiesConfiguredGate(string? outcome) =>
        outcome is Submitted or PrintedUnconfirmed or Confirmed;
}

/// <summary>Punto de control del envío de la bitácora local: el último log enviado y el resultado del último intento.</summary>
public sealed record TelemetryPushState(long LastShippedLogId, DateTime? LastPushAtUtc, bool LastPushOk, string? LastError);
