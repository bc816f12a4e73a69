namespace Valvatra.Pos.Agent.Provisioning;

/// <summary>Pide el reinicio del agente.</summary>
public interface IAgentRestartRequester
{
    void RequestRestart();
}

/// <summary>Comprueba que una autoridad se resuelve.</summary>
public interface IAuthorityProbe
{
    Task<bool> ResolvesAsync(string authority, CancellationToken cancellationToken = default);
}

/// <summary>Guarda el permiso de enrolamiento pendiente.</summary>
public interface IPendingEnrollmentStore
{
    void Save(string grant);

    /// <summary>
    /// Returns null when no enrollment grant is pending.
    /// </summary>
    string? Get();

    void Clear();
}

/// <summary>Escribe la configuración aprovisionada.</summary>
public interface IProvisioningConfigWriter
{
    void Write(ProvisioningBundle bundle);

    /// <summary>
    /// The file path that Write puts the bundle in.
    /// </summary>
    string TargetPath { get; }
}

/// <summary>Valida un permiso de reconfiguración.</summary>
public interface IReconfigureGrantValidator
{
    /// <summary>
    /// A null result means the grant did not validate.
    /// </summary>
    Task<int?> ValidateAsync(string grant, CancellationToken cancellationToken = default);
}
