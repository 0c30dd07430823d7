using System.IO.Compression;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using ValnoZo;
using ValnoZo.Services;

[assembly: AvaloniaTestApplication(typeof(ValnoZo.Tests.TestSetup))]
// AuthStore and SettingsStore are process-wide, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValnoZo.Tests;

public static class TestSetup
{
    /// <summary>
    /// AuthStore and SettingsStore keep their folder under HOME from first use, so HOME points at a
    /// temporary folder before any test runs; the real ~/.priradexland is never touched.
    /// </summary>
    [ModuleInitializer]
    public static void PointHomeAtTemp() => Environment.SetEnvironmentVariable("HOME", NewDir());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string Home => Environment.GetEnvironmentVariable("HOME")!;
    public static string AuthFile => Path.Combine(Home, ".priradexland", "auth.json");

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnozo-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The API stand-in started by stubs/run.</summary>
    public static ApiClient Server => new();
    /// <summary>A loopback port nothing listens on.</summary>
    public static ApiClient NoServer => new() { BaseUrl = "http://127.0.0.1:9" };

    public static void Settings(Action<GameSettings> change)
    {
        var s = new GameSettings();
        change(s);
        SettingsStore.Save(s);
    }

    public static void MakeJar(string path, params (string Entry, string Text)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
    }

    /// <summary>One game folder installed through the real GameInstaller, shared by the install and PLAY tests.</summary>
    public static readonly Lazy<Task<string>> InstalledGame = new(async () =>
    {
        var dir = NewDir();
        await GameInstaller.InstallAsync(dir, null);
        return dir;
    });
}
