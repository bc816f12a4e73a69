namespace Valvatra.Pos.Agent.Update;

/// <summary>
/// The install folder's update markers. A version that was applied and failed is named in
/// <see cref="QuarantineFileName"/> so the check never stages it again.
/// </summary>
public static class UpdateApplier
{
    public const string QuarantineFileName = "update-quarantine.txt";

    /// <summary>The quarantined version named in the install folder, or null when there is none.</summary>
    public static string? ReadQuarantinedVersion(string installDir)
    {
        var path = Path.Combine(installDir, QuarantineFileName);
        if (!File.Exists(path)) return null;
        var version = File.ReadLines(path).FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(version) ? null : version;
    }
}
