using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using ValnoZo.Services;
using ValnoZo.Views;

namespace ValnoZo.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void App_opens_sign_in_without_a_saved_token_and_main_window_with_one_in_the_saved_language()
    {
        AuthStore.Clear();
        TestSetup.Settings(s => s.Language = "en");
        Assert.IsType<LoginWindow>(Start());
        Assert.Equal("en", Translations.Instance.Language);

        File.WriteAllText(TestSetup.AuthFile, """{"token":"t0k3n","nickname":"Steve"}""");
        TestSetup.Settings(s => s.Language = "ru");
        Assert.IsType<MainWindow>(Start());
        Assert.Equal("ru", Translations.Instance.Language);
        AuthStore.Clear();
    }

    // What Program.Main's desktop lifetime does: App picks the first window.
    private static Window? Start()
    {
        // Never started, and closing the windows later must not shut the test application down.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        // Shown and closed, so a sign-in window left unshown keeps no radio group for later ones.
        var window = lifetime.MainWindow!;
        window.Show();
        window.Close();
        return window;
    }
}
