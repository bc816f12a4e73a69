namespace Valvatra.Pos.Agent.Identity;

/// <summary>Enrolamiento del agente en su primer arranque.</summary>
public interface IFirstRunEnrollmentService
{
    Task<EnrollmentOutcome> EnrollAsync(string grant, CancellationToken cancellationToken = default);
}

/// <summary>
/// AlreadyEnrolled is kept apart from Failed, so a repeated first run is not reported as an error.
/// </summary>
public enum EnrollmentOutcome
{
    Ok,
    AlreadyEnrolled,
    Failed,
    Unavailable
}
