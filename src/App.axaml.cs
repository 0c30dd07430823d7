/*
 * Starts the Avalonia app by restoring saved sign-in state and language, then opening the main
 * window if a token exists or the login window otherwise.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ValnoZo.Services;
using ValnoZo.ViewModels;
using ValnoZo.Views;

namespace ValnoZo;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Runs before the window choice below, which reads HasToken.
        AuthStore.Load();
        Translations.Instance.Language = SettingsStore.Load().Language;
        // Only desktop lifetimes get a main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = AuthStore.HasToken
                ? new MainWindow { DataContext = new MainViewModel() }
                : new LoginWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
