namespace Valvatra.EInvoice.Shared.AccessKey;

/// <summary>
/// Canonical identifiers of the authorisation source (<c>auth_source</c>) of a
/// voucher. Normalisation is case-insensitive, so a producer that emits the
/// source in lower-case resolves to the canonical form; anything that is not
/// the external issuer resolves to <see cref="Local"/>.
/// </summary>
public static class AccessKeySources
{
    public const string Local = "LOCAL";
    public const string ExternalIssuer = "EXTERNAL_ISSUER";

    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), ExternalIssuer, StringComparison.OrdinalIgnoreCase)
            ? ExternalIssuer
            : Local;

    /// <summary>
    /// Stricter than Normalize: a null or unknown value is invalid here, though Normalize maps it
    /// to Local. Both methods trim before comparing.
    /// </summary>
    public static bool IsValid(string? value)
        => string.Equals(value?.Trim(), Local, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value?.Trim(), ExternalIssuer, StringComparison.OrdinalIgnoreCase);
}
