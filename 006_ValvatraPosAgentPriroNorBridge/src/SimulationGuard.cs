using System;

namespace Valvatra.Pos.Agent.PriroNorBridge;

// Cerrojo del modo simulado en el bridge: el simulado no corre en un entorno productivo.
internal static class SimulationGuard
{
    private static readonly string[] ProductionProfiles = { "Production", "cloud-saas", "on-prem-robust", "on-prem-basic" };

    public static string? Check(BridgeOptions options)
    {
        if (!options.Simulate)
            return null;

        // Tiene que declararlo: sin entorno no se sabe si es pruebas o producción.
        if (string.IsNullOrWhiteSpace(options.Environment))
            return "El modo simulado exige declarar el entorno (--environment).";

        foreach (var env in ProductionProfiles)
        {
            // Compared trimmed and case-insensitive, so " production " is also refused.
            if (string.Equals(options.Environment.Trim(), env, StringComparison.OrdinalIgnoreCase))
                return $"El modo simulado no está permitido en el entorno {options.Environment}.";
        }

        return null;
    }
}
