using Valvatra.EInvoice.Shared.AccessKey;
using Xunit;

namespace Valvatra.Libraries.Tests;

/// <summary>002: building an access key from a header plus the company's config, reading it back, bad keys.</summary>
public sealed class AccessKeyTests
{
    /// <summary>
    /// Its four values reappear in the expected key: the first right after the document type, the
    /// last three just before the check digit.
    /// </summary>
    private static readonly AccessKeyConfig Config = new("1790012345001", "1", "12345678", "1");

    private sealed class OneCompany : IAccessKeyConfigSource
    {
        /// <summary>
        /// Any company other than 1 throws, so the test fails if the service looks up the wrong
        /// company.
        /// </summary>
        public Task<AccessKeyConfig> ResolveAsync(int companyId, CancellationToken ct = default) =>
            Task.FromResult(companyId == 1 ? Config : throw new KeyNotFoundException());
    }

    [Fact]
    public async Task Generated_key_has_49_digits_a_mod11_check_digit_and_parses_back_into_its_parts()
    {
        // 03:30 UTC on 1 March is still 28 February in Ecuador.
        var header = new AccessKeyHeader(FiscalEmissionDate.ForUtcInstant(new DateTime(2025, 3, 1, 3, 30, 0, DateTimeKind.Utc)),
            "01", "001", "002", "000000123");

        var key = await new AccessKeyService(new OneCompany(), new AccessKeyComputer()).GenerateAsync(1, header);

        // Check digit worked out by hand: weights 2..7 from the right give 11 - 0 -> '0'.
        Assert.Equal("28022025" + "01" + "1790012345001" + "1" + "001002000000123" + "12345678" + "1" + "0", key);
        Assert.True(AccessKeyLayout.IsStructurallyValid(key));
        Assert.Equal(new DateOnly(2025, 2, 28), FiscalEmissionDate.FromAccessKey(key));
        Assert.Equal("1790012345001", AccessKeyLayout.IssuerRuc(key));
        Assert.Equal(("001", "002", "000000123"),
            (AccessKeyLayout.Establishment(key), AccessKeyLayout.EmissionPoint(key), AccessKeyLayout.Sequential(key)));
        Assert.True(AccessKeyLayout.MatchesDocument(key, header, Config).IsMatch);
        Assert.Equal(AccessKeyMismatch.Sequential,
            AccessKeyLayout.MatchesDocument(key, header with { Secuencial = "000000124" }, Config).Mismatch);
    }

    [Fact]
    public void Bad_keys_are_reported_invalid_and_non_ascii_digits_never_make_a_key()
    {
        // The same 49 digits the first test builds; the final 0 is the check digit, so ending in 1
        // instead makes it wrong while the key stays well formed.
        const string good = "2802202501179001234500110010020000001231234567810";

        Assert.False(AccessKeyLayout.IsStructurallyValid(good[..48] + "1"));  // wrong check digit
        Assert.True(AccessKeyLayout.IsWellFormed(good[..48] + "1"));
        Assert.False(AccessKeyLayout.IsStructurallyValid(good[..48]));        // 48 digits
        // Index 47 turns into 'X'. One non-digit is enough for IssuerRuc to give null, even though
        // the length is still 49.
        Assert.Null(AccessKeyLayout.IssuerRuc(good[..47] + "X0"));
        Assert.Equal(AccessKeyMismatch.CheckDigit, AccessKeyLayout.MatchesDocument(good[..48] + "1",
            new AccessKeyHeader("28022025", "01", "001", "002", "000000123"), Config).Mismatch);

        // An Arabic-Indic ٣ is a Unicode digit but not an ASCII one.
        var segments = new AccessKeySegments("28022025", "01", "1790012345001", "1", "001", "002", "00000012٣", "12345678", "1");
        Assert.Throws<ArgumentException>(() => new AccessKeyComputer().Compute(segments));
    }
}
