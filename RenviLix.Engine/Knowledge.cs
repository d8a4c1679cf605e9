/*
 * Turns a directory of Markdown files into documents and searchable passages, merges customer,
 * team and skill bundles under scope prefixes, and ranks passages for a query. Read parses
 * optional YAML frontmatter and collects links. It splits each non-navigational file into
 * 1200-character passages, each with a header, then warns about relative .md links whose target ID
 * was not read. KnowledgeSearch ranks passages by cosine similarity of embeddings fetched from the
 * API and cached by passage hash in a JSON file per scope. It falls back to keyword counting when
 * embeddings are off or no API is given.
 */
using System.Text.Json;
using Markdig;
using Markdig.Syntax;
using YamlDotNet.RepresentationModel;

namespace RenviLix.Engine;

/// <summary>Reads and combines Markdown knowledge into documents and passages.</summary>
public static class KnowledgeReader
{
    /// <summary>
    /// Prefixes every ID with "customer" or "blocks/&lt;id&gt;", so a document "faq" in team
    /// "sales" becomes "blocks/sales/faq" and its links' scope stays distinct.
    /// </summary>
    public static KnowledgeBundle Combine(KnowledgeBundle customer, IReadOnlyList<TeamPackage> teams, IReadOnlyList<SkillPackage> skills)
    {
        var sources = new List<(string Scope, KnowledgeBundle Bundle)> { ("customer", customer) };
        sources.AddRange(teams.Select(team => ("blocks/" + team.Id, team.Knowledge)));
        sources.AddRange(skills.Select(skill => ("blocks/" + skill.Id, skill.Knowledge)));
        // The limits apply to the totals across all sources, so bundles that each passed Read's
        // limits can still fail here.
        if (sources.Sum(source => source.Bundle.Documents.Count) > 5000 ||
            sources.Sum(source => source.Bundle.Chunks.Count) > 60000)
            throw new EngineException("Combined knowledge exceeds this edition's limits (5,000 documents / 60,000 passages).");
        return new KnowledgeBundle(
            sources.SelectMany(source => source.Bundle.Documents.Select(doc =>
                doc with { Id = source.Scope + "/" + doc.Id })).ToArray(),
            sources.SelectMany(source => source.Bundle.Chunks.Select(chunk =>
            {
                // Prepending the source line changes the text, so the hash is recomputed; the same
                // passage in two scopes gets two hashes and two cache entries.
                string text = "Knowledge source: " + source.Scope + "/" + chunk.DocumentId + ".md\n" + chunk.Text;
                return new KnowledgeChunk(source.Scope + "/" + chunk.Id, source.Scope + "/" + chunk.DocumentId, text, EngineFiles.Hash(text));
            })).ToArray(),
            sources.SelectMany(source => source.Bundle.Warnings.Select(warning => source.Scope + ": " + warning)).ToArray());
    }

