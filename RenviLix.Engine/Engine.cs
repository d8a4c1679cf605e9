/*
 * Sets up and manages a RenviLix workspace folder. The EngineWorkspace constructor reads
 * engine.yaml into EngineSettings, validates it and creates the Blocks, Teams, Knowledge and Data
 * folders. Its other members then resolve team and project folders, list installed Block packages,
 * take an exclusive lock file and install new packages. Initialize is static and builds a fresh
 * workspace with default settings and a bundled Block, so it must run before an EngineWorkspace is
 * constructed for that root. The three records at the end carry knowledge documents, their chunks
 * and load warnings.
 */
using System.IO.Compression;
using RenviLix.Blocks;
namespace RenviLix.Engine;
public sealed class EngineSettings {
    public void Validate() {
        // All ranges are inclusive at both ends, so MaxOutputTokens 128 passes and 127 throws.
        // Model is not checked here.
        if (MaxApiCalls is < 1 or > 1000 || MaxOutputTokens is < 128 or > 32000 || RequestTimeoutSeconds is < 10 or > 900 || KnowledgeResults is < 1 or > 20 || EmbeddingDimensions is < 1 or > 3072 || string.IsNullOrWhiteSpace(EmbeddingModel)) throw new EngineException("Invalid engine.yaml limits. See RenviLix.Engine/README.md for supported ranges.");
    }
    public string Model { get; set; } = "";
    public bool UseEmbeddings { get; set; } = true;
    public string EmbeddingModel { get; set; } = "text-embedding-3-small";
    public int EmbeddingDimensions { get; set; } = 512;
    public int MaxApiCalls { get; set; } = 32;
    public int MaxOutputTokens { get; set; } = 2000;
    public int RequestTimeoutSeconds { get; set; } = 180;
    public int KnowledgeResults { get; set; } = 8;
}
public sealed class EngineWorkspace {
    public string Root { get; }
    public string Blocks => EngineFiles.Inside(Root, "Blocks");
    public string Teams => EngineFiles.Inside(Root, "Teams");
    public string Knowledge => EngineFiles.Inside(Root, "Knowledge");
    public string Data => EngineFiles.Inside(Root, "Data");
    public EngineSettings Settings { get; }
    public EngineWorkspace(string root) {
        Root = Path.GetFullPath(root);
        // engine.yaml is read with a 65536 cap before validation, so bad limits stop construction
        // before any folder is created.
        Settings = EngineFiles.ReadYaml<EngineSettings>(EngineFiles.ReadText(EngineFiles.Inside(Root, "engine.yaml"), 65536));
        Settings.Validate();
        foreach (string path in new[] { Teams, Blocks, Knowledge, Data }) Directory.CreateDirectory(path);
    }
    public string TeamDirectory(string id) {
        // The Blocks path goes through EngineFiles.Id, while the legacy Teams path uses the raw
        // id.
        string primary = EngineFiles.Inside(Blocks, EngineFiles.Id(id)), legacy = EngineFiles.Inside(Teams, id);
        if (Directory.Exists(primary) && Directory.Exists(legacy)) throw new EngineException($"'{id}' exists in both Blocks and legacy Teams. Move one aside before selecting it.");
        // Blocks wins when it exists; otherwise the Teams path is returned even if that folder is
        // missing.
        return Directory.Exists(primary) ? primary : legacy;
    }
    public IEnumerable<BlockPackage> InstalledBlocks() {
        var seen = new HashSet<string>();
        // Blocks is scanned before Teams, each in ordinal name order. With "alpha" in both, the
        // Teams copy is the one that throws.
        foreach (string root in new[] { Blocks, Teams })
            foreach (string folder in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal)) {
                var pkg = BlockPackage.Load(folder);
                // Enumeration is lazy, so this throws only when the caller reaches the offending
                // folder, after earlier packages were already yielded.
                if (Path.GetFileName(folder) != pkg.Id || !seen.Add(pkg.Id)) throw new EngineException("Block IDs must match their directory and be unique across Blocks and Teams.");
                yield return pkg;
            }
    }
    public FileStream Lock() {
        // FileShare.None makes the returned stream the lock; it is held until the caller disposes
        // it.
        try { return new FileStream(EngineFiles.Inside(Data, "engine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new EngineException("Another Engine command is using this workspace. Wait for it to finish or stop it with Ctrl+C."); }
    }
    public string Project(string id) {
        string project = EngineFiles.Inside(Root, "Projects/" + EngineFiles.Id(id));
        Directory.CreateDirectory(project);
        return project;
    }
    public static void Initialize(string root) {
        root = Path.GetFullPath(root);
        EngineFiles.EnsureNoLinks(root);
        // An existing non-empty root is refused, so nothing in a live workspace is overwritten.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new EngineException("Choose a new or empty directory. Initialization will not overwrite an existing workspace.");
        Directory.CreateDirectory(root);
        foreach (string folder in new[] { "Blocks", "Teams", "Knowledge", "Projects", "Data" }) Directory.CreateDirectory(EngineFiles.Inside(root, folder));
        // These defaults match the EngineSettings initializers except model, which is left empty
        // for the user to fill in.
        File.WriteAllText(EngineFiles.Inside(root, "engine.yaml"), "# Enter a Responses API model ID available in your OpenAI API project.\r\n# Credentials are read only from OPENAI_API_KEY, never from this file.\r\nmodel: \"\"\r\nuseEmbeddings: true\r\nembeddingModel: text-embedding-3-small\r\nembeddingDimensions: 512\r\nmaxApiCalls: 32\r\nmaxOutputTokens: 2000\r\nrequestTimeoutSeconds: 180\r\nknowledgeResults: 8\n", EngineFiles.Utf8);
        File.WriteAllText(EngineFiles.Inside(root, ".gitignore"), "Data/\nProjects/\n", EngineFiles.Utf8);
        File.WriteAllText(EngineFiles.Inside(root, "Knowledge/index.md"), "# Customer knowledge\n\nPlace your Markdown or OKF concept files in this directory, with subdirectories if needed.\n", EngineFiles.Utf8);
        foreach (var file in BundledBlocks.Files("four-musketeers")) {
            string target = EngineFiles.Inside(root, "Blocks/four-musketeers/" + file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.WriteAllBytes(target, file.Value);
        }
        // Loading the bundled package at the end makes initialization fail if the written files do
        // not form a valid Block.
        BlockPackage.Load(EngineFiles.Inside(root, "Blocks/four-musketeers"));
    }
    public string Install(string source) {
        if (Directory.Exists(source)) {
            BlockPackage.Load(source);
            // A source folder that contains Data is refused, because staging is created inside
            // Data and would be copied into itself.
            if (Data.StartsWith(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new EngineException("Install from a separate Block directory, outside this workspace's Data directory.");
        }
        string staging = EngineFiles.Inside(Data, "install-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try {
            long total = 0; int count = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every file, from a folder or a ZIP, passes through here. The 257th file, a file over
            // 1048576 bytes, or a running total over 16777216 bytes all throw before anything is
            // written.
            void Write(string relative, Stream input, long length) {
                if (++count > 256 || length > 1048576 || (total += length) > 16777216) throw new EngineException("Block packages are limited to 256 text files, 1 MB per file and 16 MB total.");
                if (!names.Add(relative)) throw new EngineException("Block package contains duplicate file paths.");
                string ext = Path.GetExtension(relative).ToLowerInvariant();
                if (ext != ".md" && ext != ".txt" && ext != ".yaml" && ext != ".yml" && ext != ".json") throw new EngineException("Block packages contain text files only: .md, .txt, .yaml, .yml or .json.");
                string target = EngineFiles.Inside(staging, relative); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var output = File.Create(target); byte[] buffer = new byte[8192]; long written = 0; int n;
                // The declared length is enforced while copying: a stream that yields more bytes
                // than declared throws here.
                while ((n = input.Read(buffer)) > 0) { written += n; if (written > length || written > 1048576) throw new EngineException("Package file exceeds its declared size."); output.Write(buffer, 0, n); }
                // A stream that yields fewer bytes than declared is rejected after the copy.
                if (written != length) throw new EngineException("Package file is incomplete.");
            }
            if (Directory.Exists(source)) {
                foreach (string file in EngineFiles.Files(source)) using (var input = File.OpenRead(file)) Write(Path.GetRelativePath(source, file).Replace('\\', '/'), input, input.Length);
            } else {
                if (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || new FileInfo(source).Length > 16777216) throw new EngineException("Supply a Block directory or ZIP of at most 16 MB with block.yaml (or legacy team.yaml) at its root.");
                using var archive = ZipFile.OpenRead(source); if (archive.Entries.Count > 512) throw new EngineException("Too many ZIP entries.");
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // The high 16 bits hold Unix mode bits, where file type 0xA000 is a symbolic
                    // link; 0x400 in the low bits is the Windows reparse-point attribute.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new EngineException("Linked ZIP entries are not supported.");
                    // Directory entries write nothing: their path only goes through
                    // EngineFiles.Inside and the result is dropped. Write creates each file's
                    // parent folders.
                    if (entry.FullName.EndsWith('/')) EngineFiles.Inside(staging, entry.FullName.TrimEnd('/')); else using (Stream input = entry.Open()) Write(entry.FullName, input, entry.Length);
                }
            }
            // The second pass rereads every staged file as text, capped at 1 MB, and rejects any
            // NUL character.
            foreach (string file in EngineFiles.Files(staging)) if (EngineFiles.ReadText(file, 1048576).Contains('\0')) throw new EngineException("Block files must contain UTF-8 text, without NUL bytes.");
            var loaded = BlockPackage.Load(staging); string final = EngineFiles.Inside(Blocks, loaded.Id);
            // A Block ID already in either Blocks or Teams blocks installation, so an existing
            // package is never replaced.
            if (Directory.Exists(final) || Directory.Exists(EngineFiles.Inside(Teams, loaded.Id))) throw new EngineException($"Block '{loaded.Id}' already exists. Installation never overwrites edits. Move the existing package aside to replace it; project memory is retained.");
            // After the move the staging folder no longer exists, so the finally block deletes
            // only staging left by a failed install.
            Directory.Move(staging, final); return loaded.Id;
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }
}
/// <summary>
/// One loaded knowledge file: its metadata, Markdown body and outgoing link targets.
/// </summary>
public sealed record KnowledgeDocument(string Id, string Title, string Type, string Metadata, string Markdown, IReadOnlyList<string> Links);
/// <summary>
/// A slice of a document's text, tied to it by DocumentId, with a Hash of the slice.
/// </summary>
public sealed record KnowledgeChunk(string Id, string DocumentId, string Text, string Hash);
/// <summary>
/// Documents and chunks from one knowledge load, plus non-fatal warnings.
/// </summary>
public sealed record KnowledgeBundle(IReadOnlyList<KnowledgeDocument> Documents, IReadOnlyList<KnowledgeChunk> Chunks, IReadOnlyList<string> Warnings);
