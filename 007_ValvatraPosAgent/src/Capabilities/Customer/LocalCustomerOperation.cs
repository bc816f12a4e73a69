namespace Valvatra.Pos.Agent.Capabilities.Customer;

/// <summary>
/// Una operación <c>customer.*</c> encolada localmente: el agente le asignó un
/// identificador PROVISIONAL y persiste el cuerpo canónico hasta que se despacha AL HUB y
/// este confirma la aceptación. La clave de cliente permite reintentos idempotentes sin duplicar.
/// <para>
/// Estado del drenaje: pendiente → sincronizado; o en CUARENTENA (<see cref="DeadLetteredAtUtc"/>
/// marcado) cuando ya no se reintenta.
/// </para>
/// </summary>
/// <param name="ClientReference">Clave de idempotencia de negocio (clientReference).</param>
/// <param name="Operation">Tipo de operación encolada (p. ej. <c>create</c>).</param>
/// <param name="ProvisionalCustomerId">Identificador provisional negativo que ve el empleado.</param>
/// <param name="PayloadJson">Cuerpo canónico de la operación (sin la clave de idempotencia).</param>
/// <param name="CreatedAtUtc">Cuándo se encoló.</param>
/// <param name="DrainedAtUtc">Cuándo lo aceptó el hub; <c>null</c> si aún no se aceptó.</param>
/// <param name="AttemptCount">Intentos de drenaje.</param>
/// <param name="LastError">Código corto del último fallo, útil para diagnóstico.</param>
/// <param name="DeadLetteredAtUtc">Cuándo pasó a cuarentena; <c>null</c> = aún drenable.</param>
public sealed partial record LocalCustomerOperation(
    string ClientReference,
    string Operation,
    int ProvisionalCustomerId,
    string PayloadJson,
    DateTime CreatedAtUtc,
    DateTime? DrainedAtUtc,
    int AttemptCount,
    string? LastError,
    DateTime? DeadLetteredAtUtc)
{
    /// <summary>
    /// Estado derivado de las marcas: sincronizado, en cuarentena o pendiente. Nunca se
    /// persiste: se deriva de <see cref="DrainedAtUtc"/>/<see cref="DeadLetteredAtUtc"/>.
    /// </summary>
    public string State =>
        Drained
            ? "Drained"
            : DeadLettered
                ? "DeadLetter"
                : "Pending";
}
