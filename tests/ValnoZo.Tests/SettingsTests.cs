using System.ComponentModel;
using ValnoZo.Services;
using ValnoZo.ViewModels;

namespace ValnoZo.Tests;

public class SettingsTests
{
    [Fact]
    public void Each_change_is_saved_and_read_back()
    {
        TestSetup.Settings(_ => { });
        AuthStore.Nickname = "Steve";
        var vm = new SettingsViewModel();
        Assert.Equal("Steve", vm.Nickname);

        vm.Nickname = "Alex";
        vm.MemoryGb = 6.4;
        vm.GameLanguageIndex = 1;
        vm.GamePath = "/games/priradex";
        AuthStore.Nickname = null;

        var saved = SettingsStore.Load();
        Assert.Equal(("Alex", 6144, "en_us", "/games/priradex"), (saved.Nickname, saved.RamMb, saved.GameLanguage, saved.GamePath));
        var again = new SettingsViewModel();
        Assert.Equal(("Alex", 6.0, 1), (again.Nickname, again.MemoryGb, again.GameLanguageIndex));
    }

    [Fact]
    public void Interface_language_switches_at_once_and_is_saved()
    {
        TestSetup.Settings(_ => { });
        Translations.Instance.Language = "ru";
        var changed = new List<string?>();
        PropertyChangedEventHandler onChange = (_, e) => changed.Add(e.PropertyName);
        Translations.Instance.PropertyChanged += onChange;

        new SettingsViewModel { LanguageIndex = 1 };
        Translations.Instance.PropertyChanged -= onChange;
        Assert.Equal("Settings", Translations.T("NavSettings"));
        Assert.Contains("Item[]", changed);
        Assert.Equal("en", SettingsStore.Load().Language);
        Translations.Instance.Language = "ru";
    }

    [Fact]
    public async Task A_failed_install_shows_its_error()
    {
        var notADir = Path.Combine(TestSetup.NewDir(), "file");
        File.WriteAllText(notADir, "");
        TestSetup.Settings(s => s.GamePath = notADir);
        var vm = new SettingsViewModel();
        await vm.InstallCommand.ExecuteAsync(null);
        Assert.NotEqual("", vm.InstallError);
        Assert.False(vm.IsInstalling);
        Assert.False(vm.IsInstalled);
    }
}
