using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal;

/// <summary>
/// <para>
/// Dónde se permite usar el terminal simulado.
/// </para>
/// <para>
/// Es un <b>allowlist</b>, no un lista de lo que no se quiere: cualquier perfil nuevo
/// nace sin ella y el simulador queda apagado — es más seguro que nazca apagado y se
/// encienda a propósito, que al revés. El simulador aprueba cobros sin tocar ningún
/// adquirente.
/// </para>
/// <para>
/// Valor por defecto: <c>Development</c>. Production y los perfiles de despliegue real
/// (cloud-saas, on-prem-robust, on-prem-basic) quedan siempre denegados; cualquier
/// entorno no listado en la configuración también.
/// </para>
/// </summary>
public static class CardSimulatorEnvironment
{
    /// <summary>Llave de configuración. Un entorno por entrada, separados por coma.</summary>
    public const string AllowedEnvironmentsKey = "Pos:CardSimulatorAllowedEnvironments";

    private const string DefaultAllowedEnvironment = "Development";

    private static readonly string[] KnownProductionProfiles = { "cloud-saas", "on-prem-robust", "on-prem-basic" };

    // Producción nunca debe respetar una lista permisiva por error: si Production quedara
    // explícitamente en AllowedEnvironmentsKey (typo, copiaron un appsettings mal, etc.) el
    // simulador se encendería igual.
    public static bool IsAllowed(IHostEnvironment environment, IConfiguration configuration)
    {
        if (environment.IsProduction())
        {
            return false;
        }

        // Un perfil de despliegue real nunca habilita el simulador, aunque figure en la
        // lista de la configuración.
        foreach (var profile in KnownProductionProfiles)
        {
            // This check runs before the configured list is read, so listing one of these profiles
            // has no effect.
            if (environment.IsEnvironment(profile))
            {
                return false;
            }
        }

        var value = configuration[AllowedEnvironmentsKey];
        // A missing or blank value falls back to Development only. A value made only of commas,
        // such as ",,", is not blank. It splits to no entries and allows nothing.
        var entries = string.IsNullOrWhiteSpace(value)
            ? new[] { DefaultAllowedEnvironment }
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var entry in entries)
        {
            // IsEnvironment ignores case, so an entry "development" matches Development.
            if (environment.IsEnvironment(entry))
            {
                return true;
            }
        }

        return false;
    }
}
