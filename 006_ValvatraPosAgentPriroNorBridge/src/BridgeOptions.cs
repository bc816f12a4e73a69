using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valvatra.Pos.Agent.PriroNorBridge;

// Configuración del bridge, recibida por línea de comandos. Los montos de cada operación llegan
// por JSON-RPC; aquí solo la conexión al PinPad y el modo.
internal sealed class BridgeOptions
{
    public string Terminal { get; private set; } = string.Empty;
    public string Host { get; private set; } = string.Empty;
    public int Port { get; private set; } = 9999;
    public int TimeoutMs { get; private set; } = 60000;

    // Ruta del componente oficial de Prironor, recibida por argumento.
    public string ComponentPath { get; private set; } = string.Empty;

    // SHA-256 esperado del componente; se comprueba antes de cargarlo.
    public string ExpectedSha256 { get; private set; } = string.Empty;
    public string ComponentVersion { get; private set; } = "1.7.1";

    /// <summary>
    /// Set by the bare flag alone; it takes no value.
    /// </summary>
    public bool Simulate { get; private set; }

    // Entorno que se declara para el modo simulado.
    public string Environment { get; private set; } = string.Empty;
    public string DefaultScenario { get; private set; } = "approved";
    public int LatencyMs { get; private set; }

    public static BridgeOptions Parse(IReadOnlyList<string> args)
    {
        var options = new BridgeOptions();

        for (var i = 0; i < args.Count; i++)
        {
            // Consumes the following argument by advancing i, so the loop skips over the value; a
            // flag at the end with no value throws ArgumentException.
            string Next()
            {
                if (i + 1 >= args.Count) throw new ArgumentException($"Falta el valor de {args[i]}.");
                return args[++i];
            }

            switch (args[i])
            {
                case "--terminal": options.Terminal = Next(); break;
                case "--host": options.Host = Next(); break;
                // int.Parse throws FormatException or OverflowException; only FormatException and
                // ArgumentException are caught in Main.
                case "--port": options.Port = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--timeout-ms": options.TimeoutMs = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--component": options.ComponentPath = Next(); break;
                case "--sha256": options.ExpectedSha256 = Next(); break;
                case "--component-version": options.ComponentVersion = Next(); break;
                case "--simulate": options.Simulate = true; break;
                case "--environment": options.Environment = Next(); break;
                case "--default-scenario": options.DefaultScenario = Next(); break;
                case "--latency-ms": options.LatencyMs = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException($"Argumento desconocido: {args[i]}");
            }
        }

        // Host is only required in real mode; simulated mode runs without a PinPad address.
        if (!options.Simulate && string.IsNullOrWhiteSpace(options.Host))
            throw new ArgumentException("Falta --host del PinPad.");

        return options;
    }
}
