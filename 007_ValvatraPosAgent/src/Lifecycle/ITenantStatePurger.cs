namespace Valvatra.Pos.Agent.Lifecycle;

/// <summary>Borra el estado local ligado al inquilino.</summary>
public interface ITenantStatePurger
{
    /// <summary>
    /// Removes only the state tied to the tenant. The returned int reports what was purged.
    /// </summary>
    int PurgeTenantState();
}
