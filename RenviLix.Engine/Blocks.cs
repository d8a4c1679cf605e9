/*
 * Defines the manifest shapes for blocks and the SkillSet package chosen for a run. Select turns
 * requested SkillSet IDs into loaded packages. It loads each one from the workspace's blocks
 * directory and checks it against the Teams already chosen. It returns them in request order.
 */
namespace RenviLix.Engine;

public sealed class TeamCompatibility
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class AgentPromptBinding
{
    public string Team { get; set; } = "";
    public string Agent { get; set; } = "";
    public string Prompt { get; set; } = "";
}

public sealed class BlockDefinition
{
    public string Format { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Instructions { get; set; } = "";
    public string? Knowledge { get; set; }
    public List<AgentDefinition> Agents { get; set; } = [];
    public List<TeamCompatibility> CompatibleTeams { get; set; } = [];
    public List<AgentPromptBinding> AgentPrompts { get; set; } = [];
}

/// <summary>A reusable SkillSet instructions block addressed to one team member.</summary>
public sealed record SkillPrompt(string Team, string Agent, string Instructions);

/// <summary>A versioned SkillSet package with optionally injected knowledge.</summary>
public sealed record SkillPackage(
    string Id,
    string Name,
    string Version,
    string Instructions,
    IReadOnlyList<TeamCompatibility> CompatibleTeams,
    IReadOnlyList<SkillPrompt> AgentPrompts,
    KnowledgeBundle Knowledge,
    string Hash)
{
    /// <summary>
    /// Matches only when one listed entry equals both the Team's ID and its Version exactly, so a
    /// listed version 1.0 does not cover the same Team at 1.1.
    /// </summary>
    public bool AppliesTo(TeamPackage team) =>
        CompatibleTeams.Any(item => item.Id == team.Id && item.Version == team.Version);

    public static IReadOnlyList<SkillPackage> Select(
        EngineWorkspace workspace,
        IEnumerable<string> ids,
        IReadOnlyList<TeamPackage> teams)
    {
        var skills = new List<SkillPackage>();
        foreach (var id in ids)
        {
            EngineFiles.Id(id);
            // Duplicates are caught before loading, by comparing against the SkillSets already
            // accepted earlier in this call.
            if (skills.Any(item => item.Id == id))
                throw new EngineException("SkillSet selected twice: " + id);
            var block = BlockPackage.Load(EngineFiles.Inside(workspace.Blocks, id));
            // A block whose Skill is null is a Team, as the error message states, so it cannot be
            // selected here.
            var skill = block.Skill ?? throw new EngineException("'" + id + "' is a Team; select it with --teams.");
            if (skill.Id != id) throw new EngineException("Block directory does not match its manifest ID.");
            if (!teams.Any(skill.AppliesTo))
                throw new EngineException($"SkillSet '{id}' is not compatible with any selected Team version. See engine blocks.");
            foreach (var binding in skill.AgentPrompts)
            {
                // A binding is skipped when its Team is not selected or is at an incompatible
                // version. Only a matched Team must contain the named Agent. SingleOrDefault
                // throws if more than one selected Team matches.
                var team = teams.SingleOrDefault(team => team.Id == binding.Team && skill.AppliesTo(team));
                if (team is not null && !team.Agents.Any(agent => agent.Id == binding.Agent))
                    throw new EngineException($"SkillSet '{id}' addresses an Agent missing from Team '{team.Id}': {binding.Agent}.");
            }
            skills.Add(skill);
        }
        // The limit is checked after all loads, so with nine IDs every block is still loaded and
        // validated before the run is refused.
        if (skills.Count > 8) throw new EngineException("Select at most eight SkillSets per run.");
        return skills;
    }
}
