using System.Security.Cryptography;
using System.Text;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.V171;

/// <summary>
/// Componente de seguridad estatico PriroNor 1.7.1. Devuelve 32 HEXA: dato dinamico
/// de 16 HEXA generado por el agente + DES(triple DES ECB) del dato fijo usando dinamico+derecha.
/// </summary>
public sealed class PriroNor171SecurityComponent(string fixedData, string rightKey) : ISecurityComponent
{
    /// <summary>El bloque no depende del mensaje: es el mismo componente estático.</summary>
    public string Generate(string message) => Generate();

    /// <summary>Un bloque es válido si su segunda mitad es el cifrado del dato fijo con su propia mitad dinámica.</summary>
    public bool Validate(string message, string block)
        => IsHex(block, 32)
           && string.Equals(block[16..], Encrypt(_fixedData, block[..16].ToUpperInvariant() + _rightKey), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both values must be exactly 16 hex chars, which is 8 bytes. Anything else throws when the
    /// component is built, not when Generate runs.
    /// </summary>
    private readonly string _fixedData = IsHex(fixedData, 16)
        ? fixedData.ToUpperInvariant()
        : throw new FormatException("El dato fijo del componente de seguridad debe ser HEXA de 16 caracteres.");

    private readonly string _rightKey = IsHex(rightKey, 16)
        ? rightKey.ToUpperInvariant()
        : throw new FormatException("La llave derecha del componente de seguridad debe ser HEXA de 16 caracteres.");

    public string Generate()
    {
        var dynamicData = GenerateDynamicData();
        // Result is 16 hex chars of dynamic data followed by 16 hex chars of cipher text, 32 in
        // total. The same dynamic data is also the left half of the key.
        return dynamicData + Encrypt(_fixedData, dynamicData + _rightKey);
    }

    private static string GenerateDynamicData()
    {
        // Draws a number from 0 to 999998. Its SHA-1 hex is cut to the first 16 chars, which is 8
        // key bytes.
        var value = RandomNumberGenerator.GetInt32(999999).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var hash = SHA1.HashData(Encoding.ASCII.GetBytes(value));
        return Convert.ToHexString(hash)[..16].ToUpperInvariant();
    }

    private static string Encrypt(string dataHex, string keyHex)
    {
        using var tripleDes = TripleDES.Create();
        // The 16-byte key is left plus right half, so it is used as two-key triple DES.
        tripleDes.KeySize = 128;
        tripleDes.Key = Convert.FromHexString(keyHex);
        tripleDes.Mode = CipherMode.ECB;
        // No padding is safe here because the fixed data is always exactly one 8-byte block.
        tripleDes.Padding = PaddingMode.None;

        using var encryptor = tripleDes.CreateEncryptor();
        var data = Convert.FromHexString(dataHex);
        return Convert.ToHexString(encryptor.TransformFinalBlock(data, 0, 8)).ToUpperInvariant();
    }

    private static bool IsHex(string value, int length)
        => value?.Length == length && value.All(Uri.IsHexDigit);
}
