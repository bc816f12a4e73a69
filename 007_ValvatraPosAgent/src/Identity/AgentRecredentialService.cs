using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Lifecycle;
using Valvatra.Pos.Agent.Data;
using Microsoft.Extensions.Logging;

namespace Valvatra.Pos.Agent.Identity;

/// <summary>
/// Orquesta una auto-re-credencial: redime un vale contra el servidor y, si recredencia a ESTA misma caja,
/// persiste el secreto nuevo y levanta la compuerta OFFLINE-1 (marca unknown + EVT-024 + señal de resume).
/// Compartido por el endpoint local y el canal <c>recredential.consume</c> (Wave-13): no duplica la logica.
/// </summary>
public sealed class AgentRecredentialService : IAgentRecredentialService
{
    private readonly IEnrollmentGrantRedeemer _redeemer;
    private readonly IAgentIdentityStore _store;
    private readonly IDeviceCredentialStatus _credentialStatus;
    private readonly IAgentResumeSignal _resume;
    private readonly ILogger<AgentRecredentialService> _logger;

    public AgentRecredentialService(
        IEnrollmentGrantRedeemer redeemer,
        IAgentIdentityStore store,
        IDeviceCredentialStatus credentialStatus,
        IAgentResumeSignal resume,
        ILogger<AgentRecredentialService> logger)
    {
        _redeemer = redeemer;
        _store = store;
        _credentialStatus = credentialStatus;
        _resume = resume;
        _logger = logger;
    }

    public async Task<RecredentialOutcome> RecredentialAsync(string grant, CancellationToken cancellationToken = default)
    {
        // Both checks are needed. An enrolled flag with no stored identity, or an identity without
        // the flag, still returns NotEnrolled before any voucher is sent.
        var current = _store.GetIdentity();
        if (!_store.IsEnrolled || current is null)
        {
            return RecredentialOutcome.NotEnrolled;
        }

        // The server consumes the voucher during this call, so the enrollment check above must
        // come first. A later identity mismatch leaves the voucher spent with nothing saved.
        var redeem = await _redeemer.RedeemAsync(grant, cancellationToken);
        // Only Failed and Unavailable return early. Every other outcome falls through and is
        // treated as Ok carrying a credential.
        switch (redeem.Outcome)
        {
            case RedeemOutcome.Failed:
                return RecredentialOutcome.Failed;
            case RedeemOutcome.Unavailable:
                return RecredentialOutcome.Unavailable;
        }

        // OK, por construccion traen credencial. INV-POS-430: el vale debe ser de ESTA misma caja — un rebind
        // (clonar la MID para tomar la caja de otro) nunca persiste. El camino valido es re-inscribir con un
        // code de la caja destino, que corre el handoff ceremonial con el cuarentenado explicito.
        var credential = redeem.Credential!;
        // Any difference between the two identities rejects the secret, so matching the cash
        // register alone is not enough. Company, facility and operation point must match as well.
        if (credential.Identity != current)
        {
            _logger.LogWarning(
                "recredential: RECHAZADO — el vale redimió a la caja {IncomingCashRegister} (empresa {IncomingCompany}, "
                + "establecimiento {IncomingFacility}, punto {IncomingOp}) pero esta caja es {CurrentCashRegister} (empresa "
                + "{CurrentCompany}, establecimiento {CurrentFacility}, punto {CurrentOp}). No se persistió nada; eso es un "
                + "rebind. pos::INV-POS-430 / INV-POS-058.",
                credential.Identity.CashRegisterId, credential.Identity.CompanyId,
                credential.Identity.FacilityId, credential.Identity.OperationPointId,
                current.CashRegisterId, current.CompanyId, current.FacilityId, current.OperationPointId);
            return RecredentialOutcome.IdentityMismatch;
        }

        // Solo el secreto: la identidad ya es la misma. Outbox, source_id y estado del tenant intactos.
        _store.Save(credential.Identity, credential.Secret);

        // La credencial cambio, no acabo de validarse contra el servidor: EVT-024 + unknown + despertar.
        _credentialStatus.MarkUnknown();

        _logger.LogInformation(
            "recredential: credencial rotada in-place para la caja {CashRegisterId}; identidad, outbox y estado del "
            + "tenant intactos. pos::INV-POS-430.",
            current.CashRegisterId);

        // Signal only after Save and MarkUnknown, so the woken sync process sees both the new
        // secret and the unchecked state.
        _resume.Signal("credencial rotada");
        return RecredentialOutcome.Ok;
    }
}

/// <summary>
/// No-op para hosts de desarrollo que no registran el canal: devuelve <see cref="RecredentialOutcome.Unavailable"/>
/// (retryable), de modo que un server por error no dispara el termino de evidencia.
/// </summary>
public sealed class DisabledAgentRecredentialService : IAgentRecredentialService
{
    /// <summary>
    /// The grant is ignored and never sent. Unavailable keeps callers on the retry path.
    /// </summary>
    public Task<RecredentialOutcome> RecredentialAsync(string grant, CancellationToken cancellationToken = default)
        => Task.FromResult(RecredentialOutcome.Unavailable);
}
