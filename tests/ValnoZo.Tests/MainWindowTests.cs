/*
 * Drives MainWindow headlessly in two ways. One test uses the sidebar radio buttons' commands and
 * checks which page view the window holds. The other registers a fresh account on the API server,
 * saves its token, signs out through MainViewModel, and checks the auth file, the window and the
 * server's online count.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ValnoZo.Services;
using ValnoZo.ViewModels;
using ValnoZo.Views;

namespace ValnoZo.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Sidebar_shows_each_page_through_the_ViewLocator()
    {
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        // Running each button's Command with its own CommandParameter does what a click would,
        // with no pointer input.
        var nav = window.GetVisualDescendants().OfType<RadioButton>().ToList();
        Assert.Equal(3, nav.Count);
        Assert.Single(window.GetVisualDescendants().OfType<PlayView>());

        nav[1].Command!.Execute(nav[1].CommandParameter);
        // UpdateLayout puts the view for the new page into the visual tree before it is searched.
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<ModsView>());

        nav[2].Command!.Execute(nav[2].CommandParameter);
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<SettingsView>());
        // Only one page view is in the tree at a time, so switching away removes the previous one.
        Assert.Empty(window.GetVisualDescendants().OfType<ModsView>());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sign_out_clears_the_saved_token_and_hands_over_to_the_sign_in_window()
    {
        // Ten hex characters of a new GUID keep the nickname unique on every run.
        var auth = await TestSetup.Server.RegisterAsync("o" + Guid.NewGuid().ToString("N")[..10], "secret1");
        AuthStore.Token = auth!.Token;
        AuthStore.Nickname = auth.Nickname;
        AuthStore.Save();
        // The count is read while the saved token is signed in, so the final assert expects
        // exactly one fewer after sign-out.
        var online = (await TestSetup.Server.GetStatusAsync())!.Online;

        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LogoutCommand.ExecuteAsync(null);

        Assert.False(AuthStore.HasToken);
        Assert.False(File.Exists(TestSetup.AuthFile));
        Assert.False(window.IsVisible);
        // The server no longer counts the token.
        Assert.Equal(online - 1, (await TestSetup.Server.GetStatusAsync())!.Online);
    }
}
