namespace Valvatra.Pos.Agent.Pairing;

/// <summary>Tokens de emparejamiento con la caja.</summary>
public interface IPairingTokenService
{
    /// <summary>
    /// Lifetime of an issued token, in seconds.
    /// </summary>
    int TokenTtlSeconds { get; }

    string Issue(long cashRegisterId, string credentialSecret);

    /// <summary>
    /// Needs the credentialSecret used by Issue. cashRegisterId is meaningful only when this
    /// returns true.
    /// </summary>
    bool TryValidate(string token, string credentialSecret, out long cashRegisterId);
}

/// <summary>Motivos de rechazo del emparejamiento.</summary>
public static class PairingRejectReasons
{
    public const string Unenrolled = "unenrolled";
    public const string IdentityMismatch = "identity-mismatch";
    public const string Quarantined = "quarantined";
}
