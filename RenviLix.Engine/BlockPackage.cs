/*
 * Loads a Block directory into a package record, and moves Blocks into and out of a workspace.
 * Load reads block.yaml, or falls back to a legacy team.yaml. It validates either a team or a
 * skillset definition, reads each referenced prompt through EngineFiles.Inside, and hashes the
 * manifest, prompts and knowledge chunk hashes together. BlockTransfer.Install turns a bundled
 * name or an HTTPS URL into a file on disk, optionally checks its SHA-256, and passes it to
 * workspace.Install, then deletes any temporary copy. Pack installs a source into a throwaway
 * workspace and zips the installed result.
 */
namespace RenviLix.Engine;

public sealed record BlockPackage(string Id, string Kind, string Name, string Version, TeamPackage? Team, SkillPackage? Skill, KnowledgeBundle Knowledge)
{
    public static BlockPackage Load(string directory)
    {
        // Each prompt is resolved inside the Block directory and capped at 32768 bytes, and a
        // blank prompt is rejected rather than loaded as empty instructions.
        string ReadPrompt(string file)
        {
            string text = EngineFiles.ReadText(EngineFiles.Inside(directory, file), 32768);
            if (string.IsNullOrWhiteSpace(text)) throw new EngineException("Block prompt is empty: " + file);
            return text;
        }

        string? manifestPath = EngineFiles.Inside(directory, "block.yaml");
        // Without block.yaml the directory is read as a legacy team package, which yields kind
        // "team", no skill and an empty knowledge bundle.
        if (!File.Exists(manifestPath))
        {
            TeamPackage legacy = TeamPackage.LoadLegacy(directory);
            return new BlockPackage(legacy.Id, "team", legacy.Name, legacy.Version, legacy, null, new([], [], []));
        }
        // Both manifests present is ambiguous, so loading fails instead of picking one.
        if (File.Exists(EngineFiles.Inside(directory, "team.yaml"))) throw new EngineException("Use one manifest: block.yaml or legacy team.yaml, not both.");

        string yaml = EngineFiles.ReadText(manifestPath, 65536);
        BlockDefinition definition = EngineFiles.ReadYaml<BlockDefinition>(yaml);
        // The format string must match exactly, and the kind decides which of the two validation
        // branches below runs.
        if (definition.Format != "renvilix-block/v1" || definition.Kind is not ("team" or "skillset")) throw new EngineException("Expected renvilix-block/v1 with kind: team or kind: skillset.");
        // Called only for its throwing check; the returned ID is not used.
        EngineFiles.Id(definition.Id);
        // Null lists are rejected here so both branches can read Count directly; Name may be up to
        // 120 characters and Version up to 40.
        if (string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 120 || string.IsNullOrWhiteSpace(definition.Version) || definition.Version.Length > 40 || definition.Agents is null || definition.CompatibleTeams is null || definition.AgentPrompts is null)
            throw new EngineException("A Block needs a name, version and valid lists.");
        string instructions = ReadPrompt(definition.Instructions);
        // Knowledge is optional; when it is absent an empty bundle is used.
        KnowledgeBundle knowledge = definition.Knowledge is null ? new([], [], []) : KnowledgeReader.Read(EngineFiles.Inside(directory, definition.Knowledge));

        List<TeamAgent> agents = [];
        List<SkillPrompt> prompts = [];
        if (definition.Kind == "team")
        {
            // A team needs 1 to 32 Agents, so 0 or 33 fail, and it must leave the skillset-only
            // lists empty.
            if (definition.Agents.Count < 1 || definition.Agents.Count > 32 || definition.CompatibleTeams.Count != 0 || definition.AgentPrompts.Count != 0)
                throw new EngineException("A Team Block needs 1–32 Agents, without SkillSet compatibility or prompt bindings.");
            foreach (AgentDefinition agent in definition.Agents)
            {
                if (agent is null || string.IsNullOrWhiteSpace(agent.Name)) throw new EngineException("Each Agent needs an ID, name and prompt.");
                EngineFiles.Id(agent.Id);
                // Duplicates are found by a linear scan of the Agents accepted so far, which is at
                // most 32.
                if (agents.Any(item => item.Id == agent.Id)) throw new EngineException("Duplicate Agent ID in Block.");
                agents.Add(new(agent.Id, agent.Name, ReadPrompt(agent.Prompt)));
            }
        }
        else
        {
            // A skillset has no Agents, 1 to 16 compatible Teams and at most 128 bindings, and its
            // knowledge must hold at least one chunk, so a skillset without a knowledge directory
            // always fails here.
            if (definition.Agents.Count != 0 || definition.CompatibleTeams.Count is < 1 or > 16 || definition.AgentPrompts.Count > 128 || knowledge.Chunks.Count == 0) throw new EngineException("A SkillSet needs compatibleTeams and a knowledge directory containing concepts, without its own Agents.");
            HashSet<string> teamIds = [];
            foreach (TeamCompatibility item in definition.CompatibleTeams)
            {
                // HashSet.Add returns false for a repeated ID, so ID validation and the duplicate
                // check happen in one condition; Version is only checked for being non-blank.
                if (item is null || !teamIds.Add(EngineFiles.Id(item.Id)) || string.IsNullOrWhiteSpace(item.Version)) throw new EngineException("Each compatible Team needs a unique ID and exact version.");
            }
            foreach (AgentPromptBinding binding in definition.AgentPrompts)
            {
                // A binding's Team must be one of the IDs collected above, so membership also
                // proves that it is a valid ID.
                if (binding is null || !teamIds.Contains(binding.Team)) throw new EngineException("Skill prompt bindings must name a compatible Team.");
                EngineFiles.Id(binding.Agent);
                // Each (Team, Agent) pair may appear once, but the same Agent may be bound under
                // different Teams.
                if (prompts.Any(item => item.Team == binding.Team && item.Agent == binding.Agent)) throw new EngineException("Duplicate Skill prompt binding.");
                prompts.Add(new(binding.Team, binding.Agent, ReadPrompt(binding.Prompt)));
            }
        }
        // The hash covers the raw manifest, the main instructions, each Agent and skill prompt,
        // and each chunk hash, so editing any referenced file changes it even when the YAML does
        // not change.
        string hash = EngineFiles.Hash(yaml + "\n" + instructions + "\n" + string.Join("\n", agents.Select(agent => agent.Instructions)) + "\n" + string.Join("\n", prompts.Select(binding => binding.Instructions)) + "\n" + string.Join("\n", knowledge.Chunks.Select(chunk => chunk.Hash)));
        // Exactly one of team or skill is non-null, matching Kind.
        TeamPackage? team = definition.Kind == "team" ? new(definition.Id, definition.Name, definition.Version, instructions, agents, hash) { Knowledge = knowledge } : null;
        SkillPackage? skill = definition.Kind == "skillset" ? new(definition.Id, definition.Name, definition.Version, instructions, definition.CompatibleTeams, prompts, knowledge, hash) : null;
        return new(definition.Id, definition.Kind, definition.Name, definition.Version, team, skill, knowledge);
    }
}

