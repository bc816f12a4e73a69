namespace Valvatra.Pos.Agent.Contract;

/// <summary>Estado de autenticación de la credencial del agente.</summary>
public static class CredentialAuthStates
{
    public const string Unknown = "unknown";
    public const string Ok = "ok";
    public const string Rejected = "rejected";
}

/// <summary>Estado de la identidad del agente.</summary>
public static class IdentityStatuses
{
    /// <summary>
    /// Unenrolled and Quarantined match the pairing reject reasons with the same strings.
    /// </summary>
    public const string Enrolled = "enrolled";
    public const string Unenrolled = "unenrolled";
    public const string Quarantined = "quarantined";
}

/// <summary>Estado de aprovisionamiento del agente.</summary>
public static class ProvisioningStatuses
{
    /// <summary>
    /// Note the hyphen in un-provisioned. The value is compared as written, not derived from the
    /// constant name.
    /// </summary>
    public const string Provisioned = "provisioned";
    public const string UnProvisioned = "un-provisioned";
}
