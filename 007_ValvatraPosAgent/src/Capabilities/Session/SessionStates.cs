namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>Constantes de estado de una sesión de caja. String abierto en BD, no enum.</summary>
public static class SessionStates
{
    /// <summary>Apertura guardada aún no drenada.</summary>
    public const string PendingOpen = "PendingOpen";

    /// <summary>Apertura asentada; la caja está operativa.</summary>
    public const string Open = "Open";

    /// <summary>Cierre guardado aún no drenado.</summary>
    public const string PendingClose = "PendingClose";

    /// <summary>Cierre asentado; la caja queda cerrada.</summary>
    public const string Closed = "Closed";

    /// <summary>Falló de forma permanente; queda para revisión.</summary>
    public const string DeadLetter = "DeadLetter";

    /// <summary>Sustituida por otra sesión.</summary>
    public const string Superseded = "Superseded";
}
