namespace Valvatra.Pos.Agent.Update;

/// <summary>Settings of the update check, section <c>Agent:Update</c>.</summary>
public sealed class AgentUpdateOptions
{
    public const string SectionName = "Agent:Update";

    /// <summary>Off by default: with it off nothing checks on its own and check-update reports NotOperational.</summary>
    public bool Enabled { get; set; }

    /// <summary>Base URL of the feed: <c>{FeedUrl}/manifest.json</c> and <c>{FeedUrl}/{package}</c>.</summary>
    public string? FeedUrl { get; set; }

    /// <summary>Seconds between periodic checks; the status reports at least 60.</summary>
    public int IntervalSeconds { get; set; } = 3600;

    /// <summary>Windows service the applier starts again once the staged files are in place.</summary>
    public string ServiceName { get; set; } = "ValvatraPosAgent";
}
