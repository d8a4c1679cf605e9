/*
 * Loads Teams from directories. A directory with block.yaml goes through BlockPackage; otherwise
 * the legacy team.yaml path validates format, IDs, name, version and agent count and reads each
 * prompt file from inside the directory. The snapshot's hash covers the YAML text and all prompt
 * texts. Select loads several Teams by ID and rejects duplicate selections and directories whose
 * ID does not match their YAML.
 */
namespace RenviLix.Engine;

/// <summary>Immutable Team snapshot.</summary>
public sealed record TeamPackage(string Id, string Name, string Version, string Instructions,
    IReadOnlyList<TeamAgent> Agents, string Hash)
{
    /// <summary>
    /// Defaults to an empty bundle; the legacy loader never sets it.
    /// </summary>
    public KnowledgeBundle Knowledge { get; init; } = new([], [], []);
    public static TeamPackage Load(string directory)
    {
        // block.yaml takes precedence over team.yaml; a block with no Team is treated as a
        // SkillSet and rejected here.
        if (File.Exists(EngineFiles.Inside(directory, "block.yaml"))) return BlockPackage.Load(directory).Team ?? throw new EngineException("This is a SkillSet; select it with --skills.");
        return LoadLegacy(directory);
    }

    internal static TeamPackage LoadLegacy(string directory)
    {
        // team.yaml is read with a 64 KB cap, and each prompt file with a 32 KB cap in ReadPrompt.
        string raw = EngineFiles.ReadText(EngineFiles.Inside(directory, "team.yaml"), 64 * 1024);
        var definition = EngineFiles.ReadYaml<TeamDefinition>(raw);
        if (definition.Format != "renvilix-team/v1") throw new EngineException("Unsupported Team format. Expected renvilix-team/v1.");
        // Called for its validation of the Team ID; the returned value is not used.
        EngineFiles.Id(definition.Id);
        // A null Agents list also fails the count pattern.
        if (string.IsNullOrWhiteSpace(definition.Name) || string.IsNullOrWhiteSpace(definition.Version) || definition.Agents is not { Count: >= 1 and <= 32 })
            throw new EngineException("A Team needs a name, version and 1–32 Agents.");
        string instructions = ReadPrompt(definition.Instructions);
        var agents = new List<TeamAgent>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var agent in definition.Agents)
        {
            // IDs are compared ordinally, so "a" and "A" count as different Agents.
            if (agent is null || !ids.Add(EngineFiles.Id(agent.Id))) throw new EngineException("Each Agent needs a unique ID within its Team.");
            if (string.IsNullOrWhiteSpace(agent.Name)) throw new EngineException("Each Agent needs a name.");
            agents.Add(new TeamAgent(agent.Id, agent.Name, ReadPrompt(agent.Prompt)));
        }
        // The hash combines the raw YAML, the Team instructions and each Agent's instructions in
        // list order, so editing a prompt file changes it even when team.yaml is unchanged.
        return new TeamPackage(definition.Id, definition.Name, definition.Version, instructions, agents, EngineFiles.Hash(raw + "\n" + instructions + "\n" + string.Join("\n", agents.Select(agent => agent.Instructions))));

        string ReadPrompt(string relative)
        {
            // The relative path is resolved through EngineFiles.Inside against the Team directory.
            string text = EngineFiles.ReadText(EngineFiles.Inside(directory, relative), 32 * 1024);
            return string.IsNullOrWhiteSpace(text) ? throw new EngineException("Prompt is empty: " + relative) : text;
        }
    }

    public static IReadOnlyList<TeamPackage> Select(EngineWorkspace workspace, IEnumerable<string> ids)
    {
        var result = new List<TeamPackage>();
        foreach (string id in ids)
        {
            EngineFiles.Id(id);
            // Comparing with IDs that are already loaded works because the check below guarantees
            // each loaded Team's ID equals its selected ID.
            if (result.Any(team => team.Id == id)) throw new EngineException("Team selected twice: " + id);
            TeamPackage team = Load(workspace.TeamDirectory(id));
            if (team.Id != id) throw new EngineException("Team directory '" + id + "' does not match the ID in team.yaml.");
            result.Add(team);
        }
        // The count is checked only after loading, so an empty selection throws here, and a 17th
        // Team is loaded before the whole selection is rejected.
        return result.Count is >= 1 and <= 16 ? result : throw new EngineException("Select between 1 and 16 Teams.");
    }
}

/// <summary>
/// YAML mapping target for one Agent; empty-string defaults let missing keys fail the name and ID
/// checks instead of producing nulls.
/// </summary>
public sealed class AgentDefinition { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Prompt { get; set; } = ""; }

public sealed class TeamDefinition
{
    public string Format { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Instructions { get; set; } = "";
    public List<AgentDefinition> Agents { get; set; } = [];
}

public sealed record TeamAgent(string Id, string Name, string Instructions);
