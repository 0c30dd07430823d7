/*
 * Checks GameInstaller, JavaRuntime and GameLauncher on the file system: a full install from the
 * test server, classpath rules read from a hand-written version JSON, Java archive extraction, mod
 * folder syncing and the rewrite of options.txt at launch. Most tests work in a fresh folder from
 * TestSetup.NewDir, while the install test reads the shared TestSetup.InstalledGame.
 */
using ValnoZo.Services;

namespace ValnoZo.Tests;

public class InstallTests
{
    [Fact]
    public async Task Install_fetches_the_game_java_neoforge_and_mods_from_the_stand_ins()
    {
        // InstalledGame is a Lazy value, so the install runs once however many tests read it.
        var dir = await TestSetup.InstalledGame.Value;
        Assert.True(GameInstaller.IsInstalled(dir));
        Assert.Equal(Path.Combine(dir, "runtime", "jre", "bin", "java"), JavaRuntime.FindBundled(dir));
        Assert.True(File.Exists(Path.Combine(dir, "versions", "1.21.1", "1.21.1.jar")));
        // Three files, matching the three assets the server publishes under their SHA-1 names.
        Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "assets", "objects"), "*", SearchOption.AllDirectories).Length);

        var classpath = File.ReadAllLines(GameInstaller.ClasspathFile(dir)).Select(Path.GetFileName).ToList();
        // The lwjgl jars follow the OS rules of the served version JSON: the linux natives are
        // kept, and the windows and osx ones are left out.
        Assert.Contains("lwjgl-3.3.3-natives-linux.jar", classpath);
        Assert.DoesNotContain("lwjgl-3.3.3-natives-windows.jar", classpath);
        Assert.Contains("lwjgl-glfw-3.3.3-natives-linux.jar", classpath);
        Assert.DoesNotContain("lwjgl-glfw-3.3.3-natives-osx.jar", classpath);
        // bootstraplauncher is not listed in the version JSON, so it has to come from the NeoForge
        // install.
        Assert.Contains("bootstraplauncher-2.0.2.jar", classpath);

        var manifest = (await TestSetup.Server.GetModsAsync())!.Select(m => Path.GetFileName(m.File)).Order();
        Assert.Equal(manifest, Directory.GetFiles(Path.Combine(dir, "mods")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Classpath_follows_library_rules_for_os_and_arch_and_picks_natives_classifiers()
    {
        var dir = TestSetup.NewDir();
        // The arch names are chosen so that one rule matches this machine and the other does not.
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x86_64";
        var other = arch == "arm64" ? "x86_64" : "arm64";
        // Expected on a Linux machine: plain has no rules and passes, thisarch passes, otherarch
        // fails, notlinux is disallowed, glfw gives only its natives-linux classifier, and
        // noDownloads is left out although its jar exists.
        var json = """
            {"libraries":[
              {"name":"a:plain:1","downloads":{"artifact":{"url":"u"}}},
              {"name":"a:thisarch:1","downloads":{"artifact":{"url":"u"}},"rules":[{"action":"allow","os":{"name":"linux","arch":"ARCH"}}]},
              {"name":"a:otherarch:1","downloads":{"artifact":{"url":"u"}},"rules":[{"action":"allow","os":{"name":"linux","arch":"OTHER"}}]},
              {"name":"a:notlinux:1","downloads":{"artifact":{"url":"u"}},"rules":[{"action":"disallow","os":{"name":"linux"}}]},
              {"name":"a:glfw:1","downloads":{"classifiers":{"natives-linux":{"url":"u"},"natives-windows":{"url":"u"}}}},
              {"name":"a:noDownloads:1"}
            ]}
            """.Replace("ARCH", arch).Replace("OTHER", other);
        Directory.CreateDirectory(Path.Combine(dir, "versions", "1.21.1"));
        File.WriteAllText(Path.Combine(dir, "versions", "1.21.1", "1.21.1.json"), json);
        // Every jar exists on disk, so an entry can be left out only by its rules, not because a
        // file is missing.
        foreach (var jar in new[] { "plain/1/plain-1", "thisarch/1/thisarch-1", "otherarch/1/otherarch-1", "notlinux/1/notlinux-1", "glfw/1/glfw-1-natives-linux", "glfw/1/glfw-1-natives-windows", "noDownloads/1/noDownloads-1" })
            TestSetup.MakeJar(Path.Combine(dir, "libraries", "a", jar + ".jar"));

        GameInstaller.RebuildClasspath(dir);
        Assert.Equal(["plain-1.jar", "thisarch-1.jar", "glfw-1-natives-linux.jar"],
            File.ReadAllLines(GameInstaller.ClasspathFile(dir)).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Java_archive_extraction_finishes_when_tar_writes_many_warnings()
    {
        // A runtime repacked on macOS carries an xattr keyword that GNU tar warns about once per file.
        var dir = TestSetup.NewDir();
        var archive = Path.Combine(dir, "jre.tar.gz");
        using (var gz = new System.IO.Compression.GZipStream(File.Create(archive), System.IO.Compression.CompressionLevel.Fastest))
        using (var tar = new System.Formats.Tar.TarWriter(gz))
            for (int i = 0; i < 2000; i++)
                tar.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, $"jdk-21-jre/lib/f{i}",
                    new Dictionary<string, string> { ["LIBARCHIVE.xattr.com.apple.quarantine"] = "0081;00000000;Safari;" }));

        // ExtractTarGz is private, so it is reached by reflection, and WaitAsync fails the test
        // after a minute instead of hanging if extraction stalls.
        var extract = typeof(JavaRuntime).GetMethod("ExtractTarGz", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        await Task.Run(() => extract.Invoke(null, [archive, dir])).WaitAsync(TimeSpan.FromMinutes(1));
        Assert.Equal(2000, Directory.GetFiles(Path.Combine(dir, "jdk-21-jre", "lib")).Length);
    }

    [Fact]
    public async Task Mods_folder_is_made_equal_to_the_manifest()
    {
        var dir = TestSetup.NewDir();
        var mods = Path.Combine(dir, "mods");
        // A jar that is not in the manifest should be removed, while a file that is not a jar is
        // kept, as the expected listing shows.
        TestSetup.MakeJar(Path.Combine(mods, "old-1.0.jar"));
        File.WriteAllText(Path.Combine(mods, "notes.txt"), "kept");

        var count = await GameInstaller.EnsureModsAsync(dir, null);
        var manifest = (await TestSetup.Server.GetModsAsync())!;
        Assert.Equal(manifest.Count, count);
        Assert.Equal(manifest.Select(m => Path.GetFileName(m.File)).Append("notes.txt").Order(),
            Directory.GetFiles(mods).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Launch_writes_the_game_language_first_and_stops_on_a_missing_module_jar()
    {
        var dir = TestSetup.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "libraries"));
        // Existing lang lines, however many, are replaced by one line for the game language placed
        // first, and the other options keep their order.
        File.WriteAllLines(Path.Combine(dir, "options.txt"), ["fov:70", "lang:en_us", "lang:de_de"]);

        // There is no bootstraplauncher jar under libraries, so Start throws its translated
        // ErrMissingLib message, and options.txt has already been rewritten by then.
        var ex = Assert.Throws<Exception>(() => GameLauncher.Start(dir, "Alex", 4096, "ru_ru"));
        Assert.Equal(Translations.T("ErrMissingLib", "bootstraplauncher-2.0.2.jar"), ex.Message);
        Assert.Equal(["lang:ru_ru", "fov:70"], File.ReadAllLines(Path.Combine(dir, "options.txt")));
    }
}
