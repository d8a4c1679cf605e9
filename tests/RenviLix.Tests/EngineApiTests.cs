/*
 * Exercises the engine's index, run and search paths against the OpenAI stub, both through the
 * renvilix command line and by calling OpenAiApi and KnowledgeSearch directly. Each test first
 * builds a workspace with init and an install of media-posts, then writes a model name into
 * engine.yaml so that calls can be made. The tests count the API calls a run spends and check that
 * indexed vectors are reused. They also check that limits and the workspace lock are enforced, and
 * that a missing key is reported.
 */
using RenviLix.Engine;
using static RenviLix.Tests.EngineCommandTests;

namespace RenviLix.Tests;

/// <summary>index and run through OpenAiApi against the OpenAI stand-in.</summary>
[Collection("stand-ins")]
public class EngineApiTests(StandIns standIns) : InTemporaryDirectory
{
    /// <summary>
    /// The stub's URL and a non-empty key go through the child's environment, so its API requests
    /// reach the stub.
    /// </summary>
    private (int Code, string Out, string Err) Engine(params string[] args) =>
        Programs.Cli(root, new Dictionary<string, string?> { ["OPENAI_API_KEY"] = "sk-test", ["OPENAI_BASE_URL"] = standIns.OpenAiUrl }, ["engine", .. args]);

    private string Workspace()
    {
        Engine("init", "ws");
        Engine("install", "media-posts", "--workspace", "ws");
        string settings = Path.Combine(root, "ws", "engine.yaml");
        // The model value in engine.yaml is empty after init; replacing it gives requests a model
        // name to send.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("model: \"\"", "model: stand-in-model"));
        return Path.Combine(root, "ws");
    }

    [Fact]
    public void IndexedVectorsAreReusedByARun()
    {
        string workspace = Workspace();
        // Indexing stores vectors for the skill set's three passages.
        var index = Json(Engine("index", "--workspace", "ws", "--skills", "media-posts").Out);
        Assert.Equal(3, index.GetProperty("cachedChunks").GetInt32());
        var result = Engine("run", "--workspace", "ws", "--task", "Write a post about hashtags", "--skills", "media-posts", "--rounds", "2");
        Assert.Equal(0, result.Code);
        // Round progress is written to standard error, while the JSON result goes to standard
        // output.
        Assert.Contains("Round 2/2 · Four Musketeers · d'Artagnan", result.Err);
        var run = Json(result.Out);
        Assert.Equal("completed", run.GetProperty("status").GetString());
        // Eight turns and one query embedding: the passages' vectors came from the index cache.
        Assert.Equal(9, run.GetProperty("apiCalls").GetInt32());
        // Contributions follow turn order, so index 7 is the eighth and last turn: d'Artagnan in
        // round 2.
        var last = run.GetProperty("contributions")[7];
        Assert.Equal(("dartagnan", 2), (last.GetProperty("agentId").GetString(), last.GetProperty("round").GetInt32()));
        Assert.Contains("Assignment: Write a post about hashtags", last.GetProperty("text").GetString());
        Assert.Equal("blocks/media-posts/hashtags#1", run.GetProperty("knowledge")[0].GetString());
        string id = run.GetProperty("id").GetString()!;
        // Each run writes three files named by its id under Projects/default/runs.
        foreach (string file in new[] { ".json", ".md", ".result.md" }) Assert.True(File.Exists(Path.Combine(workspace, "Projects", "default", "runs", id + file)));
        // The result file holds the last contribution's text followed by a newline.
        Assert.Equal(last.GetProperty("text").GetString() + "\n", File.ReadAllText(run.GetProperty("result").GetString()!));
    }

    [Fact]
    public void RunLimitsAreEnforcedBeforeAnyCall()
    {
        string workspace = Workspace();
        string settings = Path.Combine(workspace, "engine.yaml");
        // With maxApiCalls lowered to 4, two rounds of four agents plan 8 turns, so the run stops
        // with exit code 64 before spending anything.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("maxApiCalls: 32", "maxApiCalls: 4"));
        var tooMany = Engine("run", "--workspace", "ws", "--task", "x", "--rounds", "2");
        Assert.Equal((64, "The planned Agent turns exceed maxApiCalls. Select fewer Teams/rounds or change engine.yaml."), (tooMany.Code, tooMany.Err.Trim()));
        // While this test holds the workspace lock, another engine command is refused.
        using (new EngineWorkspace(workspace).Lock())
            Assert.Contains("Another Engine command is using this workspace", Engine("run", "--workspace", "ws", "--task", "x").Err);
    }

    [Fact]
    public async Task EmbeddingsRankPassagesThatShareWords()
    {
        string workspace = Workspace();
        var ws = new EngineWorkspace(workspace);
        var teams = TeamPackage.Select(ws, ["four-musketeers"]);
        var bundle = KnowledgeReader.Combine(KnowledgeReader.Read(ws.Knowledge), teams, SkillPackage.Select(ws, ["media-posts"], teams));
        using var http = new HttpClient();
        // The last argument caps this client at 2 API calls. Index and the first Find each spend
        // one, so the second Find exceeds the cap.
        var api = new OpenAiApi(http, standIns.OpenAiUrl, "sk-test", 2);
        var search = new KnowledgeSearch(ws, bundle, "scope");
        Assert.Equal(3, (await search.Index(api, default)).Vectors.Count);
        var matches = await search.Find("how many hashtags per post", api, default);
        Assert.Equal("blocks/media-posts/hashtags#1", matches[0].Chunk.Id);
        // The passage that shares words with the query scores higher than the next match.
        Assert.True(matches[0].Score > matches[1].Score);
        var error = await Assert.ThrowsAsync<EngineException>(() => search.Find("hooks", api, default));
        Assert.StartsWith("The command reached its limit of 2 API calls.", error.Message);
        // A whitespace-only key is refused with a message asking for OPENAI_API_KEY.
        var unauthorised = await Assert.ThrowsAsync<EngineException>(() => new OpenAiApi(http, standIns.OpenAiUrl, " ", 3).Embed(["x"], "m", 4, default));
        Assert.Equal("Set OPENAI_API_KEY in this terminal session before making API calls.", unauthorised.Message);
    }
}
