namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// The opaque, PriroNor-delivered, device-specific V171 material for the Security Component
/// (modular SPEC §3.1/TECH §14.13): the fixed data + right key.
/// </summary>
public sealed record PriroNor171Material(string FixedData, string RightKey);

/// <summary>
/// Supplies the opaque V171 material (modular SPEC Anexo L §10.2, TECH §14.13.2).
/// </summary>
public interface IPriroNorMaterialSource
{
	/// <summary>The embedded V171 material, or null when not configured.</summary>
	PriroNor171Material? V171 { get; }
}

/// <summary>
/// The embedded V171 material; <see cref="V171"/> is null while the fixed data or the right
/// key is not set.
/// </summary>
public sealed class EmbeddedPriroNorMaterialSource : IPriroNorMaterialSource
{
	/// <summary>
	/// A single shared instance; the private constructor stops any other from being made.
	/// </summary>
	public static readonly EmbeddedPriroNorMaterialSource Instance = new();

	/// <summary>
	/// V171 is null whenever either value is empty or whitespace, so callers must handle missing
	/// material.
	/// </summary>
	private EmbeddedPriroNorMaterialSource()
	{
		string fixedData = string.Empty;
		string rightKey = string.Empty;

		V171 = string.IsNullOrWhiteSpace(fixedData) || string.IsNullOrWhiteSpace(rightKey)
			? null
			: new PriroNor171Material(fixedData, rightKey);
	}

	public PriroNor171Material? V171 { get; }
}
