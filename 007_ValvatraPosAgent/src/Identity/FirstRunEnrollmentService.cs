using Microsoft.Extensions.Logging;
using Valvatra.Pos.Agent.Capabilities.OfflineSync;
using Valvatra.Pos.Agent.Data;
using Valvatra.Pos.Agent.Lifecycle;

namespace Valvatra.Pos.Agent.Identity;

/// <summary>
/// Enrolls the agent on its first start: redeems the grant at the server, saves the identity and
/// its secret, marks the lifecycle enrolled and wakes the waiting loops. An enrolled agent answers
/// AlreadyEnrolled without sending the grant.
/// </summary>
public sealed class FirstRunEnrollmentService : IFirstRunEnrollmentService
{
    private readonly IEnrollmentGrantRedeemer _redeemer;
    private readonly IAgentIdentityStore _store;
    private readonly IAgentLifecycleStore _lifecycle;
    private readonly IDeviceCredentialStatus _credentialStatus;
    private readonly IAgentResumeSignal _resume;
    private readonly ILogger<FirstRunEnrollmentService> _logger;

    public FirstRunEnrollmentService(
        IEnrollmentGrantRedeemer redeemer,
        IAgentIdentityStore store,
        IAgentLifecycleStore lifecycle,
        IDeviceCredentialStatus credentialStatus,
        IAgentResumeSignal resume,
        ILogger<FirstRunEnrollmentService> logger)
    {
        _redeemer = redeemer;
        _store = store;
        _lifecycle = lifecycle;
        _credentialStatus = credentialStatus;
        _resume = resume;
        _logger = logger;
    }

    public async Task<EnrollmentOutcome> EnrollAsync(string grant, CancellationToken cancellationToken = default)
    {
        // This is checked first, so a restart with the grant still configured never sends it
        // again.
        if (_store.IsEnrolled)
        {
            return EnrollmentOutcome.AlreadyEnrolled;
        }

        var redeem = await _redeemer.RedeemAsync(grant, cancellationToken);
        // Only Failed and Unavailable return early, and both leave the agent unenrolled. Every
        // other outcome falls through as a success.
        switch (redeem.Outcome)
        {
            case RedeemOutcome.Failed:
                _logger.LogWarning("enrollment: el servidor rechazó el vale; el agente sigue sin enrolar.");
                return EnrollmentOutcome.Failed;
            case RedeemOutcome.Unavailable:
                _logger.LogWarning("enrollment: el servidor de enrolamiento no está disponible; el agente sigue sin enrolar.");
                return EnrollmentOutcome.Unavailable;
        }

        // A credential is assumed on every other outcome; a null here throws.
        var credential = redeem.Credential!;
        // The identity is saved before the lifecycle turns Enrolled and before the loops are
        // woken, so nothing resumes without a credential.
        _store.Save(credential.Identity, credential.Secret);
        _lifecycle.SetState(AgentLifecycleState.Enrolled);
        // The freshly saved secret has no known validity yet.
        _credentialStatus.MarkUnknown();
        _logger.LogInformation(
            "enrollment: agente enrolado como caja {CashRegisterId} de la empresa {CompanyId}.",
            credential.Identity.CashRegisterId, credential.Identity.CompanyId);
        // The signal comes last, once all enrollment state is written.
        _resume.Signal("agente enrolado");
        return EnrollmentOutcome.Ok;
    }
}
