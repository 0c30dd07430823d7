/*
 * Persists GameSettings as JSON in a folder under the user profile. Load returns defaults when the
 * file is missing, unreadable or deserializes to null, and Save writes the whole object while
 * swallowing any error.
 */
using System.IO;
using System.Text.Json;

namespace ValnoZo.Services;

public class GameSettings
{
    public string GamePath { get; set; } = "";
    public int RamMb { get; set; } = 4096;
    public string Language { get; set; } = "ru";
    /// <summary>Код языка игры (формат Minecraft, например ru_ru).</summary>
    public string GameLanguage { get; set; } = "ru_ru";
    /// <summary>Ник в игре; пустой — берётся ник авторизации.</summary>
    public string Nickname { get; set; } = "";
}

public static class SettingsStore
{
    /// <summary>
    /// Fixed once at type initialization from the user profile folder.
    /// </summary>
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".priradexland");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    public static GameSettings Load()
    {
        try
        {
            // Properties absent from the JSON keep their initializer defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(FilePath)) ?? new GameSettings();
        }
        catch { /* битый файл настроек — возьмём дефолт */ }
        return new GameSettings();
    }

    public static void Save(GameSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Overwrites the entire file on each save.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        }
        catch { /* не смогли сохранить — не критично */ }
    }
}
