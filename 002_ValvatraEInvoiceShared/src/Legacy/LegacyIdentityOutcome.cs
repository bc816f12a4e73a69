namespace Valvatra.EInvoice.Shared.Legacy;

/// <summary>
/// RUC-identity guard outcome of a legacy billing file: the own-RUC tag node
/// must be present, must be read from the file, and must equal the configured
/// company RUC. <see cref="Match"/> passes; every other value rejects the
/// legacy operation.
/// </summary>
public enum LegacyIdentityOutcome
{
    Match,
    /// <summary>
    /// The order follows the guard's checks: the tag is present, then readable, then equal.
    /// </summary>
    OwnTaxIdMissing,
    NoReadableTaxId,
    Mismatch
}
