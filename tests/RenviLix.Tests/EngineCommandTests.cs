/*
 * Runs the renvilix program as a child process in a temporary directory and checks its exit codes,
 * JSON output and error text for engine commands that need no API. Both OpenAI variables are set
 * empty, so these commands run without a key or endpoint. Most tests start with init and an
 * install of the bundled media-posts skill set. They then query blocks, teams, knowledge and
 * search, or preview a run. Exit code 64 marks usage and input errors throughout. The Json helper
 * is shared with EngineApiTests.
 */
using System.Text.Json;

namespace RenviLix.Tests;

/// <summary>The engine commands that need no API, run as the program.</summary>
public class EngineCommandTests : InTemporaryDirectory
{
    /// <summary>
    /// Empty values replace any key or base URL the child would otherwise inherit from the test
    /// runner's environment.
    /// </summary>
    private static readonly Dictionary<string, string?> NoApi = new() { ["OPENAI_API_KEY"] = "", ["OPENAI_BASE_URL"] = "" };

    private (int Code, string Out, string Err) Engine(params string[] args) => Programs.Cli(root, NoApi, ["engine", .. args]);

    /// <summary>
    /// Parses a command's standard output as JSON; EngineApiTests uses it through a static import.
    /// </summary>
    internal static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void HelpAndUsageExitWith64()
    {
        // With no subcommand, engine prints its usage on standard output and exits with 64.
        var help = Engine();
        Assert.Equal(64, help.Code);
        Assert.Contains("engine init <new-directory>", help.Out);
        // With no arguments at all, the program prints the top-level usage, which also lists
        // assess.
        var usage = Programs.Cli(root, NoApi);
        Assert.Equal(64, usage.Code);
        Assert.Contains("assess --root", usage.Out);
        Assert.Equal(0, Engine("init", "ws").Code);
        // An unknown subcommand exits with 64 even in a valid workspace.
        var unknown = Engine("frobnicate", "--workspace", "ws");
        Assert.Equal((64, "unknown engine command"), (unknown.Code, unknown.Err.Trim()));
    }

    [Fact]
    public void InitInstallsFourMusketeersForBlocksAndTeams()
    {
        Assert.Equal(0, Engine("init", "ws").Code);
        // A fresh workspace holds a single block, four-musketeers.
        var blocks = Json(Engine("blocks", "--workspace", "ws").Out).GetProperty("blocks");
        Assert.Equal("four-musketeers", Assert.Single(blocks.EnumerateArray()).GetProperty("id").GetString());
        var agents = Json(Engine("teams", "--workspace", "ws").Out).GetProperty("teams")[0].GetProperty("agents");
        // Agents are listed in their declared order.
        Assert.Equal(["athos", "porthos", "aramis", "dartagnan"], agents.EnumerateArray().Select(agent => agent.GetProperty("id").GetString()));
        // init refuses a directory that already has content.
        var again = Engine("init", "ws");
        Assert.Equal(64, again.Code);
        Assert.Contains("new or empty directory", again.Err);
    }

    [Fact]
    public void InstallBundledSkillSetVerifiesChecksumAndNeverOverwrites()
    {
        Engine("init", "ws");
        // A --sha256 that differs from the bundled digest fails with 64. It leaves no
        // Blocks/media-posts folder, and Data holds only the engine lock file.
        var wrong = Engine("install", "media-posts", "--workspace", "ws", "--sha256", new string('0', 64));
        Assert.Equal(64, wrong.Code);
        Assert.Contains("does not match its expected SHA-256", wrong.Err);
        Assert.False(Directory.Exists(Path.Combine(root, "ws", "Blocks", "media-posts")));
        Assert.All(Directory.EnumerateFileSystemEntries(Path.Combine(root, "ws", "Data")), path => Assert.EndsWith("engine.lock", path));
        // Passing the digest from BundledBlocks.Sha256 installs the block, and the reported file
        // count matches the files on disk.
        var installed = Json(Engine("install", "media-posts", "--workspace", "ws", "--sha256", RenviLix.Blocks.BundledBlocks.Sha256("media-posts")).Out);
        Assert.Equal("media-posts", installed.GetProperty("block").GetString());
        Assert.Equal(Directory.GetFiles(Path.Combine(root, "ws", "Blocks", "media-posts"), "*", SearchOption.AllDirectories).Length, installed.GetProperty("files").GetInt32());
        // Installing the same block again is refused rather than overwriting it.
        var twice = Engine("install", "media-posts", "--workspace", "ws");
        Assert.Equal(64, twice.Code);
        Assert.Contains("already exists", twice.Err);
    }

