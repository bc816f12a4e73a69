using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Capabilities.Diagnostics;

/// <summary>
/// Nombres canónicos de nivel en los contratos del Agente (<c>spec.md</c> §15.2,
/// <c>agent-update.md</c> §14) al <c>LogLevel</c> de .NET y a su orden numérico
/// (0 = Trace … 5 = Critical) — también el orden del filtro de logs.
/// </summary>
public static class LogLevelNames
{
    /// <summary>
    /// The index equals the numeric LogLevel value, so this order is relied on by Name and by the
    /// minimum-level filter.
    /// </summary>
    public static readonly string[] Names = ["trace", "debug", "information", "warning", "error", "critical"];

    /// <summary>
    /// Values outside 0–5, including 6 (LogLevel.None) and negative values, map to "none".
    /// </summary>
    public static string Name(int level)
        => level >= 0 && level < Names.Length ? Names[level] : "none";

    /// <summary>
    /// Case-insensitive and accepts short aliases. Returns null for blank or unrecognised input;
    /// callers choose the fallback.
    /// </summary>
    public static int? Parse(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return name.Trim().ToLowerInvariant() switch
        {
            "trace" or "trc" => (int)LogLevel.Trace,
            "debug" or "dbg" => (int)LogLevel.Debug,
            "inf" or "information" or "info" => (int)LogLevel.Information,
            "wrn" or "warn" or "warning" => (int)LogLevel.Warning,
            "err" or "error" => (int)LogLevel.Error,
            "fatal" or "crt" or "crit" or "critical" => (int)LogLevel.Critical,
            _ => null,
        };
    }
}
