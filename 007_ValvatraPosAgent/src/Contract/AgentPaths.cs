namespace Valvatra.Pos.Agent.Contract;

/// <summary>Where the agent keeps what it writes: database, keys, bridge runtime copy, logs.</summary>
public static class AgentPaths
{
    /// <summary>The setting Agent:StateRoot when given (see Program), else "state" under the content root.</summary>
    public static string? ConfiguredStateRoot { get; set; }

    public static string StateRoot(string contentRoot)
    {
        var root = string.IsNullOrWhiteSpace(ConfiguredStateRoot)
            ? Path.Combine(contentRoot, "state")
            : Path.GetFullPath(ConfiguredStateRoot, contentRoot);
        Directory.CreateDirectory(root);
        return root;
    }
}
