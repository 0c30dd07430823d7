// Stand-in for the game server's web API (PRIRADEX_API_URL) and for the outside download hosts
// (PRIRADEX_MIRROR_URL): Mojang's version manifest, version JSON, client jar, libraries, asset
// index and objects, NeoForge's installer jar and Adoptium's Java archive. Users and tokens live in
// memory; status settings come from server.json, news from news.json, the mods manifest from the
// jars in the folder given by --mods. Start: dotnet GameServer.dll --port 5317 --mods DIR
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration["port"] ?? "5317";
var baseUrl = $"http://127.0.0.1:{port}";
builder.WebHost.UseUrls(baseUrl);
var app = builder.Build();

var here = AppContext.BaseDirectory;
var modsDir = Path.GetFullPath(builder.Configuration["mods"] ?? Path.Combine(here, "mods"));
Directory.CreateDirectory(modsDir);
var www = Path.Combine(here, "www");
MakeDownloads(www, baseUrl, here);

var users = new ConcurrentDictionary<string, (string Nickname, byte[] Salt, byte[] Hash)>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, string>();
var error = (string text, int code) => Results.Json(new { error = text }, statusCode: code);

string SignIn(string nickname)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = nickname;
    return token;
}

byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

app.MapPost("/api/auth/register", (Credentials c) =>
{
    if (c.Nickname is not { Length: >= 3 and <= 16 }) return error("Ник — от 3 до 16 символов", 400);
    if (c.Password is not { Length: >= 6 }) return error("Пароль — минимум 6 символов", 400);
    var salt = RandomNumberGenerator.GetBytes(16);
    if (!users.TryAdd(c.Nickname, (c.Nickname, salt, Hash(c.Password, salt)))) return error("Этот ник уже занят", 409);
    return Results.Json(new { token = SignIn(c.Nickname), nickname = c.Nickname });
});

app.MapPost("/api/auth/login", (Credentials c) =>
{
    if (c.Nickname == null || c.Password == null || !users.TryGetValue(c.Nickname, out var u)
        || !CryptographicOperations.FixedTimeEquals(u.Hash, Hash(c.Password, u.Salt)))
        return error("Неверный ник или пароль", 401);
    return Results.Json(new { token = SignIn(u.Nickname), nickname = u.Nickname });
});

app.MapPost("/api/auth/logout", (HttpRequest req) =>
{
    var auth = req.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ")) tokens.TryRemove(auth["Bearer ".Length..], out _);
    return Results.Ok();
});

app.MapGet("/api/server/status", () =>
{
    var s = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "server.json")))!.AsObject();
    s["online"] = tokens.Count;
    return Results.Json(s);
});

app.MapGet("/api/news", () => Results.Content(File.ReadAllText(Path.Combine(here, "news.json")), "application/json"));

app.MapGet("/api/manifest", () => Results.Json(new
{
    mods = Directory.GetFiles(modsDir, "*.jar").Order().Select(f =>
    {
        var stem = Path.GetFileNameWithoutExtension(f);
        var dash = stem.LastIndexOf('-');
        return new
        {
            name = dash > 0 ? stem[..dash] : stem,
            version = dash > 0 ? stem[(dash + 1)..] : "",
            required = stem.Contains("townscreate", StringComparison.OrdinalIgnoreCase),
            file = "mods/" + Path.GetFileName(f),
        };
    }),
}));

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(modsDir), RequestPath = "/mods", ServeUnknownFileTypes = true });
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(www), ServeUnknownFileTypes = true });
app.Run();

