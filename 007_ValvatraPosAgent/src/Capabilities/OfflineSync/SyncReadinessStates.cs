/*
 * Holds the two readiness state names used by offline sync.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public static class SyncReadinessStates
{
    public const string Provisioning = "Provisioning";
    public const string Ready = "Ready";
}
