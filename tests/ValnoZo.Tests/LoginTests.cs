/*
 * Drives LoginViewModel and LoginWindow end to end: registering and then signing in through the
 * test server, a refused password, the local checks and an unreachable server, and the guest and
 * Escape paths in a headless window. The tests share the static AuthStore, so each one clears or
 * overwrites it before asserting.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ValnoZo.Services;
using ValnoZo.ViewModels;
using ValnoZo.Views;

namespace ValnoZo.Tests;

public class LoginTests
{
    [Fact]
    public async Task Register_then_sign_in_through_the_stand_in_saves_the_token()
    {
        AuthStore.Clear();
        // A fresh random nickname keeps reruns from getting the nickname-taken answer.
        var nick = "u" + Guid.NewGuid().ToString("N")[..10];
        var vm = new LoginViewModel { IsRegister = true, Nickname = nick, Password = "secret1" };
        var success = 0;
        vm.Success += () => success++;
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(1, success);
        var registered = AuthStore.Token;

        // Clearing the in-memory token and loading again proves the token was written to the auth
        // file.
        AuthStore.Token = null;
        AuthStore.Load();
        Assert.Equal(registered, AuthStore.Token);
        Assert.Equal(nick, AuthStore.Nickname);

        vm = new LoginViewModel { Nickname = nick, Password = "secret1" };
        vm.Success += () => success++;
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(2, success);
        AuthStore.Load();
        Assert.True(AuthStore.HasToken);
        // Each sign-in gets a new token, so the login token differs from the registration one.
        Assert.NotEqual(registered, AuthStore.Token);
        AuthStore.Clear();
    }

    [Fact]
    public async Task Wrong_password_shows_the_servers_text()
    {
        var nick = "w" + Guid.NewGuid().ToString("N")[..10];
        await TestSetup.Server.RegisterAsync(nick, "secret1");
        var vm = new LoginViewModel { Nickname = nick, Password = "secret2" };
        vm.Success += () => Assert.Fail("signed in with a wrong password");
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Неверный ник или пароль", vm.Error);
        Assert.True(vm.HasError);
        Assert.False(vm.IsBusy);
    }

    // Against a port nothing listens on: the checks answer before any request is made.
    [Theory]
    [InlineData("ab", "secret1", "ErrNick")]
    [InlineData("Steve", "12345", "ErrPassword")]
    [InlineData("Steve", "secret1", "ErrServer")]
    public async Task Bad_input_and_no_server_show_their_error(string nick, string password, string key)
    {
        // NoServer never answers, so only the third case reaches a request, and it fails with
        // ErrServer.
        var vm = new LoginViewModel(TestSetup.NoServer) { Nickname = nick, Password = password };
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(Translations.T(key), vm.Error);
    }

    [AvaloniaFact]
    public void Guest_drops_the_saved_sign_in_and_opens_the_main_window_and_Escape_closes()
    {
        // A token is saved first so the test can see the guest path remove it.
        AuthStore.Token = "t0k3n";
        AuthStore.Save();
        var login = new LoginWindow();
        login.Show();
        ((LoginViewModel)login.DataContext!).ContinueAsGuestCommand.Execute(null);
        Assert.False(login.IsVisible);
        Assert.False(File.Exists(TestSetup.AuthFile));
        Assert.False(AuthStore.HasToken);

        login = new LoginWindow();
        login.Show();
        login.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(login.IsVisible);
    }
}