// The download hosts' files, made anew at each start under the paths the launcher asks for.
static void MakeDownloads(string www, string baseUrl, string here)
{
    if (Directory.Exists(www)) Directory.Delete(www, true);
    string Put(string path, byte[] data)
    {
        var file = Path.Combine(www, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
        return $"{baseUrl}/{path}";
    }
    byte[] Jar(string entry, string text)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        return ms.ToArray();
    }
    // Each library here is a jar holding only a manifest, and its artifact entry has a path and
    // url but no sha1 or size, both of which Mojang's version JSON gives for every download.
    JsonObject Artifact(string path) => new() { ["path"] = path, ["url"] = Put("libraries/" + path, Jar("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n")) };
    JsonObject Lib(string name, string path, JsonArray? rules = null)
    {
        var lib = new JsonObject { ["name"] = name, ["downloads"] = new JsonObject { ["artifact"] = Artifact(path) } };
        if (rules != null) lib["rules"] = rules;
        return lib;
    }
    JsonArray OsRule(string os) => new(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = os } });

    // Assets: objects named by the SHA-1 of their content.
    var objects = new JsonObject();
    foreach (var (name, text) in new[] { ("minecraft/lang/ru_ru.json", "{\"menu.singleplayer\":\"Одиночная игра\"}"), ("minecraft/lang/en_us.json", "{\"menu.singleplayer\":\"Singleplayer\"}"), ("pack.mcmeta", "{\"pack\":{\"pack_format\":34}}") })
    {
        var data = Encoding.UTF8.GetBytes(text);
        var hash = Convert.ToHexStringLower(SHA1.HashData(data));
        Put($"{hash[..2]}/{hash}", data);
        objects[name] = new JsonObject { ["hash"] = hash, ["size"] = data.Length };
    }
    var assetIndexUrl = Put("v1/packages/indexes/17.json", JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["objects"] = objects }));

    // Unlike Mojang's version JSON, this one has no mainClass, arguments or javaVersion, only id,
    // assets, assetIndex, the client download and libraries.
    var version = new JsonObject
    {
        ["id"] = "1.21.1",
        ["assets"] = "17",
        ["assetIndex"] = new JsonObject { ["id"] = "17", ["url"] = assetIndexUrl },
        ["downloads"] = new JsonObject { ["client"] = new JsonObject { ["url"] = Put("v1/objects/client/1.21.1.jar", Jar("version.json", "{\"id\":\"1.21.1\"}")) } },
        ["libraries"] = new JsonArray(
            Lib("com.mojang:logging:1.2.7", "com/mojang/logging/1.2.7/logging-1.2.7.jar"),
            Lib("org.lwjgl:lwjgl:3.3.3", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3.jar"),
            Lib("org.lwjgl:lwjgl:3.3.3:natives-linux", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-linux.jar", OsRule("linux")),
            Lib("org.lwjgl:lwjgl:3.3.3:natives-windows", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows.jar", OsRule("windows")),
            new JsonObject
            {
                ["name"] = "org.lwjgl:lwjgl-glfw:3.3.3",
                ["downloads"] = new JsonObject
                {
                    ["classifiers"] = new JsonObject
                    {
                        ["natives-linux"] = Artifact("org/lwjgl/lwjgl-glfw/3.3.3/lwjgl-glfw-3.3.3-natives-linux.jar"),
                        ["natives-osx"] = Artifact("org/lwjgl/lwjgl-glfw/3.3.3/lwjgl-glfw-3.3.3-natives-osx.jar"),
                    },
                },
                ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow" }, new JsonObject { ["action"] = "disallow", ["os"] = new JsonObject { ["name"] = "windows" } }),
            }),
    };
    var versionUrl = Put("v1/packages/1.21.1.json", JsonSerializer.SerializeToUtf8Bytes(version));
    Put("mc/game/version_manifest_v2.json", JsonSerializer.SerializeToUtf8Bytes(new
    {
        latest = new { release = "1.21.1" },
        versions = new[] { new { id = "1.21.1", type = "release", url = versionUrl } },
    }));

    Put("releases/net/neoforged/neoforge/21.1.248/neoforge-21.1.248-installer.jar", File.ReadAllBytes(Path.Combine(here, "neoforge-installer.jar")));

    // The Java archive for Linux: one top folder holding bin/java.
    var jre = Path.Combine(Path.GetTempPath(), "priradex-jre-" + Environment.ProcessId);
    var java = Path.Combine(jre, "jdk-21.0.5+11-jre", "bin", "java");
    Directory.CreateDirectory(Path.GetDirectoryName(java)!);
    File.Copy(Path.Combine(here, "java"), java, true);
    File.SetUnixFileMode(java, (UnixFileMode)0b111_101_101);
    using var tgz = new MemoryStream();
    using (var gz = new GZipStream(tgz, CompressionLevel.Fastest, leaveOpen: true))
        TarFile.CreateFromDirectory(jre, gz, includeBaseDirectory: false);
    Directory.Delete(jre, true);
    // The same archive, holding only a copied java file, is served for both x64 and aarch64, while
    // Adoptium's API gives a separate full runtime for each architecture.
    foreach (var arch in new[] { "x64", "aarch64" })
        Put($"v3/binary/latest/21/ga/linux/{arch}/jre/hotspot/normal/eclipse", tgz.ToArray());
}

record Credentials(string? Nickname, string? Password);