    public static KnowledgeBundle Read(string directory)
    {
        var documents = new List<KnowledgeDocument>();
        var chunks = new List<KnowledgeChunk>();
        var warnings = new List<string>();
        // Case-insensitive, so "Guide.md" and "guide.md" collide; the set is reused below to check
        // link targets.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (string path in EngineFiles.Files(directory).Where(path => path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)))
        {
            // Sizes are summed from the file system before reading, so the 64 MB cap counts bytes
            // on disk; the count check short-circuits first.
            if (documents.Count >= 5000 || (totalBytes += new FileInfo(path).Length) > 64L * 1024 * 1024)
                throw new EngineException("This Engine edition accepts at most 5,000 Markdown files and 64 MB of knowledge per workspace.");
            string relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            // Drops the ".md" extension, e.g. "teams/setup.md" gives the ID "teams/setup".
            string id = relative[..^3];
            if (!ids.Add(id)) throw new EngineException("Duplicate knowledge ID (case-insensitive): " + id);
            // CRLF is normalized first so the "---\n" opener and the exact "---" closing-line
            // match work for Windows files.
            string source = EngineFiles.ReadText(path, 1048576).Replace("\r\n", "\n");
            string body = source;
            string metadata = "";
            string type = "Markdown";
            string title = Path.GetFileNameWithoutExtension(path);
            // index.md and log.md are kept as documents for link checks but produce no passages
            // and need no type.
            bool navigational = Path.GetFileName(path).ToLowerInvariant() is "index.md" or "log.md";
            if (source.StartsWith("---\n", StringComparison.Ordinal))
            {
                string[] lines = source.Split('\n');
                // Searching from index 1 skips the opening delimiter; the closing line must be
                // exactly "---".
                int close = Array.FindIndex(lines, 1, line => line == "---");
                if (close < 0) throw new EngineException("Unclosed YAML frontmatter in " + relative + ".");
                metadata = string.Join('\n', lines[1..close]);
                body = string.Join('\n', lines[(close + 1)..]);
                try
                {
                    var stream = new YamlStream();
                    stream.Load(new StringReader(metadata));
                    // Exactly one YAML document with a mapping root is accepted; anything else is
                    // rejected.
                    if (stream.Documents.Count != 1 || stream.Documents[0].RootNode is not YamlMappingNode map)
                        throw new EngineException("YAML frontmatter must be a mapping in " + relative + ".");
                    // Yields null when the key is missing or its value is a list or mapping rather
                    // than a scalar.
                    string? Scalar(string name) => map.Children.TryGetValue(new YamlScalarNode(name), out YamlNode? node) && node is YamlScalarNode scalar ? scalar.Value : null;
                    // Without frontmatter the type stays "Markdown"; with frontmatter a missing
                    // type becomes "" and non-navigational files are rejected.
                    type = Scalar("type") ?? "";
                    if (!navigational && string.IsNullOrWhiteSpace(type)) throw new EngineException("OKF concept " + relative + " needs a non-empty type in its frontmatter.");
                    title = Scalar("title") ?? title;
                    if (title.Length > 256 || type.Length > 128) throw new EngineException("Title/type metadata is too long in " + relative + " (maximum 256/128 characters).");
                }
                catch (YamlDotNet.Core.YamlException) { throw new EngineException("Invalid YAML frontmatter in " + relative + "."); }
            }
            var markdown = Markdown.Parse(body, false);
            // Images and blank URLs are skipped and duplicate URLs collapsed.
            string[] links = markdown.Descendants<Markdig.Syntax.Inlines.LinkInline>()
                .Where(link => !link.IsImage && !string.IsNullOrWhiteSpace(link.Url)).Select(link => link.Url!).Distinct().ToArray();
            documents.Add(new KnowledgeDocument(id, title, type, metadata, body, links));
            if (navigational) continue;
            int ordinal = 0;
            int position = 0;
            // The header is repeated in every passage so each passage names its source on its own.
            string heading = $"Source: {relative}\nTitle: {title}\nType: {type}\n";
            string text = (metadata.Length > 0 ? "Metadata:\n" + metadata + "\n\n" : "") + body;
            while (position < text.Length)
            {
                // Example: a 3000-character text yields passages of 1200, 1200 and 600 characters
                // with IDs "#1", "#2", "#3"; the header is not counted toward 1200.
                const int length = 1200;
                int take = Math.Min(length, text.Length - position);
                // Never split a UTF-16 surrogate pair across passages.
                if (position + take < text.Length && char.IsHighSurrogate(text[position + take - 1])) take--;
                string passage = heading + text.Substring(position, take);
                chunks.Add(new KnowledgeChunk($"{id}#{++ordinal}", id, passage, EngineFiles.Hash(passage)));
                position += take;
            }
        }
        foreach (KnowledgeDocument document in documents)
        foreach (string link in document.Links)
        {
            // In-page anchors, absolute URIs and protocol-relative links are not knowledge links
            // and are skipped.
            if (link.StartsWith('#') || Uri.TryCreate(link, UriKind.Absolute, out _) || link.StartsWith("//", StringComparison.Ordinal)) continue;
            // Strips any fragment or query before checking the extension.
            string target = link.Split('#', '?')[0];
            if (!target.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
            // The linking document's folder is the base, so relative links resolve against it.
            string prefix = document.Id.Contains('/') ? document.Id[..(document.Id.LastIndexOf('/') + 1)] : "";
            // A placeholder base URI lets Uri resolve "./" and "../"; document "guides/setup"
            // linking "../faq.md" resolves to "faq", and unescaping turns "%20" back into spaces.
            Uri resolved = new(new Uri("https://bundle.invalid/" + prefix), target);
            string resolvedTarget = Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/'))[..^3];
            // Unresolved links only add a warning; reading still succeeds.
            if (!ids.Contains(resolvedTarget)) warnings.Add(document.Id + ": unresolved knowledge link " + link);
        }
        return new KnowledgeBundle(documents, chunks, warnings);
    }
}

/// <summary>
/// Serialized as JSON; Vectors maps passage hash to its embedding.
/// </summary>
public sealed class EmbeddingCache
{
    /// <summary>
    /// Any value other than 1 makes Index discard the whole cache.
    /// </summary>
    public int Format { get; set; } = 1;
    public string Model { get; set; } = "";
    public int Dimensions { get; set; }
    public Dictionary<string, float[]> Vectors { get; set; } = new();
}

public sealed record KnowledgeMatch(KnowledgeChunk Chunk, double Score);

public sealed class KnowledgeSearch(EngineWorkspace workspace, KnowledgeBundle bundle, string scope = "")
{
    public async Task<EmbeddingCache> Index(IEngineApi api, CancellationToken ct)
    {
        // Each scope keeps its own cache file.
        string cachePath = EngineFiles.Inside(workspace.Data, scope.Length == 0
            ? "embeddings.json"
            : "embeddings-" + EngineFiles.Hash(scope)[..24] + ".json");
        // The cache file name hashes the scope, truncated to 24 characters.
        EmbeddingCache cache;
        try
        {
            // A file holding JSON null deserializes to null, which the check below replaces with
            // an empty cache.
            cache = File.Exists(cachePath) ? JsonSerializer.Deserialize<EmbeddingCache>(EngineFiles.ReadText(cachePath, 256 * 1024 * 1024), EngineFiles.Json)! : new EmbeddingCache();
        }
        catch (JsonException) { throw new EngineException("The embedding cache is unreadable. Move Data/embeddings.json aside and run index again."); }
        // Changing the model or dimension setting discards every stored vector.
        if (cache is null || cache.Format != 1 || cache.Model != workspace.Settings.EmbeddingModel || cache.Dimensions != workspace.Settings.EmbeddingDimensions)
        {
            cache = new EmbeddingCache { Model = workspace.Settings.EmbeddingModel, Dimensions = workspace.Settings.EmbeddingDimensions };
        }
        cache.Vectors ??= new();
        HashSet<string> current = bundle.Chunks.Select(chunk => chunk.Hash).ToHashSet(StringComparer.Ordinal);
        // Removes vectors for passages no longer present, of the wrong length, or with NaN or
        // infinite values.
        foreach (string key in cache.Vectors.Keys.Where(key => !current.Contains(key) || cache.Vectors[key] == null || cache.Vectors[key].Length != cache.Dimensions || cache.Vectors[key].Any(value => !float.IsFinite(value))).ToArray()) cache.Vectors.Remove(key);
        // DistinctBy embeds identical passages once, since they share a hash.
        KnowledgeChunk[] missing = bundle.Chunks.DistinctBy(chunk => chunk.Hash).Where(chunk => !cache.Vectors.ContainsKey(chunk.Hash)).ToArray();
        // Batches of 32; the cache is written after each batch so completed work survives a later
        // failure or cancellation.
        foreach (KnowledgeChunk[] batch in missing.Chunk(32))
        {
            IReadOnlyList<float[]> vectors = await api.Embed(batch.Select(chunk => chunk.Text).ToArray(), cache.Model, cache.Dimensions, ct);
            // Vectors are paired with passages by position in the batch.
            for (int index = 0; index < batch.Length; index++) cache.Vectors[batch[index].Hash] = vectors[index];
            EngineFiles.WriteJson(cachePath, cache);
        }
        // This final write also persists the pruning when no batch ran.
        EngineFiles.WriteJson(cachePath, cache);
        return cache;
    }

