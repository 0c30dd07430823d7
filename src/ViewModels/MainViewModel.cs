using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValnoZo.Services;

namespace ValnoZo.ViewModels;

// Главное окно: страницы боковой панели и выход из аккаунта.
public partial class MainViewModel : ViewModelBase
{
    private readonly PlayViewModel _play = new();
    // Settings lives as long as the window, so an install keeps running while another page is shown.
    private readonly SettingsViewModel _settings = new();

    [ObservableProperty] private ViewModelBase _currentPage;

    public MainViewModel() => _currentPage = _play;

    /// <summary>Raised after sign-out; the window hands over to the sign-in window.</summary>
    public event Action? LoggedOut;

    [RelayCommand]
    private void Navigate(string page) => CurrentPage = page switch
    {
        // The mods page re-reads the jars of the current game folder each time it opens.
        "Mods" => new ModsViewModel(),
        "Settings" => _settings,
        _ => _play,
    };

    [RelayCommand]
    private async Task LogoutAsync()
    {
        await new ApiClient { Token = AuthStore.Token }.LogoutAsync();
        AuthStore.Clear();
        _play.Stop();
        LoggedOut?.Invoke();
    }
}
