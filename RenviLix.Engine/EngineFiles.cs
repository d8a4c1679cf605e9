/*
 * Shared file helpers that keep engine reads and writes under a given root. Id validates
 * identifiers. Inside resolves a relative path under a root, rejecting traversal, Windows-reserved
 * names and links, and Files walks a tree in ordinal order and refuses links. ReadText and
 * ReadYaml load size-capped strict UTF-8 and duplicate-checked YAML and turn errors into
 * EngineException, while Hash, Tail and WriteAtomic/WriteJson cover hashing, trimming text to a
 * limit and replace-on-write output.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RenviLix.Engine;

public static partial class EngineFiles
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Invalid byte sequences throw instead of becoming replacement characters, and no BOM is
    /// written.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// YAML keys are read as camelCase, and a repeated key is an error.
    /// </summary>
    private static readonly IDeserializer Yaml = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).WithDuplicateKeyChecking().Build();
    /// <summary>
    /// Allows 1 to 64 characters, and the first one cannot be a hyphen.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex IdPattern();

    public static string Id(string value)
    {
        // The pattern already forces lowercase, so only lowercase device names need checking; com0
        // to com9 and lpt0 to lpt9 are refused.
        if (string.IsNullOrEmpty(value) || !IdPattern().IsMatch(value) || new[] { "con", "prn", "aux", "nul" }.Contains(value) || Regex.IsMatch(value, "^(com|lpt)[0-9]$", RegexOptions.CultureInvariant))
            throw new EngineException("Use an ID of 1–64 lowercase letters, digits and hyphens, starting with a letter or digit (no Windows device names).");
        return value;
    }

    public static string Inside(string root, string relative)
    {
        // Only "/" separates segments. An empty segment (leading, trailing or doubled slash), "."
        // or "..", a trailing space or dot, a control or wildcard character, or a device name
        // before the first dot (such as "NUL.txt") is rejected.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.') || part.Any(c => c < ' ' || "<>\"|?*".Contains(c)) || Regex.IsMatch(part.Split('.')[0], "^(con|prn|aux|nul|com[0-9]|lpt[0-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) || Path.IsPathRooted(relative))
            throw new EngineException("Invalid relative path: " + relative);
        string fullRoot = Path.GetFullPath(root);
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relative));
        // The resolved path must lie strictly below the root; the root itself fails because of the
        // appended separator.
        if (!fullPath.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new EngineException("File path leaves its designated directory.");
        EnsureNoLinks(fullRoot);
        string current = fullRoot;
        // Each existing prefix is checked for a reparse point, and segments that do not exist yet
        // are skipped, so paths to files not yet created still pass.
        foreach (string part in relative.Split('/')) { current = Path.Combine(current, part); if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new EngineException("Symbolic links and junctions are not supported inside an Engine workspace or Team package."); }
        return fullPath;
    }

    public static void EnsureNoLinks(string path)
    {
        // Walks from the path up to the filesystem root, so a link in any ancestor is rejected.
        for (DirectoryInfo? info = new(Path.GetFullPath(path)); info is not null; info = info.Parent)
            if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new EngineException("Use a directory without symbolic links or junctions for the Engine workspace or package.");
    }

    public static IEnumerable<string> Files(string root)
    {
        EnsureNoLinks(root);
        // Sorting keeps the order stable between runs. The method is an iterator, so its checks
        // run only as entries are enumerated, depth-first.
        foreach (string entry in Directory.EnumerateFileSystemEntries(root).Order(StringComparer.Ordinal))
        {
            FileAttributes attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new EngineException("Linked file or directory is not supported: " + entry);
            if (attributes.HasFlag(FileAttributes.Directory)) foreach (string child in Files(entry)) yield return child; else yield return entry;
        }
    }

    public static string ReadText(string path, int maxBytes = 1048576)
    {
        // The size is checked in bytes before anything is read.
        if (new FileInfo(path).Length > maxBytes) throw new EngineException($"Text file exceeds {maxBytes} bytes: {path}");
        return File.ReadAllText(path, Utf8).TrimStart('\uFEFF');
    }

    public static T ReadYaml<T>(string text) where T : class
    {
        // An empty document deserializes to null and is reported as an error.
        try { return Yaml.Deserialize<T>(text) ?? throw new EngineException("YAML document is empty."); }
        catch (YamlDotNet.Core.YamlException error) { throw new EngineException($"Invalid YAML near line {error.Start.Line + 1}. Check indentation, field names and duplicate keys."); }
    }

    public static string Hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Utf8.GetBytes(text)));

    public static string Tail(string text, int limit)
    {
        // Keeps the last limit characters; for length 10 and limit 4, start is 6.
        if (text.Length <= limit) return text;
        int start = text.Length - limit;
        // Skipping a leading low surrogate avoids splitting a pair and leaves limit−1 characters;
        // the notice is not counted in the limit.
        if (char.IsLowSurrogate(text[start])) start++;
        return "[Earlier text omitted to fit the context limit.]\n" + text[start..];
    }

    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits next to the target, so the move stays on the same volume.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // After a successful move the temporary file no longer exists, so the finally block
        // deletes it only on failure.
        try { File.WriteAllText(temporary, text, Utf8); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Web defaults give camelCase property names, with indented output.
    /// </summary>
    public static void WriteJson<T>(string path, T value) => WriteAtomic(path, JsonSerializer.Serialize(value, Json));
}
