// PinPad stand-in: checks the 32-hex security block GardeLix appends to each TCP request
// (16 hex dynamic data + 3DES-ECB of the fixed data under dynamic + right key).
using System.Security.Cryptography;

namespace Valvatra.Stubs.PinPad;

internal sealed class SecurityBlock(string fixedData, string rightKey)
{
    private readonly byte[] _fixedData = Convert.FromHexString(fixedData);

    public bool IsValid(string block)
    {
        if (block.Length != 32 || !block.All(Uri.IsHexDigit)) return false;
        using var tripleDes = TripleDES.Create();
        // Two-key 3DES (dynamic, right) given as the equivalent three-key form K1 K2 K1.
        tripleDes.Key = Convert.FromHexString(block[..16] + rightKey + block[..16]);
        var expected = tripleDes.EncryptEcb(_fixedData, PaddingMode.None);
        return Convert.ToHexString(expected).Equals(block[16..], StringComparison.OrdinalIgnoreCase);
    }
}