    [Fact]
    public void PackedBlockInstallsIntoAnotherWorkspace()
    {
        Engine("init", "ws");
        Engine("install", "media-posts", "--workspace", "ws");
        // pack reports the package kind and its three knowledge documents.
        var packed = Json(Engine("pack", "ws/Blocks/media-posts", "out.zip").Out);
        Assert.Equal(("SkillSet", 3), (packed.GetProperty("package").GetString(), packed.GetProperty("knowledge").GetInt32()));
        // Packing again to the out.zip written above fails with 64.
        Assert.Equal(64, Engine("pack", "ws/Blocks/media-posts", "out.zip").Code);
        Engine("init", "second");
        // The zip packed from the first workspace installs as a skill set in a second one.
        Assert.Equal(0, Engine("install", "out.zip", "--workspace", "second").Code);
        Assert.Contains(Json(Engine("blocks", "--workspace", "second").Out).GetProperty("blocks").EnumerateArray(), block => block.GetProperty("kind").GetString() == "skillset");
    }

    [Fact]
    public void KnowledgeAndSearchReadTheSelectedSkillSet()
    {
        Engine("init", "ws");
        Engine("install", "media-posts", "--workspace", "ws");
        var documents = Json(Engine("knowledge", "--workspace", "ws", "--skills", "media-posts").Out).GetProperty("documents");
        Assert.Contains(documents.EnumerateArray(), document => document.GetProperty("id").GetString() == "blocks/media-posts/hashtags" && document.GetProperty("type").GetString() == "concept");
        var matches = Json(Engine("search", "hashtags", "--workspace", "ws", "--skills", "media-posts").Out).GetProperty("matches");
        Assert.Equal("blocks/media-posts/hashtags#1", matches[0].GetProperty("passage").GetString());
        // Without --skills, the installed skill set's passages are not searched, so there are no
        // matches.
        Assert.Empty(Json(Engine("search", "hashtags", "--workspace", "ws").Out).GetProperty("matches").EnumerateArray());
    }

    [Fact]
    public void SelectionErrorsAreReported()
    {
        Engine("init", "ws");
        Engine("install", "media-posts", "--workspace", "ws");
        // Selecting a block with the wrong option makes the error name the correct option.
        var skillAsTeam = Engine("knowledge", "--workspace", "ws", "--teams", "media-posts");
        Assert.Equal((64, "This is a SkillSet; select it with --skills."), (skillAsTeam.Code, skillAsTeam.Err.Trim()));
        var teamAsSkill = Engine("knowledge", "--workspace", "ws", "--skills", "four-musketeers");
        Assert.Contains("is a Team; select it with --teams", teamAsSkill.Err);
        // search rejects --rounds as an option it does not take.
        Assert.Contains("unknown option --rounds", Engine("search", "x", "--workspace", "ws", "--rounds", "2").Err);
    }

    [Fact]
    public void PreviewPlansTheTurnsWithoutKeyOrRun()
    {
        Engine("init", "ws");
        Engine("install", "media-posts", "--workspace", "ws");
        // --preview plans the turns and knowledge passages without an API key, and it creates no
        // runs folder.
        var preview = Engine("run", "--workspace", "ws", "--task", "Posts on hashtags", "--skills", "media-posts", "--rounds", "2", "--preview");
        Assert.Equal(0, preview.Code);
        var plan = Json(preview.Out);
        var turns = plan.GetProperty("turns").EnumerateArray().Select(turn => $"{turn.GetProperty("round")}:{turn.GetProperty("agent").GetString()}").ToArray();
        Assert.Equal(8, turns.Length);
        // Four agents over two rounds give the 8 turns, ordered by round and then agent, from
        // Athos in round 1 to d'Artagnan in round 2.
        Assert.Equal(("1:four-musketeers/athos", "2:four-musketeers/dartagnan"), (turns[0], turns[^1]));
        Assert.Equal("blocks/media-posts/hashtags#1", plan.GetProperty("knowledge")[0].GetProperty("passage").GetString());
        Assert.False(Directory.Exists(Path.Combine(root, "ws", "Projects", "default", "runs")));
        // An empty --task counts as missing.
        var empty = Engine("run", "--workspace", "ws", "--task", "");
        Assert.Equal((64, "--task is required"), (empty.Code, empty.Err.Trim()));
        // Six rounds are refused with 64.
        Assert.Equal(64, Engine("run", "--workspace", "ws", "--task", "x", "--rounds", "6").Code);
    }
}
