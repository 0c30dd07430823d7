/*
 * Runs PlayViewModel against three servers: the running API server, a loopback port with no
 * listener, and a small hand-written HTTP responder that reports the game server down. The badge
 * text, version, address and news are compared with what ApiClient reads directly. PLAY is tried
 * on an empty game folder and on the folder that TestSetup.InstalledGame installs once. In that
 * folder, the launched game's latest.log records what it was given.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using ValnoZo.Services;
using ValnoZo.ViewModels;

namespace ValnoZo.Tests;

public class PlayTests
{
    [AvaloniaFact]
    public async Task Badge_shows_the_servers_count_version_address_and_news()
    {
        var vm = new PlayViewModel();
        await vm.RefreshAsync();
        var status = (await TestSetup.Server.GetStatusAsync())!;
        // The expected text is built from the same status values, so the test does not depend on
        // the server's current numbers.
        Assert.Equal(Translations.T("OnlineCount", status.Online, status.Max), vm.OnlineText);
        Assert.Equal(status.Version, vm.ServerVersion);
        Assert.Equal("play.server.example", vm.ServerAddress);
        Assert.Equal((await TestSetup.Server.GetNewsAsync())!, vm.News);
        Assert.Equal(Translations.T("PlayReady"), vm.PlayState);
        vm.Stop();
    }

    [AvaloniaFact]
    public async Task Badge_is_offline_when_the_server_says_so_or_does_not_answer()
    {
        var silent = new PlayViewModel(TestSetup.NoServer);
        // Before the first refresh, the badge shows the loading text.
        Assert.Equal(Translations.T("OnlineLoading"), silent.OnlineText);
        await silent.RefreshAsync();
        Assert.Equal(Translations.T("OnlineOffline"), silent.OnlineText);
        // When nothing answers, the version is left empty.
        Assert.Equal("", silent.ServerVersion);
        silent.Stop();

        // A server that is up but reports the game server down.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
        listener.Start();
        var serve = Task.Run(async () =>
        {
            // Two connections are answered in turn, each closed after one reply.
            for (var i = 0; i < 2; i++)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // The request is read once and ignored, so every request gets the same reply.
                await stream.ReadAsync(new byte[4096]);
                // onlineNow false marks the game server as down even though the HTTP call
                // succeeds.
                var body = """{"address":"a","fullAddress":"a:1","version":"v","online":0,"max":10,"onlineNow":false,"motd":""}""";
                // Content-Length uses body.Length in characters, which equals the byte count only
                // because the body is ASCII.
                await stream.WriteAsync(Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        var down = new PlayViewModel(new ApiClient { BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}" });
        await down.RefreshAsync();
        // The badge is offline, yet the version "v" still shows, unlike the no-answer case.
        Assert.Equal(Translations.T("OnlineOffline"), down.OnlineText);
        Assert.Equal("v", down.ServerVersion);
        down.Stop();
    }

    [AvaloniaFact]
    public async Task Play_without_the_game_asks_to_install_it()
    {
        TestSetup.Settings(s => s.GamePath = TestSetup.NewDir());
        var vm = new PlayViewModel(TestSetup.NoServer);
        await vm.PlayCommand.ExecuteAsync(null);
        Assert.Equal(Translations.T("PlayNeedInstall"), vm.PlayState);
        vm.Stop();
    }

    [AvaloniaFact]
    public async Task Play_starts_the_game_with_the_settings_and_synced_mods_until_it_closes()
    {
        // Awaiting the shared Lazy task installs the game folder only once across the tests.
        var dir = await TestSetup.InstalledGame.Value;
        TestSetup.Settings(s => { s.GamePath = dir; s.Nickname = "Alex"; s.GameLanguage = "en_us"; });
        // The jar is deleted so that the mod line in the log proves PLAY restores synced mods
        // before launching.
        File.Delete(Path.Combine(dir, "mods", "townscreate-1.4.2.jar"));
        // The auth nickname differs from the settings nickname, so the log shows which one becomes
        // username and which becomes ml.nick.
        AuthStore.Token = "t0k3n";
        AuthStore.Nickname = "Steve";

        var vm = new PlayViewModel();
        var states = new List<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.PlayState)) states.Add(vm.PlayState); };
        // When the command completes, the closed state is already recorded, so it waits for the
        // game to exit.
        await vm.PlayCommand.ExecuteAsync(null);
        vm.Stop();
        // AuthStore is process-wide, so it is cleared for the tests that follow.
        AuthStore.Clear();

        Assert.Equal(new[] { "PlayStarting", "PlayRunning", "PlayClosed" }.Select(k => Translations.T(k)), states);
        var log = File.ReadAllLines(Path.Combine(dir, "logs", "latest.log"));
        Assert.Contains("username: Alex", log);
        Assert.Contains("ml.nick: Steve", log);
        Assert.Contains("ml.token: given", log);
        Assert.Contains("lang:en_us", log);
        Assert.Contains("mod: townscreate-1.4.2.jar", log);
    }
}
