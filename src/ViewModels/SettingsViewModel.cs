/*
 * Backs the settings page with one GameSettings object loaded at construction. Each setter writes
 * through to that object with SetProperty's model overload and saves only when the value really
 * changed. Changing GamePath and finishing an install both check IsInstalled again. InstallAsync
 * runs GameInstaller.InstallAsync and forwards its stage and progress reports to bound properties.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValnoZo.Services;

namespace ValnoZo.ViewModels;

// Страница «Настройки»: каждое изменение сразу сохраняется в settings.json.
public partial class SettingsViewModel : ViewModelBase
{
    private readonly GameSettings _s = SettingsStore.Load();

    public SettingsViewModel()
    {
        // An empty settings nickname is filled from the sign-in nickname here without saving, so
        // it is written out with the next change to any setting.
        _s.Nickname = GameNickname(_s);
        _isInstalled = GameInstaller.IsInstalled(_s.GamePath);
    }

    /// <summary>Ник в игре: из настроек, а пока он пуст — ник авторизации.</summary>
    public static string GameNickname(GameSettings s) => s.Nickname.Length > 0 ? s.Nickname : AuthStore.Nickname ?? "";

    public string[] GameLanguages { get; } = ["ru_ru", "en_us"];
    public string[] Languages { get; } = ["ru", "en"];

    public string Nickname
    {
        get => _s.Nickname;
        set { if (SetProperty(_s.Nickname, value, _s, (s, v) => s.Nickname = v)) SettingsStore.Save(_s); }
    }

    /// <summary>Slider in whole GB; stored as RamMb.</summary>
    public double MemoryGb
    {
        get => _s.RamMb / 1024.0;
        // The value is rounded to whole GB before it is stored: 3.6 becomes 4, stored as 4096 and
        // read back as 4.0. Math.Round rounds halves to even, so 2.5 gives 2.
        set { if (SetProperty(_s.RamMb, (int)Math.Round(value) * 1024, _s, (s, v) => s.RamMb = v)) SettingsStore.Save(_s); }
    }

    public int GameLanguageIndex
    {
        // A stored value that is not in the list gives -1, meaning no entry is selected.
        get => Array.IndexOf(GameLanguages, _s.GameLanguage);
        set
        {
            // Out-of-range indices such as -1 are ignored, so the stored language is kept.
            if (value < 0 || value >= GameLanguages.Length) return;
            if (SetProperty(_s.GameLanguage, GameLanguages[value], _s, (s, v) => s.GameLanguage = v)) SettingsStore.Save(_s);
        }
    }

    public int LanguageIndex
    {
        get => Array.IndexOf(Languages, _s.Language);
        set
        {
            if (value < 0 || value >= Languages.Length) return;
            if (!SetProperty(_s.Language, Languages[value], _s, (s, v) => s.Language = v)) return;
            // The interface language is switched at once, before the setting is saved.
            Translations.Instance.Language = _s.Language;
            SettingsStore.Save(_s);
        }
    }

    public string GamePath
    {
        get => _s.GamePath;
        set
        {
            if (!SetProperty(_s.GamePath, value, _s, (s, v) => s.GamePath = v)) return;
            SettingsStore.Save(_s);
            IsInstalled = GameInstaller.IsInstalled(value);
        }
    }

    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private double _installProgress;
    [ObservableProperty] private string _installStage = "";
    [ObservableProperty] private string _installError = "";
    [ObservableProperty] private bool _isInstalled;

    [RelayCommand]
    private async Task PickFolderAsync(TopLevel? top)
    {
        if (top == null) return;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
        // Only the first chosen folder is used, and a folder with no local path is ignored.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path) GamePath = path;
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        IsInstalling = true;
        InstallError = "";
        try
        {
            // Progress is created on the UI thread, so its handler runs there and can set bound
            // properties.
            await GameInstaller.InstallAsync(GamePath, new Progress<(string Stage, double? Value)>(p =>
            {
                InstallStage = p.Stage;
                // A stage without a value resets the bar to 0.
                InstallProgress = p.Value ?? 0;
            }));
        }
        catch (Exception e) { InstallError = e.Message; }
        finally
        {
            IsInstalling = false;
            // Checked in finally, so IsInstalled reflects the folder whether the install succeeded
            // or threw.
            IsInstalled = GameInstaller.IsInstalled(GamePath);
        }
    }
}
