/*
 * Holds the launcher's interface strings in two in-memory tables, Russian and English, and serves
 * them by key through one shared instance. Static T reads that shared instance's current language
 * and looks the key up in that language's table. If the key is missing there, it tries the Russian
 * table, then returns the key itself, and it can format the result with arguments. Setting a
 * different Language stores a known code (anything else becomes "ru") and raises two change
 * notifications so that bound texts and language watchers refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValnoZo.Services;

// Язык интерфейса лаунчера: русский/английский. Получатели подписываются на PropertyChanged,
// событие "Item" означает «сменился язык, перечитайте все ключи» индексатора [ключ].
public sealed class Translations : INotifyPropertyChanged
{
    /// <summary>
    /// The one instance whose language every static T call reads. Its implicit constructor touches
    /// no table, so it is safe to create it before the dictionaries below are initialised.
    /// </summary>
    public static Translations Instance { get; } = new();

    /// <summary>
    /// Raised only by the Language setter: first with "Item", then with "Language".
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Invariant: this always holds a key of All. It starts as "ru", and the setter stores only
    /// codes that All contains, so the All[lang] lookup in T cannot miss.
    /// </summary>
    private string _language = "ru";
    public string Language
    {
        get => _language;
        set
        {
            // Skips both notifications when the same code is set again, so bound texts are not
            // re-read for nothing.
            if (_language == value) return;
            // Unknown codes fall back to Russian. For example, setting "de" while the language is
            // "en" stores "ru". Setting "de" while it is already "ru" passes the check above,
            // stores "ru" again and still raises both events.
            _language = All.ContainsKey(value) ? value : "ru";
            // "Item" is the property name that indexer bindings watch, so every bound [key] text
            // is re-read. _language is assigned before either event, so handlers calling T already
            // get the new language.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
            // A separate notification for bindings on Language itself, such as a language picker,
            // which the "Item" event does not cover.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        }
    }

    /// <summary>
    /// Delegates to the static T, so the indexer on any instance answers in the shared Instance's
    /// language, not in a language of its own.
    /// </summary>
    public string this[string key] => T(key);

    public static string T(string key)
    {
        var lang = Instance._language;
        // Lookup chain: the current table, then Russian, then the raw key. For example, with "en"
        // selected, T("NavMods") gives "Mods". A key absent from both tables, such as "Foo", comes
        // back as "Foo", so a missing translation shows up on screen as its key rather than
        // throwing.
        return All[lang].TryGetValue(key, out var value) ? value : (Ru.TryGetValue(key, out var ru) ? ru : key);
    }

    /// <summary>
    /// Formats the translated template with the arguments. For example, with "ru" selected,
    /// T("OnlineCount", 5, 20) gives "онлайн · 5/20". string.Format throws FormatException if the
    /// template references an index beyond the supplied arguments. If the key is missing, the key
    /// text itself is used as the format string.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// The Russian table, which is also the fallback for keys missing from the current language.
    /// Placeholders such as {0} and {1} must agree with the argument counts that T(key, args)
    /// callers pass, and the English table should use the same numbering for each key.
    /// </summary>
    private static readonly Dictionary<string, string> Ru = new()
    {
        ["NavPlay"] = "Играть", ["NavMods"] = "Моды", ["NavSettings"] = "Настройки",
        ["Logout"] = "выйти",
        ["LoginTab"] = "ВХОД", ["RegisterTab"] = "РЕГИСТРАЦИЯ",
        ["NickLabel"] = "НИК В ИГРЕ", ["NickWatermark"] = "Как вас зовут на сервере",
        ["PasswordLabel"] = "ПАРОЛЬ", ["PasswordWatermark"] = "Минимум 6 символов",
        ["ContinueAsGuest"] = "Продолжить как гость", ["LoginTitle"] = "ValnoZo — вход",
        ["PlayDesc"] = "Города, страны и войны. Полноценный GUI городов, голосовой чат, времена года и автоматизация на Create.",
        ["PlayBtn"] = "ИГРАТЬ",
        ["NewsTitle"] = "Новости сервера", ["NewsAuto"] = "обновляются автоматически",
        ["ModsTitle"] = "Моды", ["ModsSub"] = "Названия, версии и описания читаются из jar-файлов инстанса",
        ["ModSearchWatermark"] = "Поиск мода…", ["RequiredBadge"] = "требуется",
        ["RefreshMods"] = "Обновить список",
        ["SettingsTitle"] = "Настройки", ["SettingsSub"] = "Параметры установки и запуска",
        ["AccountTitle"] = "Аккаунт", ["NicknameLabel"] = "Никнейм",
        ["OfflineHint"] = "Offline-режим, без авторизации Mojang",
        ["LaunchTitle"] = "Запуск", ["RamLabel"] = "Выделено памяти:",
        ["GameDirTitle"] = "Игровой каталог", ["PickFolder"] = "Выбрать папку игры…",
        ["InstallGame"] = "Установить игру", ["Installed"] = "Установлено",
        ["InterfaceTitle"] = "Интерфейс", ["LanguageLabel"] = "Язык",
        ["GameLanguageLabel"] = "Язык игры",
        ["AboutServer"] = "О сервере",
        ["AboutText"] = "Priradex Land S2 — сервер с городами, странами и войнами. Мод TownsCreate работает и без установки: ванильные игроки получают контейнерное меню.",
        ["SubmitLogin"] = "ВОЙТИ", ["SubmitRegister"] = "СОЗДАТЬ АККАУНТ",
        ["SubLogin"] = "Войдите под своим ником — та же учётная запись для сайта, лаунчера и игры",
        ["SubRegister"] = "Зарегистрируйтесь — та же учётная запись для сайта, лаунчера и игры",
        ["ErrNick"] = "Ник — от 3 до 16 символов", ["ErrPassword"] = "Пароль — минимум 6 символов",
        ["ErrServer"] = "Не удалось подключиться к серверу",
        ["PlayReady"] = "Всё готово к запуску", ["PlayStarting"] = "Запуск…",
        ["PlayRunning"] = "Игра запущена", ["PlayClosed"] = "Игра закрыта",
        ["PlayError"] = "Ошибка: {0}", ["PlayNeedInstall"] = "Сначала установите игру во вкладке «Настройки»",
        ["OnlineLoading"] = "онлайн · загрузка…", ["OnlineOffline"] = "сервер офлайн",
        ["OnlineCount"] = "онлайн · {0}/{1}",
        ["ModsSummary"] = "{0} модов из инстанса · {1} обязательных",
        ["ModsNoDir"] = "Папка модов не найдена: {0}",
        ["StageManifest"] = "Получение информации о версии…",
        ["StageDownloadMc"] = "Скачивание Minecraft 1.21.1…",
        ["StageLibs"] = "Скачивание библиотек…", ["StageLibsProgress"] = "Библиотеки: {0}/{1}",
        ["StageAssets"] = "Скачивание ассетов (звуки, шрифты, текстуры)…",
        ["StageAssetsProgress"] = "Ассеты: {0}/{1}",
        ["StageNeoForge"] = "Установка NeoForge 21.1.248…",
        ["StageJava"] = "Скачивание Java 21…",
        ["StagePrep"] = "Подготовка к запуску…",
        ["StageDone"] = "Установка завершена",
        ["StageModsProgress"] = "Моды {0}/{1}: {2}",
        ["PlayModsWarn"] = "Не удалось обновить моды, играю как есть",
        ["ErrVersionNotFound"] = "Версия 1.21.1 не найдена в манифесте Mojang",
        ["ErrInstaller"] = "Ошибка установщика NeoForge:",
        ["ErrNoVersionJson"] = "Установщик NeoForge не создал {0}",
        ["ErrJavaExtract"] = "Не удалось распаковать Java",
        ["ErrJavaMissing"] = "Java не найдена после распаковки",
        ["ErrMissingLib"] = "Отсутствует библиотека: {0}",
    };

    /// <summary>
    /// The English table, with the same keys as the Russian one. A key left out here still
    /// resolves, through the Russian fallback in T, to Russian text.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["NavPlay"] = "Play", ["NavMods"] = "Mods", ["NavSettings"] = "Settings",
        ["Logout"] = "sign out",
        ["LoginTab"] = "SIGN IN", ["RegisterTab"] = "REGISTER",
        ["NickLabel"] = "IN-GAME NICK", ["NickWatermark"] = "Your name on the server",
        ["PasswordLabel"] = "PASSWORD", ["PasswordWatermark"] = "At least 6 characters",
        ["ContinueAsGuest"] = "Continue as guest", ["LoginTitle"] = "ValnoZo — sign in",
        ["PlayDesc"] = "Towns, nations and wars. A full-featured town GUI, voice chat, seasons and Create automation.",
        ["PlayBtn"] = "PLAY",
        ["NewsTitle"] = "Server news", ["NewsAuto"] = "updates automatically",
        ["ModsTitle"] = "Mods", ["ModsSub"] = "Names, versions and descriptions are read from the instance's jar files",
        ["ModSearchWatermark"] = "Search mod…", ["RequiredBadge"] = "required",
        ["RefreshMods"] = "Refresh list",
        ["SettingsTitle"] = "Settings", ["SettingsSub"] = "Install and launch options",
        ["AccountTitle"] = "Account", ["NicknameLabel"] = "Nickname",
        ["OfflineHint"] = "Offline mode, no Mojang authentication",
        ["LaunchTitle"] = "Launch", ["RamLabel"] = "Memory:",
        ["GameDirTitle"] = "Game directory", ["PickFolder"] = "Choose game folder…",
        ["InstallGame"] = "Install game", ["Installed"] = "Installed",
        ["InterfaceTitle"] = "Interface", ["LanguageLabel"] = "Language",
        ["GameLanguageLabel"] = "Game language",
        ["AboutServer"] = "About the server",
        ["AboutText"] = "Priradex Land S2 — a server with towns, nations and wars. The TownsCreate mod works even without installing it: vanilla players get the container menu.",
        ["SubmitLogin"] = "SIGN IN", ["SubmitRegister"] = "CREATE ACCOUNT",
        ["SubLogin"] = "Sign in with your nick — the same account for the site, launcher and game",
        ["SubRegister"] = "Register — the same account for the site, launcher and game",
        ["ErrNick"] = "Nick must be 3 to 16 characters", ["ErrPassword"] = "Password must be at least 6 characters",
        ["ErrServer"] = "Could not connect to the server",
        ["PlayReady"] = "Ready to play", ["PlayStarting"] = "Starting…",
        ["PlayRunning"] = "Game is running", ["PlayClosed"] = "Game closed",
        ["PlayError"] = "Error: {0}", ["PlayNeedInstall"] = "First install the game in the Settings tab",
        ["OnlineLoading"] = "online · loading…", ["OnlineOffline"] = "server offline",
        ["OnlineCount"] = "online · {0}/{1}",
        ["ModsSummary"] = "{0} mods from the instance · {1} required",
        ["ModsNoDir"] = "Mods folder not found: {0}",
        ["StageManifest"] = "Fetching version info…",
        ["StageDownloadMc"] = "Downloading Minecraft 1.21.1…",
        ["StageLibs"] = "Downloading libraries…", ["StageLibsProgress"] = "Libraries: {0}/{1}",
        ["StageAssets"] = "Downloading assets (sounds, fonts, textures)…",
        ["StageAssetsProgress"] = "Assets: {0}/{1}",
        ["StageNeoForge"] = "Installing NeoForge 21.1.248…",
        ["StageJava"] = "Downloading Java 21…",
        ["StagePrep"] = "Preparing to launch…",
        ["StageDone"] = "Installation complete",
        ["StageModsProgress"] = "Mods {0}/{1}: {2}",
        ["PlayModsWarn"] = "Could not update mods, launching anyway",
        ["ErrVersionNotFound"] = "Version 1.21.1 not found in the Mojang manifest",
        ["ErrInstaller"] = "NeoForge installer failed:",
        ["ErrNoVersionJson"] = "The NeoForge installer did not create {0}",
        ["ErrJavaExtract"] = "Failed to extract Java",
        ["ErrJavaMissing"] = "Java not found after extraction",
        ["ErrMissingLib"] = "Missing library: {0}",
    };

    /// <summary>
    /// Maps each accepted language code to its table. Language accepts only these keys, so a new
    /// language needs an entry here. Static initialisers run in textual order, so this field must
    /// stay below Ru and En. Moved above them, it would capture null tables, and every T call would
    /// then fail.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> All = new()
    {
        ["ru"] = Ru,
        ["en"] = En,
    };
}
