namespace Valvatra.Pos.Agent.Capabilities.Printing;

/// <summary>
/// Qué comprueba cada peldaño de la autoprueba de impresora. Los niveles acumulan.
/// </summary>
public enum SelfTestLevel
{
    /// <summary>El mandato de impresión se resuelve contra el catálogo de Windows (no toca la impresora).</summary>
    Resolution = 1,

    /// <summary>Sonda de aptitud de la impresora, sin empezar a imprimir.</summary>
    Aptitude = 2,

    /// <summary>Envía el trabajo y espera a que la cola lo suelte.</summary>
    Print = 3,

    /// <summary>Comprueba además el estado del spooler.</summary>
    Spooler = 4,

    /// <summary>Espera además la confirmación.</summary>
    Confirmation = 5
}
