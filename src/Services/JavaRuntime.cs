/*
 * Locates or provides a Java 21+ executable for the launcher. EnsureAsync tries Java from
 * JAVA_HOME and, on macOS, the java_home tool first, then a copy under the game's runtime folder.
 * Only when neither is found does it download a JRE from the Adoptium API for the current OS and
 * architecture, unpack it, and move it to runtime/jre. A candidate counts only after it is run
 * with -version and reports a major version of 21 or more. Once runtime/jre exists, FindBundled
 * finds it, so the download happens once.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ValnoZo.Services;

/// <summary>
/// Java для лаунчера.
///  ▸ Системная Java 21+ (JAVA_HOME / /usr/libexec/java_home).
///  ▸ Иначе — встроенная Java 21 (runtime\), при необходимости скачивается.
/// </summary>
public static class JavaRuntime
{
    /// <summary>
    /// On Windows the launcher is java.exe; elsewhere it has no extension.
    /// </summary>
    private static string JavaExe =>
        OperatingSystem.IsWindows() ? "java.exe" : "java";

    /// <summary>Найти на машине установленную Java 21+ (или null).</summary>
    public static string? FindInstalled()
    {
        // Candidates are tried in insertion order, so JAVA_HOME wins over the macOS java_home
        // result.
        var candidates = new List<string>();
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(javaHome))
            candidates.Add(Path.Combine(javaHome, "bin", JavaExe));

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                // The "-v 21" argument asks the java_home tool for a JDK home matching version 21,
                // and that home is printed on stdout.
                var psi = new ProcessStartInfo("/usr/libexec/java_home", "-v 21")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                using var p = Process.Start(psi)!;
                var home = p.StandardOutput.ReadToEnd().Trim();
                // If the tool is still running after 5 s, reading ExitCode throws
                // InvalidOperationException, which the catch absorbs, and no candidate is added.
                p.WaitForExit(5000);
                if (p.ExitCode == 0 && !string.IsNullOrEmpty(home))
                    candidates.Add(Path.Combine(home, "bin", JavaExe));
            }
            catch { /* no java_home */ }
        }

        // Returns the first candidate that both exists and passes the version check, or null when
        // none does.
        foreach (var c in candidates)
            if (File.Exists(c) && IsJava21Plus(c)) return c;
        return null;
    }

    public static string BundleDir(string gameDir) => Path.Combine(gameDir, "runtime");

    /// <summary>Встроенная Java в runtime\ (подпапка jre — новый формат, или сам каталог).</summary>
    public static string? FindBundled(string gameDir)
    {
        var baseDir = BundleDir(gameDir);
        if (!Directory.Exists(baseDir)) return null;

        // Tried in order: the jre subfolder (flat or macOS bundle layout), then the runtime folder
        // itself as a Java home.
        var candidates = new[]
        {
            Path.Combine(baseDir, "jre", "bin", JavaExe),                       // новый формат + Contents/Home
            Path.Combine(baseDir, "jre", "Contents", "Home", "bin", JavaExe),
            Path.Combine(baseDir, "bin", JavaExe),                              // сам runtime = JDK/Home
            Path.Combine(baseDir, "Contents", "Home", "bin", JavaExe),
        };
        foreach (var c in candidates)
            if (File.Exists(c) && IsJava21Plus(c)) return c;
        return null;
    }

    /// <summary>
    /// Возвращает путь к java 21+: системная → встроенная → скачать в runtime\ (один раз).
    /// </summary>
    public static async Task<string> EnsureAsync(string gameDir,
        IProgress<(string stage, double? fraction)>? progress = null)
    {
        var installed = FindInstalled();
        if (installed != null) return installed;

        var bundled = FindBundled(gameDir);
        if (bundled != null) return bundled;

        // A null fraction marks the stage as indeterminate before the download size is known.
        progress?.Report((Translations.T("StageJava"), null));

        var os = OperatingSystem.IsMacOS() ? "mac"
               : OperatingSystem.IsWindows() ? "windows" : "linux";
        // Every architecture other than Arm64 is requested as x64.
        var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "aarch64" : "x64";

        var url = GameInstaller.Mirror($"https://api.adoptium.net/v3/binary/latest/21/ga/{os}/{arch}/jre/hotspot/normal/eclipse");

        var dir = BundleDir(gameDir);
        Directory.CreateDirectory(dir);
        // Uses a neutral extension because the archive is a zip on Windows and a tar.gz elsewhere.
        var tmpArchive = Path.Combine(dir, "jre-download.bin");

        // The file stream is disposed when this block ends, so the archive is fully flushed and
        // closed before extraction opens it.
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        {
            await using var fs = File.Create(tmpArchive);
            // ResponseHeadersRead lets the body stream in chunks instead of being buffered in
            // memory; a non-success status throws before any bytes are written.
            var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using var stream = await resp.Content.ReadAsStreamAsync();
            var buffer = new byte[81920];
            long read = 0; int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                // Progress is reported only when Content-Length is known and positive, and it is
                // clamped to 1; e.g. 40 MB read of 80 MB reports 0.5.
                if (total is > 0)
                    progress?.Report((Translations.T("StageJava"), Math.Min((double)read / total.Value, 1.0)));
            }
        }

        var extractDir = Path.Combine(dir, "jre-extract");
        // Leftovers from an earlier attempt are removed so that the first subfolder found below is
        // this archive's top folder.
        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
        Directory.CreateDirectory(extractDir);

        if (OperatingSystem.IsWindows())
            ZipFile.ExtractToDirectory(tmpArchive, extractDir);
        else
            ExtractTarGz(tmpArchive, extractDir);

        File.Delete(tmpArchive);

        // каталог jdk-21.x.y-jre внутри
        var inner = Directory.GetDirectories(extractDir).FirstOrDefault()
            ?? throw new Exception(Translations.T("ErrJavaExtract"));

        // The archive's single top folder is moved to runtime/jre, replacing any previous copy,
        // which is the first layout FindBundled checks.
        var jreDir = Path.Combine(dir, "jre");
        if (Directory.Exists(jreDir)) Directory.Delete(jreDir, true);
        Directory.Move(inner, jreDir);

        var javaPath = Path.Combine(jreDir, "bin", JavaExe);
        // A macOS package nests the Java home under Contents/Home, so that path is preferred when
        // it exists.
        if (OperatingSystem.IsMacOS())
        {
            // macOS JDK-пакет содержит Contents/Home
            var mac = Path.Combine(jreDir, "Contents", "Home", "bin", JavaExe);
            if (File.Exists(mac)) javaPath = mac;
        }
        if (!File.Exists(javaPath)) throw new Exception(Translations.T("ErrJavaMissing"));

        // Sets rwxr-xr-x so the unpacked binary can be executed regardless of the modes the
        // extraction left.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(javaPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        return javaPath;
    }

    /// <summary>
    /// Runs "java -version", which prints to stderr, and takes the digits right after the first
    /// double quote. For example, openjdk version "21.0.2" yields 21 and passes, while "1.8.0_392"
    /// yields 1 and fails. Any start failure, such as a missing or non-executable file, returns
    /// false.
    /// </summary>
    private static bool IsJava21Plus(string java)
    {
        try
        {
            var psi = new ProcessStartInfo(java, "-version")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit(5000);
            var m = Regex.Match(err, @"""([0-9]+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) && v >= 21;
        }
        catch { return false; }
    }

    /// <summary>
    /// Relies on a tar found on PATH.
    /// </summary>
    private static void ExtractTarGz(string archive, string destDir)
    {
        // tar есть на macOS и современном Linux
        var psi = new ProcessStartInfo("tar")
        {
            UseShellExecute = false,
            RedirectStandardError = true
        };
        // Arguments are passed separately, so paths with spaces need no quoting.
        psi.ArgumentList.Add("-xzf");
        psi.ArgumentList.Add(archive);
        psi.ArgumentList.Add("-C");
        psi.ArgumentList.Add(destDir);
        using var p = Process.Start(psi)!;
        // Stderr is read before waiting so tar's warnings cannot fill the pipe and stall it;
        // on failure it is the error message.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit throws with the localized extraction error followed by tar's stderr.
        if (p.ExitCode != 0)
            throw new Exception(Translations.T("ErrJavaExtract") + ": " + err);
    }
}
