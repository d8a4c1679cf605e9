/*
 * Serves Blocks embedded as manifest resources: a JSON catalogue lists them, and each Block's
 * resource files under its id folder are packed into an in-memory zip when the type initialises.
 * Static fields initialise in textual order, so Resources must precede Catalogue, which must
 * precede Archives, because Archive reads through Files and Find. Callers get the catalogue, each
 * Block's files, copies of its cached zip and that zip's lowercase SHA-256 hex.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenviLix.Blocks;

public static class BundledBlocks
{
    public const string EngineVersion = "0.2.0";
    public const string WindowsArchive = $"RenviLix-{EngineVersion}-windows-x64.zip";
    private static readonly System.Reflection.Assembly Assembly = typeof(BundledBlocks).Assembly;
    /// <summary>
    /// Keys drop the RenviLixBlocks/ prefix after backslashes become slashes; names that collide once
    /// normalised throw during type initialisation.
    /// </summary>
    private static readonly Dictionary<string, string> Resources = Assembly.GetManifestResourceNames()
        .Where(static name => name.Replace('\\', '/').StartsWith("RenviLixBlocks/", StringComparison.Ordinal))
        .ToDictionary(
            static name => name.Replace('\\', '/')["RenviLixBlocks/".Length..],
            StringComparer.Ordinal);
    public static IReadOnlyList<CatalogueBlock> Catalogue { get; } = JsonSerializer.Deserialize<CatalogueBlock[]>(
        Read("catalogue.json"),
        new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    /// <summary>
    /// Duplicate catalogue ids make ToDictionary throw, which fails type initialisation.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Archives = Catalogue.ToDictionary(item => item.Id, item => Archive(item.Id));

    public static CatalogueBlock? Find(string id) => Catalogue.SingleOrDefault(item => item.Id == id);
    public static string Filename(CatalogueBlock block) => $"{block.Id}-{block.Version}.zip";
    /// <summary>
    /// Clone keeps callers from altering the cached bytes that Sha256 hashes; an unknown id throws
    /// KeyNotFoundException.
    /// </summary>
    public static byte[] Zip(string id) => (byte[])Archives[id].Clone();
    public static string Sha256(string id) => Convert.ToHexString(SHA256.HashData(Archives[id])).ToLowerInvariant();

    public static IEnumerable<KeyValuePair<string, byte[]>> Files(string id)
    {
        if (Find(id) is null)
        {
            throw new ArgumentException("Unknown bundled Block.", nameof(id));
        }

        foreach (var path in Resources.Keys
            .Where(path => path.StartsWith(id + "/", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            // Strips the id folder, so for id core the resource core/docs/a.md yields docs/a.md.
            yield return new KeyValuePair<string, byte[]>(path[(id.Length + 1)..], Read(path));
        }
    }

    private static byte[] Read(string path)
    {
        using var source = Assembly.GetManifestResourceStream(Resources[path])!;
        using var destination = new MemoryStream();
        source.CopyTo(destination);
        return destination.ToArray();
    }

    private static byte[] Archive(string id)
    {
        using var destination = new MemoryStream();
        // leaveOpen keeps destination usable after the archive is disposed; disposal writes the
        // central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(destination, ZipArchiveMode.Create, true))
        {
            foreach (var file in Files(id))
            {
                var entry = zip.CreateEntry(file.Key, CompressionLevel.Optimal);
                // A fixed timestamp instead of the clock keeps entry times identical across runs.
                entry.LastWriteTime = new DateTimeOffset(2026, 11, 16, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(file.Value);
            }
        }
        return destination.ToArray();
    }
}
