// STAND-IN state of the back office stand-in: the seed, issued secrets and tokens, in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valvatra.Stubs.BackOffice;

public sealed record CashRegister(int CompanyId, long FacilityId, long OperationPointId, long CashRegisterId);

public sealed class BackOfficeState(JsonElement seed)
{
    public JsonElement Seed { get; } = seed;
    public object Gate { get; } = new();

    /// <summary>Enrollment codes already redeemed: each code serves once.</summary>
    public HashSet<string> UsedCodes { get; } = [];

    /// <summary>The one live secret of each cash register; a new redemption replaces it.</summary>
    public ConcurrentDictionary<long, string> Secrets { get; } = new();

    public ConcurrentDictionary<string, CashRegister> Tokens { get; } = new();

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// The cash register of a call that carries a live "Authorization: Bearer" token and the
    /// matching X-Tenant company; null otherwise.
    /// </summary>
    public CashRegister? Authorize(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !Tokens.TryGetValue(header["Bearer ".Length..], out var register))
        {
            return null;
        }

        return request.Headers["X-Tenant"].ToString() == register.CompanyId.ToString() ? register : null;
    }
}
