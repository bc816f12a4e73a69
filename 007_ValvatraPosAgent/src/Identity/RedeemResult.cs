namespace Valvatra.Pos.Agent.Identity;

/// <summary>
/// Resultado tipado de una redención de enrollment (INV-POS-428). El consumidor lo distingue para reportar: <c>Failed</c> =
/// el vale no sirvió (permanente), <c>Unavailable</c> = no se pudo consultar al servidor (transitorio — el caller reintenta),
/// <c>Ok</c> = recredenciado.
/// </summary>
public enum RedeemOutcome
{
    /// <summary>El vale no sirvió (expirado, ya usado, inválido): falla permanente de esta redención.</summary>
    Failed = 1,

    /// <summary>No se pudo consultar al servidor (falla de red/transitoria): el caller reintenta, no da por fallida la caja.</summary>
    Unavailable = 2,

    /// <summary>Recredenciado: la credencial devuelta se persiste idéntica en disco (pos::INV-POS-058).</summary>
    Ok = 0,
}

/// <summary>
/// Resultado de una redención: la <see cref="Outcome"/> y, solo cuando es <see cref="RedeemOutcome.Ok"/>, la credencial que
/// devolvió el servidor. <c>Ok</c> sin credencial no existe.
/// </summary>
public sealed record RedeemResult(RedeemOutcome Outcome, RedeemedCredential? Credential = null);
