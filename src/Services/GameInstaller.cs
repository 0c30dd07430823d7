/*
 * Sets up a game directory with the client, its libraries and assets, a mod loader installed
 * through its own installer jar, and a mods folder that matches the server's list. InstallAsync
 * runs the steps in a fixed order: version manifest, version JSON and jar, libraries, asset
 * objects, a minimal launcher profile, the loader installer, the classpath file, and finally the
 * mod sync. Each download is skipped when its target file already exists, so a run that was cut
 * off continues from where it stopped. AddLibraries and RulesOk turn a version JSON's library list
 * into download pairs and classpath entries for the OS and architecture that GetOs and GetArch
 * report. RebuildClasspath uses the same parsing to rewrite the classpath file from JSON already
 * on disk, without any network access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValnoZo.Services;

/// <summary>
/// Instala Minecraft 1.21.1 + NeoForge 21.1.248 en el dir del juego.
/// Descarga la versión MC y NeoForge (instalador --install-client), luego
/// sincroniza los mods con la lista del servidor.
/// </summary>
public static class GameInstaller
{
    /// <summary>
    /// These constants build the directory and jar paths that IsInstalled checks and that
    /// InstallAsync creates, so changing one changes where an existing install is looked for.
    /// </summary>
    public const string McVersion = "1.21.1";
    public const string NeoForgeVersion = "21.1.248";
    public const string NeoForgeFmlVersion = "4.0.43";
    public const string NeoFormVersion = "20240808.144430";
    /// <summary>
    /// Used only when the version JSON's "assets" value is JSON null; when the property is missing,
    /// GetProperty throws instead.
    /// </summary>
    public const string AssetIndexId = "17";
    /// <summary>
    /// Every JSON file parsed in this class uses these options, so a trailing comma in a downloaded
    /// or generated file does not stop parsing.
    /// </summary>
    static readonly JsonDocumentOptions DocOpts = new() { AllowTrailingCommas = true };

    /// <summary>
    /// Read once, like ApiClient.DefaultBaseUrl: when set, replaces the scheme and host of the fixed
    /// download addresses (paths unchanged).
    /// </summary>
    static readonly string? MirrorUrl = Environment.GetEnvironmentVariable("PRIRADEX_MIRROR_URL");
    /// <summary>
    /// The fixed address keeps its path and query and gets the mirror's base instead, with any
    /// trailing slash trimmed so only one slash comes before the path. Addresses that are already
    /// relative to the mod server (EnsureModsAsync) do not pass through here.
    /// </summary>
    internal static string Mirror(string url) => MirrorUrl == null ? url : MirrorUrl.TrimEnd('/') + new Uri(url).PathAndQuery;

    /// <summary>
    /// Reports installed only when the library folder, the loader's version folder, the remapped
    /// client jar and the loader's client jar all exist. Their contents are not checked.
    /// </summary>
    public static bool IsInstalled(string gameDir)
    {
        string libs = Path.Combine(gameDir, "libraries");
        string neo = Path.Combine(gameDir, "versions", $"neoforge-{NeoForgeVersion}");
        string jar = Path.Combine(libs, "net", "minecraft", "client", $"{McVersion}-{NeoFormVersion}", $"client-{McVersion}-{NeoFormVersion}-srg.jar");
        string neoForgeClient = Path.Combine(libs, "net", "neoforged", "neoforge", NeoForgeVersion, $"neoforge-{NeoForgeVersion}-client.jar");
        return Directory.Exists(libs) && Directory.Exists(neo)
            && File.Exists(jar) && File.Exists(neoForgeClient);
    }

    /// <summary>
    /// Holds one absolute jar path per line. Both RebuildClasspath and InstallAsync write it.
    /// </summary>
    public static string ClasspathFile(string gameDir) => Path.Combine(gameDir, "libraries", "classpath.txt");

    /// <summary>Reconstruye el classpath (AddLibraries + Distinct) sin redescargar nada.</summary>
    public static void RebuildClasspath(string gameDir)
    {
        string os = GetOs(), arch = GetArch();
        string libs = Path.Combine(gameDir, "libraries");
        var classpath = new List<string>();

        string mcJson = Path.Combine(gameDir, "versions", McVersion, $"{McVersion}.json");
        if (File.Exists(mcJson))
        {
            using var d = JsonDocument.Parse(File.ReadAllText(mcJson), DocOpts);
            // A throwaway download list is passed because only classpath entries are needed here.
            AddLibraries(d.RootElement.GetProperty("libraries"), os, arch, libs, new List<(string url,string path)>(), classpath);
        }

        // include NeoForge libraries so they resolve at runtime
        string nfJson = Path.Combine(gameDir, "versions", $"neoforge-{NeoForgeVersion}", $"neoforge-{NeoForgeVersion}.json");
        if (File.Exists(nfJson))
        {
            using var d = JsonDocument.Parse(File.ReadAllText(nfJson), DocOpts);
            AddLibraries(d.RootElement.GetProperty("libraries"), os, arch, libs, new List<(string url,string path)>(), classpath);
        }

        // Distinct keeps the first occurrence, so base-game libraries stay ahead of loader
        // libraries. Entries whose jar is absent from disk are dropped rather than written.
        File.WriteAllLines(ClasspathFile(gameDir), classpath.Distinct().Where(File.Exists));
    }

    /// <summary>
    /// Directories are created before any network call, so a failure part way leaves a layout that
    /// a later call reuses. Any HTTP, parse or installer error propagates as an exception.
    /// </summary>
    public static async Task InstallAsync(string gameDir, IProgress<(string Stage, double? Value)>? progress)
    {
        string versionsDir = Path.Combine(gameDir, "versions");
        string libsDir = Path.Combine(gameDir, "libraries");
        Directory.CreateDirectory(versionsDir);
        Directory.CreateDirectory(libsDir);
        Directory.CreateDirectory(Path.Combine(gameDir, "assets"));
        Directory.CreateDirectory(Path.Combine(gameDir, "natives"));

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("priradexland-launcher/1.0");

        // 1) manifest de versiones
        progress?.Report((Translations.T("StageManifest"), null));
        string manifestJson = await http.GetStringAsync(Mirror("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"));
        string versionUrl;
        using (var doc = JsonDocument.Parse(manifestJson, DocOpts))
        {
            string url = "";
            foreach (var v in doc.RootElement.GetProperty("versions").EnumerateArray())
                if (v.GetProperty("id").GetString() == McVersion) { url = v.GetProperty("url").GetString()!; break; }
            // An empty url means the loop never matched McVersion in the manifest.
            if (url.Length == 0) throw new Exception(Translations.T("ErrVersionNotFound"));
            versionUrl = url;
        }

        // 2) JSON + jar de la versión
        progress?.Report((Translations.T("StageDownloadMc"), null));
        string versionDir = Path.Combine(versionsDir, McVersion);
        Directory.CreateDirectory(versionDir);
        string versionJsonPath = Path.Combine(versionDir, $"{McVersion}.json");
        string versionJarPath = Path.Combine(versionDir, $"{McVersion}.jar");
        // DownloadAsync only moves a file into place after the whole body is copied, so an
        // existing file here is taken as a complete earlier download.
        if (!File.Exists(versionJsonPath))
            await DownloadAsync(http, versionUrl, versionJsonPath);
        string jsonText = await File.ReadAllTextAsync(versionJsonPath);
        using var versionDoc = JsonDocument.Parse(jsonText, DocOpts);
        if (!File.Exists(versionJarPath))
            await DownloadAsync(http, versionDoc.RootElement.GetProperty("downloads").GetProperty("client").GetProperty("url").GetString()!, versionJarPath);

        // 3) librerías (Mojang)
        progress?.Report((Translations.T("StageLibs"), null));
        var classpath = new List<string>();
        string assetIndex = versionDoc.RootElement.GetProperty("assets").GetString() ?? AssetIndexId;
        string os = GetOs(), arch = GetArch();
        var toDownload = new List<(string url, string path)>();
        // The base game's classpath entries are gathered now and extended after the loader step,
        // so the written file lists base libraries first.
        AddLibraries(versionDoc.RootElement.GetProperty("libraries"), os, arch, libsDir, toDownload, classpath);

        int done = 0;
        foreach (var (url, path) in toDownload)
        {
            if (!File.Exists(path)) await DownloadAsync(http, url, path);
            done++;
            // When the list is empty the loop body never runs, so the division cannot divide by
            // zero.
            progress?.Report((Translations.T("StageLibsProgress", done, toDownload.Count), (double)done / toDownload.Count));
        }

        // 4) assets
        progress?.Report((Translations.T("StageAssets"), null));
        string assetsDir = Path.Combine(gameDir, "assets");
        string indexPath = Path.Combine(assetsDir, "indexes", $"{assetIndex}.json");
        if (!File.Exists(indexPath))
        {
            string url = versionDoc.RootElement.GetProperty("assetIndex").GetProperty("url").GetString()!;
            await DownloadAsync(http, url, indexPath);
        }
        string idxText = await File.ReadAllTextAsync(indexPath);
        using (var doc = JsonDocument.Parse(idxText, DocOpts))
        {
            var objs = doc.RootElement.GetProperty("objects");
            // Counting needs a separate enumeration of the objects before the download pass.
            int total = objs.EnumerateObject().Count();
            int n = 0;
            foreach (var obj in objs.EnumerateObject())
            {
                string hash = obj.Value.GetProperty("hash").GetString()!;
                // Objects are stored by content hash under a folder named for its first two
                // characters; for example, a hash starting "ab" goes to objects/ab/<hash>.
                string objPath = Path.Combine(gameDir, "assets", "objects", hash.Substring(0, 2), hash);
                if (!File.Exists(objPath))
                {
                    string url = Mirror($"https://resources.download.minecraft.net/{hash.Substring(0, 2)}/{hash}");
                    await DownloadAsync(http, url, objPath);
                }
                n++;
                // Progress is reported only every 50 objects to limit UI updates; with 120 objects
                // this reports at 50 and 100, and the report after the loop supplies the final 1.
                if (n % 50 == 0) progress?.Report((Translations.T("StageAssetsProgress", n, total), (double)n / total));
            }
            progress?.Report((Translations.T("StageAssetsProgress", total, total), 1));
        }

        // perfil mínimo del launcher
        string profiles = Path.Combine(gameDir, "launcher_profiles.json");
        // Created before the installer runs and never overwritten when it already exists.
        if (!File.Exists(profiles))
            await File.WriteAllTextAsync(profiles, "{\n  \"profiles\": {\n    \"1.21.1\": { \"name\": \"1.21.1\", \"lastVersionId\": \"1.21.1\" }\n  },\n  \"selectedProfileName\": \"1.21.1\",\n  \"authenticationDatabase\": {},\n  \"settings\": { \"enableSnapshots\": false, \"enableBetaVersions\": false, \"showAdvanced\": false }\n}");

        // 5) NeoForge — corre el instalador --install-client
        progress?.Report((Translations.T("StageNeoForge"), null));
        string neoDir = Path.Combine(versionsDir, $"neoforge-{NeoForgeVersion}");
        // The loader's version folder alone gates this step, so a folder left by a failed install
        // skips the installer and then fails the JSON check below.
        if (!Directory.Exists(neoDir))
        {
            string neoInstaller = Path.Combine(gameDir, "neoforge-installer.jar");
            if (!File.Exists(neoInstaller))
                await DownloadAsync(http,
                    Mirror($"https://maven.neoforged.net/releases/net/neoforged/neoforge/{NeoForgeVersion}/neoforge-{NeoForgeVersion}-installer.jar"),
                    neoInstaller);

            // The path returned here is started directly as the Java executable for the installer.
            string javaExe = await JavaRuntime.EnsureAsync(gameDir, progress);
            var psi = new System.Diagnostics.ProcessStartInfo(javaExe)
            {
                ArgumentList = { "-Xmx4096M", "-jar", neoInstaller, "--install-client", gameDir },
                WorkingDirectory = gameDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Standard output is drained at the same time as standard error, so neither pipe can
            // fill and block the child process. Its text is not used.
            var outTask = p.StandardOutput.ReadToEndAsync();
            string err = await p.StandardError.ReadToEndAsync();
            await outTask;
            await p.WaitForExitAsync();
            // Only standard error goes into the exception message.
            if (p.ExitCode != 0)
                throw new Exception($"{Translations.T("ErrInstaller")}\n{err}");
        }

        progress?.Report((Translations.T("StagePrep"), null));
        // leer la versión NG para obtener las librería extra del profile NeoForge
        string neoJsonPath = Path.Combine(neoDir, $"neoforge-{NeoForgeVersion}.json");
        if (!File.Exists(neoJsonPath))
            throw new Exception(Translations.T("ErrNoVersionJson", neoJsonPath));
        string neoJson = await File.ReadAllTextAsync(neoJsonPath);
        using (var doc = JsonDocument.Parse(neoJson, DocOpts))
        {
            // Loader libraries are not downloaded here; the installer is expected to have placed
            // them, and any that are missing are removed by the filter below.
            AddLibraries(doc.RootElement.GetProperty("libraries"), os, arch, libsDir, new List<(string url, string path)>(), classpath);
        }

        classpath = classpath.Distinct().Where(File.Exists).ToList();
        await File.WriteAllLinesAsync(ClasspathFile(gameDir), classpath);

        // 6) purge mods: quitar los que ya no estén en la lista del server, bajar los faltantes
        await EnsureModsAsync(gameDir, progress);

        progress?.Report((Translations.T("StageDone"), 1));
    }

    /// <summary>Mantiene /mods idéntico a la lista del server. Borra sobrantes; baja faltantes.</summary>
    public static async Task<int> EnsureModsAsync(string gameDir, IProgress<(string Stage, double? Value)>? progress)
    {
        // Returns 0 without touching the mods folder when the server list is null or empty, so an
        // empty list never deletes local mods.
        var api = new ApiClient();
        var mods = await api.GetModsAsync();
        if (mods == null || mods.Count == 0) return 0;

        string modsDir = Path.Combine(gameDir, "mods");
        Directory.CreateDirectory(modsDir);

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("priradexland-launcher/1.0");

        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Mods are matched by file name alone, ignoring case, even when the server path has
        // folders.
        foreach (var m in mods) wanted.Add(Path.GetFileName(m.File.Replace('/', Path.DirectorySeparatorChar)));

        // Only .jar files are considered; other files in the folder are left alone.
        foreach (var existing in Directory.GetFiles(modsDir, "*.jar"))
            if (!wanted.Contains(Path.GetFileName(existing)))
                File.Delete(existing);

        int downloaded = 0;
        for (int i = 0; i < mods.Count; i++)
        {
            var m = mods[i];
            string fileName = Path.GetFileName(m.File.Replace('/', Path.DirectorySeparatorChar));
            string dest = Path.Combine(modsDir, fileName);
            // The fraction is taken before each mod, so it reaches (n-1)/n inside the loop, and
            // the report after the loop brings it to 1.
            progress?.Report((Translations.T("StageModsProgress", i + 1, mods.Count, m.Name), (double)i / mods.Count));

            if (!File.Exists(dest))
            {
                // The download uses the server's relative path, while the local copy keeps only
                // the file name.
                await DownloadAsync(http, api.BaseUrl + "/" + m.File, dest);
                downloaded++;
            }
        }
        progress?.Report((Translations.T("StageModsProgress", mods.Count, mods.Count, ""), 1));
        // The count covers only new downloads, not files that were already present.
        return downloaded;
    }

    /// <summary>
    /// Each library name is read as group:artifact:version with an optional classifier; "a.b:c:1.0"
    /// maps to a/b/c/1.0/c-1.0.jar and "a.b:c:1.0:x" maps to c-1.0-x.jar. Names with fewer than
    /// three parts throw. Results are appended to the caller's lists, so several JSON files can be
    /// merged into one classpath.
    /// </summary>
    static void AddLibraries(JsonElement libs, string os, string arch, string libsDir,
        List<(string url, string path)> toDownload, List<string> classpath)
    {
        foreach (var lib in libs.EnumerateArray())
        {
            if (!RulesOk(lib, os, arch)) continue;

            var name = lib.GetProperty("name").GetString()!;
            var parts = name.Split(':');
            string group = parts[0].Replace('.', '/');
            string artifact = parts[1];
            string version = parts[2];
            string classifier = parts.Length > 3 ? parts[3] : "";
            string jarName = $"{artifact}-{version}{(classifier.Length > 0 ? "-" + classifier : "")}.jar";
            string jarPath = Path.Combine(libsDir, group, artifact, version, jarName);

            // Libraries without a downloads block add nothing, even though their path was already
            // computed.
            if (!lib.TryGetProperty("downloads", out var dl)) continue;

            // A plain artifact takes precedence; classifier natives are used only when there is no
            // artifact URL and the name has no classifier of its own.
            if (dl.TryGetProperty("artifact", out var art) && art.TryGetProperty("url", out var urlProp))
            {
                toDownload.Add((urlProp.GetString()!, jarPath));
                classpath.Add(jarPath);
            }
            else if (classifier.Length == 0 && dl.TryGetProperty("classifiers", out var cls))
            {
                foreach (var c in cls.EnumerateObject())
                {
                    if (!c.Name.StartsWith("natives-" + os, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // On linux x86_64, "natives-linux" and "natives-linux-x86_64" are kept, while
                    // "natives-linux-arm64" is skipped because it neither contains the arch nor
                    // equals the bare OS name.
                    if (!c.Name.Contains(arch) && c.Name != "natives-" + os) continue;
                    string nJar = $"{artifact}-{version}-{c.Name}.jar";
                    string nPath = Path.Combine(libsDir, group, artifact, version, nJar);
                    toDownload.Add((c.Value.GetProperty("url").GetString()!, nPath));
                    classpath.Add(nPath);
                }
            }
        }
    }

    static bool RulesOk(JsonElement lib, string os, string arch)
    {
        // A library with no rules is always included.
        if (!lib.TryGetProperty("rules", out var rules)) return true;
        bool allowed = false;
        foreach (var rule in rules.EnumerateArray())
        {
            string action = rule.GetProperty("action").GetString() ?? "allow";
            if (!rule.TryGetProperty("os", out var osR)) { allowed = action == "allow"; continue; }
            string? osName = osR.TryGetProperty("name", out var n) ? n.GetString() : null;
            string? osArch = osR.TryGetProperty("arch", out var a) ? a.GetString() : null;
            // A rule's os block matches when every field it gives equals the current value; a
            // missing field matches anything.
            bool osOk = (osName == null || osName == os) && (osArch == null || osArch == arch);
            // For example, [allow, disallow os=osx] yields false on osx and true on linux.
            if (osOk) allowed = action == "allow";
        }
        // The last rule that matches decides; rules that name only other systems leave the library out.
        return allowed;
    }

    /// <summary>
    /// Any OS other than Windows or macOS is reported as linux.
    /// </summary>
    static string GetOs() => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";
    /// <summary>
    /// Any architecture other than Arm64 is reported as x86_64.
    /// </summary>
    static string GetArch() => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x86_64";

    static async Task DownloadAsync(HttpClient http, string url, string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        string tmp = dest + ".tmp";
        // ResponseHeadersRead streams the body to disk instead of buffering the whole download in
        // memory.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // On a non-success status this throws before any file is created.
        resp.EnsureSuccessStatusCode();
        await using (var fs = File.Create(tmp))
            await resp.Content.CopyToAsync(fs);
        // Because the move happens only after a full copy, a failed transfer can leave only a .tmp
        // file, which File.Create truncates on the next attempt.
        File.Move(tmp, dest, overwrite: true);
    }
}
