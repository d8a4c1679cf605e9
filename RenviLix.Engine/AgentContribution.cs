namespace RenviLix.Engine;

/// <summary>An Agent turn. It contains only the model's generated text, not prompts or context.</summary>
public sealed record AgentContribution(string TeamId, string AgentId, string Name, int Round, string Text, DateTimeOffset AtUtc);

/// <summary>Content retained after an assignment finishes. Credentials and raw prompts are not included.</summary>
public sealed class EngineRun
{
    public string Id { get; set; } = "";
    public string Project { get; set; } = "";
    public string Task { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// Stays "running" until TeamRunner sets "completed", "interrupted" or "failed"; every save
    /// writes the current value.
    /// </summary>
    public string Status { get; set; } = "running";
    public DateTimeOffset StartedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAtUtc { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Copied from the IEngineApi counters on every save, so these hold the totals at the last
    /// write.
    /// </summary>
    public int ApiCalls { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public Dictionary<string, string> TeamHashes { get; set; } = new();
    public Dictionary<string, string> SkillHashes { get; set; } = new();
    public List<AgentContribution> Contributions { get; set; } = new();
    public List<string> KnowledgeChunkIds { get; set; } = new();
}
