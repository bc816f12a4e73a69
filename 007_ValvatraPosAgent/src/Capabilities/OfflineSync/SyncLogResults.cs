/*
 * Result strings for sync log entries, one for success and one for failure.
 */
namespace Valvatra.Pos.Agent.Capabilities.OfflineSync;

public static class SyncLogResults
{
    public const string Succeeded = "Succeeded";
    public const string Failed = "Failed";
}
