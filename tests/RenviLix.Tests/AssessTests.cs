using System.Security.Cryptography;
using System.Text.Json;
using RenviLix.Client.Influencers;
using RenviLix.Client.Models;
using static RenviLix.Tests.EngineCommandTests;

namespace RenviLix.Tests;

/// <summary>The assess command against the service stand-in, and the rules it rests on.</summary>
[Collection("stand-ins")]
public class AssessTests(StandIns standIns) : InTemporaryDirectory
{
    private (int Code, string Out, string Err) Assess(string? key, params string[] args) =>
        Programs.Cli(root, new Dictionary<string, string?> { ["RENVILIX_API_URL"] = standIns.ServiceUrl, ["RENVILIX_API_KEY"] = key },
            ["assess", "--root", ".", "--handle", "@brand", "--csv", "m.csv", "--out", "d.json", .. args]);

    [Fact]
    public void AssessReportsTheValuationAndImportsTheMeasurements()
    {
        var result = Assess(null, "--campaign", "c1", "--region", "California", "--budget", "40", "--minimum", "50", "--max-posts", "3");
        Assert.Equal(0, result.Code);
        var report = Json(result.Out);
        var valuation = report.GetProperty("campaign").GetProperty("report").GetProperty("Measurement").GetProperty("Valuation");
        // A fee of 40 under the minimum of 50 is reported as not reasonable.
        Assert.Equal((40m, 50m, false), (valuation.GetProperty("Fee").GetDecimal(), valuation.GetProperty("Minimum").GetDecimal(), valuation.GetProperty("Reasonable").GetBoolean()));
        // Without --json, nothing is dispatched.
        Assert.Equal(JsonValueKind.Null, report.GetProperty("dispatch").ValueKind);
        Assert.StartsWith("CALL TO ACTION: ", report.GetProperty("marketDelivery").GetProperty("template").GetString());
        var import = report.GetProperty("import");
        Assert.Equal(3, import.GetProperty("Accepted").GetInt32());
        // Batches must be 32 lowercase hex bytes joined by dashes, the shape of one SHA-256
        // digest.
        Assert.Matches("^[0-9a-f]{2}(-[0-9a-f]{2}){31}$", import.GetProperty("batches").GetString());
        string[] rows = File.ReadAllLines(Path.Combine(root, "m.csv"));
        // Rows carry the lowercase hex SHA-256 of "handle:region" in place of the handle, which is
        // why the raw handle must appear nowhere in the file.
        string hash = Convert.ToHexString(SHA256.HashData("@brand:California"u8)).ToLowerInvariant();
        // One header line plus the three rows that --max-posts 3 allows.
        Assert.Equal(4, rows.Length);
        Assert.All(rows[1..], row => Assert.EndsWith($",{hash},California", row));
        Assert.DoesNotContain("@brand", File.ReadAllText(Path.Combine(root, "m.csv")));
        Assert.Equal(3, Json(File.ReadAllText(Path.Combine(root, "d.json"))).GetProperty("Accepted").GetInt32());
    }

    [Fact]
    public void DispatchFollowsJsonAndDryRunAndTheKeyFetchesTheTemplate()
    {
        var dispatched = Json(Assess("service-key", "--campaign", "c2", "--json", "--provider", "OpenAI", "--suggested-action", "follow", "--link", "https://example.invalid/a").Out).GetProperty("dispatch");
        Assert.Equal(("OpenAI", "c2"), (dispatched.GetProperty("Provider").GetString(), dispatched.GetProperty("Campaign").GetString()));
        Assert.Equal("[en] follow\n@brand: follow\nhttps://example.invalid/a", dispatched.GetProperty("Template").GetString());
        Assert.Equal(JsonValueKind.Null, Json(Assess(null, "--campaign", "c2", "--json", "--dry-run").Out).GetProperty("dispatch").ValueKind);
        var usage = Assess(null, "--region", "California");
        Assert.Equal(64, usage.Code);
        Assert.Contains("assess --root WORKDIR", usage.Out);
    }

    [Fact]
    public async Task MerkleRootFoldsBatchHashesPairwise()
    {
        string csv = Path.Combine(root, "rows.csv");
        // The second row has an unquoted comma, and the importer must keep "South, East" whole as
        // its region.
        File.WriteAllLines(csv, ["Observation,HandleHash,Region", "1,aa,North", "2,bb,South, East", "3,cc,West"]);
        var seen = new List<InfluencerCsvRow>();
        // A batch size of 1 makes every row its own Merkle leaf.
        var result = await new InfluencerCsvBatchImporter().ImportAsync(csv, 1, (row, _) =>
        {
            seen.Add(row);
            return Task.FromResult(new AssessResult { HandleHash = row.HandleHash, Region = row.Region });
        }, default);
        Assert.Equal(3, result.Accepted);
        Assert.Equal("South, East", seen[1].Region);
        // A leaf is the SHA-256 of its batch serialised as a JSON array.
        byte[] Leaf(InfluencerCsvRow row) => SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { new AssessResult { HandleHash = row.HandleHash, Region = row.Region } }));
        byte[] Pair(byte[] left, byte[] right) => SHA256.HashData([.. left, .. right]);
        // With three leaves the odd one is carried up unpaired: root = H(H(L0‖L1)‖L2).
        Assert.Equal(Pair(Pair(Leaf(seen[0]), Leaf(seen[1])), Leaf(seen[2])), result.MerkleRoot);
    }
}