    public async Task<IReadOnlyList<KnowledgeMatch>> Find(string query, IEngineApi? api, CancellationToken ct)
    {
        if (bundle.Chunks.Count == 0) return [];
        // With embeddings disabled or no API, ranking falls back to keyword counting.
        if (!workspace.Settings.UseEmbeddings || api is null) return Keywords(query);
        EmbeddingCache cache = await Index(api, ct);
        // The query is truncated to 1200 characters, the same as a passage's body slice.
        string queryText = query.Length > 1200 ? query[..1200] : query;
        IReadOnlyList<float[]> vectors = await api.Embed([queryText], cache.Model, cache.Dimensions, ct);
        // Index has filled a vector for every passage hash, so the lookup does not miss.
        return bundle.Chunks
            .Select(chunk => new KnowledgeMatch(chunk, Cosine(vectors[0], cache.Vectors[chunk.Hash])))
            .OrderByDescending(match => match.Score).ThenBy(match => match.Chunk.Id, StringComparer.Ordinal)
            .Take(workspace.Settings.KnowledgeResults).ToArray();
    }

    /// <summary>
    /// Scores each passage by how many distinct query terms of two or more letters or digits it
    /// contains, case-insensitively; "Reset the VPN" gives "reset", "the", "vpn", and a passage
    /// with "reset" and "vpn" scores 2. Header text counts too.
    /// </summary>
    public IReadOnlyList<KnowledgeMatch> Keywords(string query)
    {
        string[] terms = System.Text.RegularExpressions.Regex.Matches(query.ToLowerInvariant(), @"[\p{L}\p{N}]{2,}")
            .Select(match => match.Value).Distinct().ToArray();
        return bundle.Chunks
            .Select(chunk => new KnowledgeMatch(chunk, terms.Count(term => chunk.Text.Contains(term, StringComparison.OrdinalIgnoreCase))))
            .Where(match => match.Score > 0)
            .OrderByDescending(match => match.Score).ThenBy(match => match.Chunk.Id, StringComparer.Ordinal)
            .Take(workspace.Settings.KnowledgeResults).ToArray();
    }

    /// <summary>
    /// Accumulates in double; a zero vector returns 0 instead of NaN. Example: [1,0] and [1,1] give
    /// 1/√2 ≈ 0.707.
    /// </summary>
    public static double Cosine(float[] left, float[] right)
    {
        if (left.Length != right.Length) throw new EngineException("Embedding dimensions differ.");
        double dot = 0, a = 0, b = 0;
        for (int index = 0; index < left.Length; index++)
        {
            dot += left[index] * (double)right[index]; a += left[index] * (double)left[index]; b += right[index] * (double)right[index];
        }
        return a == 0 || b == 0 ? 0 : dot / Math.Sqrt(a * b);
    }
}
