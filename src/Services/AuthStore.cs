/*
 * Keeps the JWT and nickname in static properties and persists both as a small JSON file in a
 * folder under the user profile. Load fills them from the file if it exists, Save writes them and
 * creates the folder, and Clear empties both and deletes the file; file errors are swallowed.
 */
using System.Text.Json;

namespace ValnoZo.Services;

// Хранение JWT: ~/.priradexland/auth.json.
public static class AuthStore
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".priradexland");
    private static readonly string FilePath = Path.Combine(Dir, "auth.json");

    public static string? Token { get; set; }
    public static string? Nickname { get; set; }

    public static bool HasToken => !string.IsNullOrEmpty(Token);

    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            // A missing "token" throws before either property is assigned, and a missing
            // "nickname" leaves Token updated but Nickname unchanged.
            Token = doc.RootElement.GetProperty("token").GetString();
            Nickname = doc.RootElement.GetProperty("nickname").GetString();
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Null properties are written as JSON null, which Load later reads back as null.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new { token = Token, nickname = Nickname }));
        }
        catch { }
    }

    public static void Clear()
    {
        Token = null;
        Nickname = null;
        // Both properties are cleared even when deleting the file fails.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
