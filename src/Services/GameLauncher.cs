/*
 * Builds the command line for a NeoForge client in a game directory and starts it as a separate
 * Java process. Start first writes the chosen language into options.txt and makes sure the
 * classpath list file exists. It then resolves a fixed set of module jars under libraries and
 * assembles JVM options, the bootstrap main class and the game arguments into one ordered list.
 * Finally it gets a Java executable from JavaRuntime.EnsureAsync and launches it. A missing module
 * jar throws before Java is looked up or any process starts.
 */
using System.Diagnostics;
using System.IO;
using ValnoZo.Models;

namespace ValnoZo.Services;

public static class GameLauncher
{
    /// <summary>Прописывает язык сборки в options.txt игры, чтобы игра встретила на выбранном языке.</summary>
    private static void SetGameLanguage(string gameDir, string lang)
    {
        // An empty or null language leaves options.txt untouched, so the game keeps whatever
        // language it had.
        if (string.IsNullOrEmpty(lang)) return;
        try
        {
            // Every existing "lang:" line is dropped and one new line goes first, and the other
            // options keep their order; e.g. ["fov:70","lang:en_us"] with "ru_ru" becomes
            // ["lang:ru_ru","fov:70"]. A missing file becomes a file holding only the lang line.
            var optionsTxt = Path.Combine(gameDir, "options.txt");
            var lines = File.Exists(optionsTxt)
                ? File.ReadAllLines(optionsTxt).Where(l => !l.StartsWith("lang:")).ToList()
                : new List<string>();
            lines.Insert(0, "lang:" + lang);
            File.WriteAllLines(optionsTxt, lines);
        }
        catch { /* не критично — игра возьмёт язык по умолчанию */ }
    }
    public static Process Start(string gameDir, string nickname, int ramMb,
        string gameLanguage = "ru_ru", string? authToken = null, string? authNick = null)
    {
        var libsDir = Path.Combine(gameDir, "libraries");
        var nativesDir = Path.Combine(gameDir, "natives");
        // Created up front because the natives-related properties below all point native library
        // extraction at this folder.
        Directory.CreateDirectory(nativesDir);

        // Runs before the process starts so the game reads the new language during its own
        // startup.
        SetGameLanguage(gameDir, gameLanguage);

        // classpath модулей (он же библиотеки игры) — на случай, если файл не был пересобран
        if (!File.Exists(GameInstaller.ClasspathFile(gameDir)))
            GameInstaller.RebuildClasspath(gameDir);
        // Lines naming files that no longer exist are filtered out; the same list file is also
        // handed to the JVM through legacyClassPath.file.
        var classpath = File.ReadAllLines(GameInstaller.ClasspathFile(gameDir))
            .Where(p => File.Exists(p)).ToList();

        // Maps Maven-style coordinates to a path under libraries, with the dots of the group
        // becoming folders; e.g. ("org.ow2.asm","asm","9.10.1","asm-9.10.1.jar") gives
        // libraries/org/ow2/asm/asm/9.10.1/asm-9.10.1.jar. A missing file throws with a localized
        // message naming the jar.
        string ModuleJar(string grp, string art, string ver, string file)
        {
            var path = Path.Combine(libsDir, grp.Replace('.', '/'), art, ver, file);
            if (!File.Exists(path))
                throw new Exception(Translations.T("ErrMissingLib", file));
            return path;
        }

        // Matches Java's path-list separator, which is ';' on Windows and ':' elsewhere.
        var sep = OperatingSystem.IsWindows() ? ";" : ":";

        // Модульные библиотеки NeoForge = module-path (-p ...)
        var moduleJars = new[]
        {
            ModuleJar("cpw.mods", "bootstraplauncher", "2.0.2", "bootstraplauncher-2.0.2.jar"),
            ModuleJar("cpw.mods", "securejarhandler", "3.0.8", "securejarhandler-3.0.8.jar"),
            ModuleJar("org.ow2.asm", "asm-commons", "9.10.1", "asm-commons-9.10.1.jar"),
            ModuleJar("org.ow2.asm", "asm-util", "9.10.1", "asm-util-9.10.1.jar"),
            ModuleJar("org.ow2.asm", "asm-analysis", "9.10.1", "asm-analysis-9.10.1.jar"),
            ModuleJar("org.ow2.asm", "asm-tree", "9.10.1", "asm-tree-9.10.1.jar"),
            ModuleJar("org.ow2.asm", "asm", "9.10.1", "asm-9.10.1.jar"),
            ModuleJar("net.neoforged", "JarJarFileSystems", "0.4.1", "JarJarFileSystems-0.4.1.jar"),
        };
        // All module jars go into the single value of the -p option.
        var modulePath = string.Join(sep, moduleJars);

        // Order in this list matters: everything before the BootstrapLauncher class name is a JVM
        // option, and everything after it reaches the game as its arguments.
        var jvmArgs = new List<string>
        {
            $"-Xmx{ramMb}M",
            "-Xms512M",
        };
        // The macOS windowing layer used by the game must run on the process's first thread, which
        // this JVM flag provides.
        if (OperatingSystem.IsMacOS())
            jvmArgs.Add("-XstartOnFirstThread");

        // Токен и ник авторизации лаунчера
        if (!string.IsNullOrEmpty(authToken))
        {
            // Both values are passed as system properties only when a token exists; the auth nick
            // falls back to the in-game nickname when it is null.
            jvmArgs.Add($"-Dml.token={authToken}");
            jvmArgs.Add($"-Dml.nick={authNick ?? nickname}");
        }

        // The add-opens/add-exports pairs grant the securejarhandler module access to JDK
        // internals, and the fml properties must carry the same version constants as the matching
        // --fml game arguments.
        jvmArgs.AddRange(new[]
        {
            $"-Djava.library.path={nativesDir}",
            $"-Djna.tmpdir={nativesDir}",
            $"-Dorg.lwjgl.system.SharedLibraryExtractPath={nativesDir}",
            $"-Dio.netty.native.workdir={nativesDir}",

            "-Dminecraft.launcher.brand=priradexland",
            "-Dminecraft.launcher.version=2.1.1376-1.21.1",
            $"-Dminecraft.client.jar={Path.Combine(gameDir, "versions", GameInstaller.McVersion, $"{GameInstaller.McVersion}.jar")}",

            "-Dminecraft.api.auth.host=https://authserver.mojang.com/",
            "-Dminecraft.api.account.host=https://api.mojang.com/",
            "-Dminecraft.api.session.host=https://sessionserver.mojang.com/",
            "-Dminecraft.api.services.host=https://api.minecraftservices.com/",
            "-Dminecraft.services.env=PROD",

            "-Djava.net.preferIPv6Addresses=system",
            $"-DignoreList=client-extra,neoforge-{GameInstaller.NeoForgeVersion}.jar",
            $"-DlibraryDirectory={libsDir}",
            $"-DlegacyClassPath.file={GameInstaller.ClasspathFile(gameDir)}",
            $"-Dfml.mcVersion={GameInstaller.McVersion}",
            $"-Dfml.neoForgeVersion={GameInstaller.NeoForgeVersion}",
            "-Dfml.neoForgeGroup=net.neoforged",
            $"-Dfml.mcpVersion={GameInstaller.NeoFormVersion}",
            "-Dfml.mcGroup=net.minecraft",
            $"-Dfml.mcNativesDirectory={nativesDir}",
            "-Dfml.versionCheckerAllowed=false",

            "--add-modules", "ALL-MODULE-PATH",
            "--add-opens", "java.base/java.util.jar=cpw.mods.securejarhandler",
            "--add-opens", "java.base/java.lang.invoke=cpw.mods.securejarhandler",
            "--add-exports", "java.base/sun.security.util=cpw.mods.securejarhandler",
            "--add-exports", "jdk.naming.dns/com.sun.jndi.dns=java.naming",
            "-p", modulePath,
            "cpw.mods.bootstraplauncher.BootstrapLauncher",

            "--launchTarget", "forgeclient",
            "--version", $"neoforge-{GameInstaller.NeoForgeVersion}",
            "--fml.forgeVersion", GameInstaller.NeoForgeVersion,
            "--fml.fmlVersion", GameInstaller.NeoForgeFmlVersion,
            "--fml.mcVersion", GameInstaller.McVersion,
            "--fml.neoForgeVersion", GameInstaller.NeoForgeVersion,
            "--fml.neoFormVersion", GameInstaller.NeoFormVersion,
            "--fml.forgeGroup", "net.neoforged",
            "--fml.mcpVersion", GameInstaller.NeoFormVersion,
            "--fml.mcGroup", "net.minecraft",
            "--assetsDir", Path.Combine(gameDir, "assets"),
            "--assetIndex", GameInstaller.AssetIndexId,
            "--gameDir", gameDir,
            "--username", nickname,
            "--uuid", "00000000-0000-0000-0000-000000000000",
            "--accessToken", "0",
            "--userType", "legacy",
            "--versionType", "release"
        });

        // NeoForge/FML не принимают кавычки в аргументах JVM → передаём список аргументов (UseShellExecute=false).
        var javaExe = JavaRuntime.EnsureAsync(gameDir).GetAwaiter().GetResult();
        // The preceding call blocks this thread until a Java path is found or downloaded, with no
        // progress reporter attached. UseShellExecute=false is required for ArgumentList, which
        // passes each list element as one argument without shell quoting.
        var psi = new ProcessStartInfo(javaExe)
        {
            WorkingDirectory = gameDir,
            UseShellExecute = false
        };
        // Arguments are added in list order, so the JVM-options/main-class/game-arguments boundary
        // is kept.
        foreach (var a in jvmArgs) psi.ArgumentList.Add(a);

        // Диагностика: командная строка в файл
        if (Environment.GetEnvironmentVariable("PRIRADEX_DEBUG_ARGS") == "1")
        {
            // The debug file has one argument per line, and the token value is masked so it is not
            // written to disk.
            var dbg = new List<string> { javaExe };
            dbg.AddRange(jvmArgs.Select(arg => arg.StartsWith("-Dml.token=") ? "-Dml.token=***" : arg));
            File.WriteAllLines(Path.Combine(gameDir, "launch-command.txt"), dbg);
        }

        // Returns as soon as the process has started, without waiting; the caller owns the Process
        // object.
        return Process.Start(psi)!;
    }
}
