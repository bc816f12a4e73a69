/*
 * Wraps the result of AccessKeyLayout.MatchesDocument as a single mismatch reason, where None
 * means success, so the struct's default value also reports IsMatch true.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public readonly record struct AccessKeyMatch(AccessKeyMismatch Mismatch)
{
    public static AccessKeyMatch Ok => new(AccessKeyMismatch.None);

    public static AccessKeyMatch Fail(AccessKeyMismatch mismatch) => new(mismatch);

    public bool IsMatch => Mismatch == AccessKeyMismatch.None;
}

public enum AccessKeyMismatch
{
    None = 0,
    CheckDigit = 1,
    EmissionDate = 2,
    DocumentType = 3,
    Ruc = 4,
    Environment = 5,
    Establishment = 6,
    EmissionPoint = 7,
    Sequential = 8,
    EmissionType = 9
}