public static class BlockTransfer
{
    /// <summary>
    /// Sources are tried in this order: an existing directory, a bundled catalogue name, an http or
    /// https URL, and otherwise the path as given. The result is whatever workspace.Install
    /// returns.
    /// </summary>
    public static async Task<string> Install(EngineWorkspace workspace, string source, string? sha256, CancellationToken ct)
    {
        // The checksum format is checked before any download or file access, and either letter
        // case is accepted.
        if (sha256 is not null && (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))) throw new EngineException("SHA-256 must contain exactly 64 hexadecimal characters.");
        if (Directory.Exists(source))
        {
            if (sha256 is not null) throw new EngineException("Checksums apply to ZIP files, not directories.");
            return workspace.Install(source);
        }

        string? temporary = null;
        try
        {
            // The bundled lookup runs before URL parsing, so a matching name is never treated as a
            // URL or a path.
            RenviLix.Blocks.CatalogueBlock? bundled = RenviLix.Blocks.BundledBlocks.Find(source);
            if (bundled is not null)
            {
                // The bundled ZIP is written under workspace.Data with a random name, and the
                // finally block removes it.
                temporary = EngineFiles.Inside(workspace.Data, "download-" + Guid.NewGuid().ToString("N") + ".zip");
                await File.WriteAllBytesAsync(temporary, RenviLix.Blocks.BundledBlocks.Zip(bundled.Id), ct);
                source = temporary;
            }
            else if (Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https")
            {
                // Plain http passes the outer test only so that it fails with this message instead
                // of being tried as a file path.
                if (uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) throw new EngineException("Block downloads require an HTTPS URL without credentials or a fragment.");
                // Redirects are disabled, so a 3xx reply counts as unsuccessful and is reported
                // with its status code.
                temporary = EngineFiles.Inside(workspace.Data, "download-" + Guid.NewGuid().ToString("N") + ".zip");
                using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(2) };
                using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode) throw new EngineException($"Block download returned HTTP {(int)response.StatusCode}. Use the direct HTTPS download URL or a local ZIP.");
                const long maxDownloadBytes = 16 * 1024 * 1024;
                // A missing Content-Length compares as false, so the streaming loop below enforces
                // the same limit.
                if (response.Content.Headers.ContentLength > maxDownloadBytes) throw new EngineException("Block download exceeds 16 MB.");
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source cancels the body read when either the caller's token fires or
                // two minutes pass.
                timeout.CancelAfter(TimeSpan.FromMinutes(2));
                await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using FileStream output = File.Create(temporary);
                byte[] buffer = new byte[8192];
                long total = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, timeout.Token)) != 0)
                {
                    // The running total is checked before each write, so the loop fails on the
                    // read that goes past 16,777,216 bytes and that chunk never reaches disk.
                    if ((total += count) > maxDownloadBytes) throw new EngineException("Block download exceeds 16 MB.");
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                }
                // The using declarations end with this block, so the file is closed before it is
                // hashed or installed.
                source = temporary;
            }
            if (sha256 is not null)
            {
                using FileStream stream = File.OpenRead(source);
                // ToHexString gives uppercase hex, so the comparison below ignores case.
                string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                // The check runs before Install, so a mismatch leaves the workspace unchanged.
                if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new EngineException("The ZIP does not match its expected SHA-256. Nothing was installed.");
            }
            return workspace.Install(source);
        }
        finally
        {
            // The temporary file is removed after success, failure or cancellation alike.
            if (temporary is not null && File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static void Pack(string source, string destination)
    {
        source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
        // The trailing separator keeps a sibling such as "block-out" beside "block" from counting
        // as inside it.
        if (destination.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new EngineException("Write the ZIP outside the source Block directory.");
        // An existing file is never overwritten.
        if (!destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || File.Exists(destination)) throw new EngineException("Choose a new .zip destination; existing downloads are not overwritten.");
        EngineFiles.EnsureNoLinks(Path.GetDirectoryName(destination)!);
        string sandbox = Path.Combine(Path.GetTempPath(), "renvilix-pack-" + Guid.NewGuid().ToString("N"));
        try
        {
            EngineWorkspace.Initialize(sandbox);
            // The sandbox's four-musketeers Block directory is deleted recursively before the
            // source is installed.
            Directory.Delete(Path.Combine(sandbox, "Blocks", "four-musketeers"), true);
            EngineWorkspace workspace = new(sandbox);
            // The ZIP is built from the installed copy, so whatever workspace.Install checks also
            // applies to packing.
            string id = workspace.Install(source);
            System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(workspace.Blocks, id), destination);
        }
        finally { if (Directory.Exists(sandbox)) Directory.Delete(sandbox, true); }
    }

}
