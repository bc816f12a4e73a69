namespace Valvatra.Pos.Agent.Identity;

/// <summary>
/// No-op para hosts de desarrollo que no registran el canal: devuelve <see cref="RedeemOutcome.Unavailable"/>, de modo que
/// <c>recredential.consume</c> responde ok:false/NETWORK_UNAVAILABLE (falla segura, retryable) — nunca crashea el servidor
/// y, crucialmente, NO dispara el termino de evidencia (Unavailable es retryable, ver RecredentialOutcome).
/// </summary>
public sealed class DisabledEnrollmentGrantRedeemer : IEnrollmentGrantRedeemer
{
    /// <summary>
    /// Unavailable rather than Failed keeps callers on the retryable path, so a host without the
    /// channel never treats the voucher as definitively rejected.
    /// </summary>
    public Task<RedeemResult> RedeemAsync(string grant, CancellationToken cancellationToken = default)
        => Task.FromResult(new RedeemResult(RedeemOutcome.Unavailable));
}
