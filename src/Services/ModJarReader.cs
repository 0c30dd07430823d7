/*
 * Builds a ModEntry for a mod jar by reading metadata files inside the zip. Read takes
 * Implementation-Version from the manifest as a fallback version. It then tries three TOML
 * metadata paths in turn, then fabric.mod.json, and otherwise returns an entry named after the
 * file. TOML is parsed with regular expressions over the text between [[mods]] markers, not with a
 * TOML parser. Both formats share the version fallback, the description and author cleanup, and a
 * required flag based on a hard-coded mod id.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValnoZo.Models;

namespace ValnoZo.Services;

/// <summary>
/// Читает метаданные мода из jar: META-INF/mods.toml (Forge/NeoForge) или fabric.mod.json (Fabric).
/// Маркер обязательности — TownsCreate.
/// </summary>
public static class ModJarReader
{
    /// <summary>
    /// The zip is disposed when Read returns, and all entries are read into strings before then. A
    /// file that is not a zip makes ZipFile.OpenRead throw.
    /// </summary>
    public static ModEntry Read(string jarPath)
    {
        var fileName = Path.GetFileName(jarPath);
        using var zip = ZipFile.OpenRead(jarPath);

        var manifestVersion = ReadManifestVersion(zip);

        // The first of the three TOML paths that exists is used, and the rest are ignored.
        var tomlEntry = ReadEntry(zip, "META-INF/mods.toml")
                     ?? ReadEntry(zip, "META-INF/neoforge.mods.toml")
                     ?? ReadEntry(zip, "META-INF/forge.mods.toml");
        if (tomlEntry != null)
            return ParseModsToml(tomlEntry, fileName, manifestVersion);

        var fabricEntry = ReadEntry(zip, "fabric.mod.json");
        if (fabricEntry != null)
            return ParseFabricJson(fabricEntry, fileName, manifestVersion);

        // With no known metadata, the entry gets only the file name, the manifest version and an
        // empty description.
        return new ModEntry { Name = StripExtension(fileName), Version = manifestVersion, Description = "", FileName = fileName };
    }

    private static string ReadManifestVersion(ZipArchive zip)
    {
        var e = zip.GetEntry("META-INF/MANIFEST.MF");
        if (e == null) return "";
        using var r = new StreamReader(e.Open());
        // Captures the first Implementation-Version value up to whitespace; an absent manifest or
        // key gives "".
        var m = Regex.Match(r.ReadToEnd(), @"Implementation-Version:\s*(\S+)");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string? ReadEntry(ZipArchive zip, string path)
    {
        var e = zip.GetEntry(path);
        if (e == null) return null;
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    private static ModEntry ParseModsToml(string toml, string fileName, string manifestVersion)
    {
        var name = ""; var version = ""; var desc = ""; var authors = "";

        // modId and version keep the last non-empty value seen across blocks, while name,
        // description and authors are reset on every block, so they come from the last block only.
        // With no [[mods]] marker, the loop never runs and the name falls back to the file name.
        var blocks = SplitBlocks(toml);
        var mainModId = "";
        foreach (var block in blocks)
        {
            mainModId = Match(block, @"modId\s*=\s*""([^""]+)""") ?? mainModId;
            version = Match(block, @"version\s*=\s*""([^""]+)""") ?? version;
            name = Match(block, @"displayName\s*=\s*""([^""]+)""") ?? "";
            desc = MatchMultiline(block, @"description\s*=\s*('''([\s\S]*?)'''|""([\s\S]*?)"")") ?? "";
            authors = MatchAny(block, @"authors\s*=\s*(?:\[([^\]]*)\]|""([^""]*)""|'([^']*)')") ?? "";
        }
        if (string.IsNullOrEmpty(name)) name = StripExtension(fileName);

        // Обязательный мод — TownsCreate (по modId или имени файла).
        var required = mainModId.Equals("townscreate", StringComparison.OrdinalIgnoreCase)
                   || fileName.Contains("townscreate", StringComparison.OrdinalIgnoreCase);

        // Required is true when the last block's modId equals the hard-coded id or the file name
        // contains it, case-insensitively.
        return new ModEntry
        {
            Name = name, Version = ResolveVersion(version, fileName, manifestVersion),
            Description = Clean(desc), Authors = CleanAuthors(authors), Required = required, FileName = fileName
        };
    }

    /// <summary>
    /// Author objects contribute their "name" and plain strings contribute themselves; e.g.
    /// [{"name":"A"},"B"] gives "A, B". Malformed JSON yields an entry with only the file name.
    /// </summary>
    private static ModEntry ParseFabricJson(string json, string fileName, string manifestVersion)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var name = root.TryGetProperty("name", out var n) ? n.GetString() : "";
            var version = root.TryGetProperty("version", out var v) ? v.GetString() : "";
            var desc = root.TryGetProperty("description", out var d) ? d.GetString() : "";
            var authors = root.TryGetProperty("authors", out var a)
                ? string.Join(", ", a.EnumerateArray().Select(e =>
                    e.ValueKind == JsonValueKind.Object && e.TryGetProperty("name", out var authorName) ? authorName.GetString()
                    : e.ValueKind == JsonValueKind.String ? e.GetString() : null)) : "";
            if (string.IsNullOrEmpty(name)) name = StripExtension(fileName);
            return new ModEntry
            {
                Name = name!, Version = ResolveVersion(version ?? "", fileName, manifestVersion),
                Description = Clean(desc ?? ""), Authors = CleanAuthors(authors),
                Required = fileName.Contains("townscreate", StringComparison.OrdinalIgnoreCase), FileName = fileName
            };
        }
        catch (JsonException)
        {
            // This fallback carries no version, unlike the no-metadata case in Read.
            return new ModEntry { Name = StripExtension(fileName), Description = "", FileName = fileName };
        }
    }

    /// <summary>
    /// Yields the text after each [[mods]] marker up to the next marker or the end, and text before
    /// the first marker is skipped; e.g. "x[[mods]]a[[mods]]b" yields "a" and "b".
    /// </summary>
    private static IEnumerable<string> SplitBlocks(string toml)
    {
        const string marker = "[[mods]]";
        var idx = toml.IndexOf(marker, StringComparison.Ordinal);
        while (idx >= 0)
        {
            idx += marker.Length;
            var next = toml.IndexOf(marker, idx, StringComparison.Ordinal);
            yield return next >= 0 ? toml[idx..next] : toml[idx..];
            idx = next;
        }
    }

    /// <summary>
    /// An empty capture is treated as no match and returns null, so callers' ?? fallbacks apply to
    /// it.
    /// </summary>
    private static string? Match(string text, string pattern)
    {
        var m = Regex.Match(text, pattern, RegexOptions.Singleline);
        return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Returns the first non-empty group, which covers authors given as an array's contents, a
    /// double-quoted string, or a single-quoted string.
    /// </summary>
    private static string? MatchAny(string text, string pattern)
    {
        var m = Regex.Match(text, pattern, RegexOptions.Singleline);
        if (!m.Success) return null;
        for (var i = 1; i < m.Groups.Count; i++)
            if (m.Groups[i].Success && m.Groups[i].Value.Length > 0) return m.Groups[i].Value;
        return null;
    }

    /// <summary>Многострочное значение: '''...''' или "...".</summary>
    private static string? MatchMultiline(string text, string pattern)
    {
        // Singleline lets '.'-free [\s\S] groups span lines; the match is lazy, so it ends at the
        // first closing quote.
        var m = Regex.Match(text, pattern, RegexOptions.Singleline);
        if (!m.Success) return null;
        // группы: 2 — в тройных кавычках, 3 — в двойных кавычках
        return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
    }

    /// <summary>
    /// The declared version wins unless it holds a ${ or $( placeholder; next comes the manifest
    /// version, then a version cut from the file name. For example, "examplemod-1.2.3+mc1.21.jar"
    /// gives "1.2.3+mc1.21", while "mod-5.jar" gives "" because at least one dot is required.
    /// </summary>
    private static string ResolveVersion(string version, string fileName, string manifestVersion)
    {
        if (!string.IsNullOrEmpty(version) && !version.Contains("${") && !version.Contains("$("))
            return version;
        if (!string.IsNullOrEmpty(manifestVersion)) return manifestVersion;
        var m = Regex.Match(fileName, @"-(\d+(?:\.\d+){1,3}(?:[+._-][A-Za-z0-9._-]+)?)\.jar$");
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>Первая непустая строка описания.</summary>
    private static string Clean(string s) =>
        string.IsNullOrWhiteSpace(s) ? ""
        : (s.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "").Trim();

    /// <summary>
    /// Drops double quotes and surrounding brackets; e.g. "A", "B" becomes A, B.
    /// </summary>
    private static string CleanAuthors(string s) =>
        string.IsNullOrWhiteSpace(s) ? ""
        : s.Replace("\"", "").Trim().Trim('[', ']').Trim();

    private static string StripExtension(string fileName) =>
        Path.GetFileNameWithoutExtension(fileName);
}
