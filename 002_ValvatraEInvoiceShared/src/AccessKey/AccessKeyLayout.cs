/*
 * Reads and checks 49-digit access keys by fixed character positions. Every reader first calls
 * IsWellFormed, so the extractors return null for null, wrong-length or non-digit input.
 * IsStructurallyValid also compares index 48 with AccessKeyCheckDigit.Compute over the first 48
 * characters. MatchesDocument runs that check, then compares segments against a header and a
 * company configuration.
 */
namespace Valvatra.EInvoice.Shared.AccessKey;

public static class AccessKeyLayout
{
    public const int Length = 49;

    /// <summary>
    /// Index map: emission date 0-7, document code 8-9, issuer RUC 10-22, environment 23, document
    /// number 24-38 (establishment 3, emission point 3, sequential 9), emission type 47, check
    /// digit 48; indices 39-46 are not read here.
    /// </summary>
    private const int IssuerRucOffset = 10;
    private const int IssuerRucLength = 13;
    private const int DocumentNumberOffset = 24;
    private const int DocumentNumberLength = 15;
    private const int EstablishmentLength = 3;
    private const int EmissionPointLength = 3;
    private const int SequentialLength = 9;
    private const int EmissionDateOffset = 0;
    private const int EmissionDateLength = 8;        // DDMMYYYY
    private const int DocumentCodeOffset = 8;
    private const int DocumentCodeLength = 2;
    private const int EnvironmentOffset = 23;
    private const int EmissionTypeOffset = 47;

    public static bool IsStructurallyValid(string? accessKey)
    {
        if (accessKey is null || !IsWellFormed(accessKey))
        {
            return false;
        }

        var payload = accessKey[..48];
        return accessKey[48] == AccessKeyCheckDigit.Compute(payload);
    }

    public static bool IsWellFormed(string? accessKey)
    {
        if (accessKey is null || accessKey.Length != Length)
        {
            return false;
        }

        foreach (var ch in accessKey)
        {
            if (!char.IsAsciiDigit(ch)) return false;
        }
        return true;
    }

    public static string? IssuerRuc(string? accessKey)
    {
        if (!IsWellFormed(accessKey))
        {
            return null;
        }

        // Extractors check only the key's shape and not its check digit, so a key with a wrong
        // final digit still yields its segments.
        return accessKey![IssuerRucOffset..(IssuerRucOffset + IssuerRucLength)];
    }

    public static string? DocumentNumber(string? accessKey)
    {
        if (!IsWellFormed(accessKey))
        {
            return null;
        }

        return accessKey![DocumentNumberOffset..(DocumentNumberOffset + DocumentNumberLength)];
    }

    public static string? Establishment(string? accessKey)
    {
        if (!IsWellFormed(accessKey))
        {
            return null;
        }

        // Establishment, emission point and sequential are consecutive slices of the 15-character
        // document number (3 + 3 + 9), so they start from its offset.
        return accessKey![DocumentNumberOffset..(DocumentNumberOffset + EstablishmentLength)];
    }

    public static string? EmissionPoint(string? accessKey)
    {
        if (!IsWellFormed(accessKey))
        {
            return null;
        }

        var offset = DocumentNumberOffset + EstablishmentLength;
        return accessKey![offset..(offset + EmissionPointLength)];
    }

    public static string? Sequential(string? accessKey)
    {
        if (!IsWellFormed(accessKey))
        {
            return null;
        }

        var offset = DocumentNumberOffset + EstablishmentLength + EmissionPointLength;
        return accessKey![offset..(offset + SequentialLength)];
    }

    public static AccessKeyMatch MatchesDocument(string? accessKey, AccessKeyHeader header, AccessKeyConfig config)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(config);

        // A null key, a malformed key and a wrong check digit all report CheckDigit, because
        // IsStructurallyValid does not tell them apart.
        if (!IsStructurallyValid(accessKey))
        {
            return AccessKeyMatch.Fail(AccessKeyMismatch.CheckDigit);
        }

        var key = accessKey!;
        // Checks run in this fixed order and return only the first mismatch, so reordering them
        // changes what a caller sees when several segments differ.
        if (!Segment(key, EmissionDateOffset, EmissionDateLength, header.FechaEmision))
            return AccessKeyMatch.Fail(AccessKeyMismatch.EmissionDate);
        if (!Segment(key, DocumentCodeOffset, DocumentCodeLength, header.CodDoc))
            return AccessKeyMatch.Fail(AccessKeyMismatch.DocumentType);
        if (!Segment(key, IssuerRucOffset, IssuerRucLength, config.Ruc))
            return AccessKeyMatch.Fail(AccessKeyMismatch.Ruc);
        if (!Segment(key, EnvironmentOffset, 1, config.Ambiente))
            return AccessKeyMatch.Fail(AccessKeyMismatch.Environment);
        if (!Segment(key, DocumentNumberOffset, EstablishmentLength, header.Establecimiento))
            return AccessKeyMatch.Fail(AccessKeyMismatch.Establishment);
        if (!Segment(key, DocumentNumberOffset + EstablishmentLength, EmissionPointLength, header.PuntoEmision))
            return AccessKeyMatch.Fail(AccessKeyMismatch.EmissionPoint);
        if (!Segment(key, DocumentNumberOffset + EstablishmentLength + EmissionPointLength, SequentialLength, header.Secuencial))
            return AccessKeyMatch.Fail(AccessKeyMismatch.Sequential);
        if (!Segment(key, EmissionTypeOffset, 1, config.TipoEmision))
            return AccessKeyMatch.Fail(AccessKeyMismatch.EmissionType);

        return AccessKeyMatch.Ok;
    }

    private static bool Segment(string key, int offset, int length, string? expected)
    {
        if (expected is null)
        {
            return false;
        }

        // Expected values are trimmed but never padded: " 001 " matches establishment 001, while
        // "1" fails. CompareOrdinal looks at no more than length characters, so the separate
        // length test rejects a longer value that shares the prefix, such as "0010" against 001. A
        // null expected value counts as a mismatch, not a skip.
        var actual = expected.Trim();
        return string.CompareOrdinal(key, offset, actual, 0, length) == 0
            && actual.Length == length;
    }
}
