/*
 * Loads Block manifests, installs zip packages and reads knowledge folders written into a
 * temporary directory, then checks the EngineException each rule raises. Each theory case appends
 * one faulty part to an otherwise complete manifest, so the message shows which rule rejected it.
 */
using System.IO.Compression;
using RenviLix.Engine;

namespace RenviLix.Tests;

/// <summary>The Block, package and knowledge rules that install, pack and run rest on.</summary>
public class EngineRuleTests : InTemporaryDirectory
{
    /// <summary>
    /// Writes each (path, text) pair under root/folder, creating subfolders as needed, and returns
    /// that folder's path.
    /// </summary>
    private string Write(string folder, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            string target = Path.Combine(root, folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, text);
        }
        return Path.Combine(root, folder);
    }

    [Theory]
    [InlineData("kind: team\nagents: [{id: a, name: A, prompt: p.md}]\ncolour: red\n", "Invalid YAML near line")]
    [InlineData("kind: team\nagents: [{id: a, name: A, prompt: p.md}]\ncompatibleTeams: [{id: t, version: '1'}]\n", "A Team Block needs 1–32 Agents")]
    [InlineData("kind: skillset\ncompatibleTeams: [{id: t, version: '1'}]\n", "A SkillSet needs compatibleTeams and a knowledge directory")]
    [InlineData("kind: skillset\nknowledge: k\ncompatibleTeams: [{id: t, version: '1'}]\nagentPrompts: [{team: other, agent: a, prompt: p.md}]\n", "Skill prompt bindings must name a compatible Team.")]
    public void BlockManifestsAreRefused(string manifest, string message)
    {
        // The shared head supplies format, id, name, version and instructions, and the files p.md
        // and a typed k/c.md exist. Only the appended lines can then break the manifest.
        string block = Write("block", ("block.yaml", "format: renvilix-block/v1\nid: b\nname: B\nversion: '1'\ninstructions: p.md\n" + manifest), ("p.md", "Do it."), ("k/c.md", "---\ntype: concept\n---\nText"));
        Assert.StartsWith(message, Assert.Throws<EngineException>(() => BlockPackage.Load(block)).Message);
    }

    [Theory]
    [InlineData("../outside.md", "Invalid relative path: ../outside.md")]
    [InlineData("tool.exe", "Block packages contain text files only")]
    public void ZipEntriesThatLeaveTheBlockOrAreNotTextAreRefused(string entry, string message)
    {
        EngineWorkspace.Initialize(Path.Combine(root, "ws"));
        string zip = Path.Combine(root, "bad.zip");
        // Creates a zip with a single entry of the given name whose content is "x".
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("x");
        var workspace = new EngineWorkspace(Path.Combine(root, "ws"));
        Assert.StartsWith(message, Assert.Throws<EngineException>(() => workspace.Install(zip)).Message);
        // After the refused install, Blocks still holds only four-musketeers, so nothing from the
        // zip was extracted.
        Assert.Equal(["four-musketeers"], Directory.GetDirectories(workspace.Blocks).Select(Path.GetFileName));
    }

    [Fact]
    public void KnowledgeNeedsATypeAndReportsUnresolvedLinks()
    {
        var bundle = KnowledgeReader.Read(Write("knowledge", ("a.md", "---\ntype: concept\ntitle: A\n---\nSee [b](sub/b.md) and [c](c.md)."), ("sub/b.md", "---\ntype: concept\n---\nBack to [a](../a.md).")));
        // Links resolve relative to the linking file, so sub/b.md's ../a.md finds a.md. The
        // unmatched c.md becomes a warning, not an error.
        Assert.Equal(["a: unresolved knowledge link c.md"], bundle.Warnings);
        // Chunk ids are the file path without .md, followed by a passage number.
        Assert.Equal(["a#1", "sub/b#1"], bundle.Chunks.Select(chunk => chunk.Id));
        string untyped = Write("untyped", ("x.md", "---\ntitle: X\n---\nText"));
        // A document whose frontmatter lacks a type makes the whole read fail.
        Assert.Equal("OKF concept x.md needs a non-empty type in its frontmatter.", Assert.Throws<EngineException>(() => KnowledgeReader.Read(untyped)).Message);
    }
}
