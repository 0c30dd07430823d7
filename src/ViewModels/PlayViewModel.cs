/*
 * Drives the play page. The constructor and a 30-second DispatcherTimer call RefreshAsync, which
 * fetches the server status and news through ApiClient, and PlayAsync syncs the mods and launches
 * the game. The launch state is kept as a translation key plus arguments rather than as finished
 * text, so PlayState follows language changes. Stop halts the polling, and MainViewModel calls it
 * on sign-out.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValnoZo.Services;

namespace ValnoZo.ViewModels;

// Страница «Играть»: статус сервера, новости и запуск игры.
public partial class PlayViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly DispatcherTimer _timer;
    private ApiStatus? _status;
    private bool _loaded;
    private string _stateKey = "PlayReady";
    private object[] _stateArgs = [];

    public PlayViewModel(ApiClient? api = null)
    {
        _api = api ?? new ApiClient();
        // Texts built with T are re-read when the interface language changes.
        Translations.Instance.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(OnlineText));
            OnPropertyChanged(nameof(PlayState));
        };
        // DispatcherTimer ticks run on the UI thread, so RefreshAsync updates News and raises
        // property changes there.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, async (_, _) => await RefreshAsync());
        _timer.Start();
        // The first refresh starts at once rather than after 30 seconds, and it is not awaited, so
        // the constructor returns while the request runs.
        _ = RefreshAsync();
    }

    public ObservableCollection<ApiNews> News { get; } = new();

    /// <summary>
    /// Before the first answer it shows a loading text; after that, a null status or one without
    /// OnlineNow shows offline.
    /// </summary>
    public string OnlineText =>
        !_loaded ? Translations.T("OnlineLoading")
        : _status is { OnlineNow: true } s ? Translations.T("OnlineCount", s.Online, s.Max)
        : Translations.T("OnlineOffline");

    public string ServerVersion => _status?.Version ?? "";
    public string ServerAddress => _status?.Address ?? "";
    public string PlayState => Translations.T(_stateKey, _stateArgs);

    /// <summary>Статус и новости; без ответа сервера статус — офлайн, новости остаются прежними.</summary>
    public async Task RefreshAsync()
    {
        _status = await _api.GetStatusAsync();
        _loaded = true;
        OnPropertyChanged(nameof(OnlineText));
        OnPropertyChanged(nameof(ServerVersion));
        OnPropertyChanged(nameof(ServerAddress));

        var news = await _api.GetNewsAsync();
        if (news == null) return;
        News.Clear();
        foreach (var n in news) News.Add(n);
    }

    public void Stop() => _timer.Stop();

    [RelayCommand]
    private async Task PlayAsync()
    {
        var s = SettingsStore.Load();
        if (!GameInstaller.IsInstalled(s.GamePath)) { SetState("PlayNeedInstall"); return; }
        SetState("PlayStarting");
        try
        {
            // A failed mod sync only sets a warning and the launch goes on, so PlayModsWarn
            // replaces PlayStarting until PlayRunning.
            try { await GameInstaller.EnsureModsAsync(s.GamePath, null); }
            catch { SetState("PlayModsWarn"); }
            var nick = SettingsViewModel.GameNickname(s);
            // Start waits for Java synchronously, so it runs off the UI thread.
            using var game = await Task.Run(() =>
                GameLauncher.Start(s.GamePath, nick, s.RamMb, s.GameLanguage, AuthStore.Token, AuthStore.Nickname));
            SetState("PlayRunning");
            // The page shows PlayRunning until the game exits.
            await game.WaitForExitAsync();
            SetState("PlayClosed");
        }
        catch (Exception e) { SetState("PlayError", e.Message); }
    }

    private void SetState(string key, params object[] args)
    {
        _stateKey = key;
        _stateArgs = args;
        OnPropertyChanged(nameof(PlayState));
    }
}
