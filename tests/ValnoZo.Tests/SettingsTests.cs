/*
 * Checks three things: each SettingsViewModel change is saved at once and read back, switching the
 * interface language re-texts the open window and is saved, and a failed install reports its error
 * and resets the install flags.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ValnoZo.Services;
using ValnoZo.ViewModels;
using ValnoZo.Views;

namespace ValnoZo.Tests;

public class SettingsTests
{
    [Fact]
    public void Each_change_is_saved_and_read_back()
    {
        TestSetup.Settings(_ => { });
        // With no nickname in the settings, the view model shows the AuthStore nickname.
        AuthStore.Nickname = "Steve";
        var vm = new SettingsViewModel();
        Assert.Equal("Steve", vm.Nickname);

        vm.Nickname = "Alex";
        vm.MemoryGb = 6.4;
        vm.GameLanguageIndex = 1;
        vm.GamePath = "/games/priradex";
        // Clearing it makes the second view model's nickname come only from the saved settings.
        AuthStore.Nickname = null;

        var saved = SettingsStore.Load();
        // 6.4 GB is saved as whole gigabytes, 6 × 1024 = 6144 MB, and language index 1 is saved as
        // en_us.
        Assert.Equal(("Alex", 6144, "en_us", "/games/priradex"), (saved.Nickname, saved.RamMb, saved.GameLanguage, saved.GamePath));
        var again = new SettingsViewModel();
        // 6144 MB reads back as 6.0 GB.
        Assert.Equal(("Alex", 6.0, 1), (again.Nickname, again.MemoryGb, again.GameLanguageIndex));
    }

    [AvaloniaFact]
    public void Interface_language_switches_every_shown_text_at_once_and_is_saved()
    {
        TestSetup.Settings(_ => { });
        // Translations.Instance is shared, so the test starts in Russian and restores Russian at
        // the end.
        Translations.Instance.Language = "ru";
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.NavigateCommand.Execute("Settings");
        window.UpdateLayout();
        var settingsNav = window.GetVisualDescendants().OfType<RadioButton>().Last();
        Assert.Equal("Настройки", settingsNav.Content);

        ((SettingsViewModel)vm.CurrentPage).LanguageIndex = 1;
        // The same RadioButton changes its label without rebuilding the window.
        Assert.Equal("Settings", settingsNav.Content);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Install and launch options");
        Assert.Equal("en", SettingsStore.Load().Language);
        window.Close();
        Translations.Instance.Language = "ru";
    }

    [Fact]
    public async Task A_failed_install_shows_its_error()
    {
        // A plain file where the game folder should be makes the install fail.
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
