namespace Valvatra.Pos.Agent.Capabilities.Session;

/// <summary>Códigos de error de las sesiones de caja.</summary>
public static class SessionErrors
{
    /// <summary>
    /// Codes share the session. prefix, and callers receive the exact string.
    /// </summary>
    public const string InvalidRequest = "session.invalid_request";
    public const string NotEnrolled = "session.not_enrolled";
    public const string SessionNotFound = "session.session_not_found";
    public const string AlreadyFrozen = "session.already_frozen";
}
