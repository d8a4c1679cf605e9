using System.Security.Cryptography;
using System.Text;

namespace RenviLix.Client.Aggregators.Instagram;

/// <summary>
/// Writes measurement rows for one watched handle. Rows carry the handle's SHA-256 hash, never the
/// handle itself; Region is the last column, so it may contain commas.
/// </summary>
public sealed class InstagramWatcher(string handle)
{
    public async Task WriteAsync(Stream stream, string region, int count)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(handle))).ToLowerInvariant();
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        await writer.WriteLineAsync("Observation,HandleHash,Region");
        for (int observation = 1; observation <= count; observation++)
            await writer.WriteLineAsync($"{observation},{hash},{region}");
    }
}
