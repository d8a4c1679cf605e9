using System.Security.Cryptography;
using System.Text.Json;
using RenviLix.Client.Models;

namespace RenviLix.Client.Influencers;

public sealed record InfluencerCsvRow(string HandleHash, string Region);

public sealed record InfluencerCsvImportResult(int Accepted, byte[] MerkleRoot);

/// <summary>
/// Assesses every row of a measurement CSV in batches and seals the results under a Merkle root.
/// </summary>
public sealed class InfluencerCsvBatchImporter
{
    public async Task<InfluencerCsvImportResult> ImportAsync(string csvPath, int batchSize,
        Func<InfluencerCsvRow, CancellationToken, Task<AssessResult>> assess, CancellationToken ct)
    {
        // The header line is skipped; the columns are Observation, HandleHash and Region.
        var rows = (await File.ReadAllLinesAsync(csvPath, ct)).Skip(1).Where(line => line.Length > 0)
            .Select(line => line.Split(',', 3)).Select(parts => new InfluencerCsvRow(parts[1], parts[2])).ToArray();
        var level = new List<byte[]>();
        foreach (var batch in rows.Chunk(batchSize))
        {
            var results = new List<AssessResult>();
            foreach (var row in batch) results.Add(await assess(row, ct));
            level.Add(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(results)));
        }
        // Pairs are hashed together level by level; an odd last hash moves up unchanged. With no
        // rows the root is the hash of nothing.
        if (level.Count == 0) level.Add(SHA256.HashData([]));
        while (level.Count > 1)
            level = level.Chunk(2).Select(pair => pair.Length == 2 ? SHA256.HashData([.. pair[0], .. pair[1]]) : pair[0]).ToList();
        return new InfluencerCsvImportResult(rows.Length, level[0]);
    }
}
