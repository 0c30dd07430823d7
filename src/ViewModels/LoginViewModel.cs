/*
 * Holds the sign-in form's state and turns a submit into a register or login call, keeping the
 * returned token in AuthStore on success. The window subscribes to Success, Guest and
 * CloseRequested, and the view-model only raises them. IsRegister switches both the request that
 * is sent and the texts of Subtitle and SubmitText.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValnoZo.Services;

namespace ValnoZo.ViewModels;

// Окно входа: вход, регистрация, гость.
public partial class LoginViewModel : ViewModelBase
{
    private readonly ApiClient _api;

    /// <summary>
    /// Without an ApiClient it creates its own, and tests pass one that points at an address where
    /// no server listens.
    /// </summary>
    public LoginViewModel(ApiClient? api = null) => _api = api ?? new ApiClient();

    public event Action? Success;
    public event Action? Guest;
    public event Action? CloseRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle), nameof(SubmitText))]
    private bool _isRegister;

    [ObservableProperty] private string _nickname = "";
    [ObservableProperty] private string _password = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = "";

    [ObservableProperty] private bool _isBusy;

    public string Subtitle => Translations.T(IsRegister ? "SubRegister" : "SubLogin");
    public string SubmitText => Translations.T(IsRegister ? "SubmitRegister" : "SubmitLogin");
    public bool HasError => Error.Length > 0;

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Clearing first means a retried submit never keeps showing the previous error.
        Error = "";
        // Проверка до запроса: неверный ник или пароль до сервера не доходят.
        if (Nickname.Length is < 3 or > 16) { Error = Translations.T("ErrNick"); return; }
        if (Password.Length < 6) { Error = Translations.T("ErrPassword"); return; }

        // The finally block resets IsBusy on every path, including exceptions that are not caught
        // here.
        IsBusy = true;
        try
        {
            var auth = IsRegister
                ? await _api.RegisterAsync(Nickname, Password)
                : await _api.LoginAsync(Nickname, Password);
            // A null answer without an exception is treated like an unreachable server.
            if (auth == null) { Error = Translations.T("ErrServer"); return; }
            // Token and nickname are stored and saved before Success is raised, so handlers
            // already see the new sign-in.
            AuthStore.Token = auth.Token;
            AuthStore.Nickname = auth.Nickname;
            AuthStore.Save();
            Success?.Invoke();
        }
        catch (ApiException e) { Error = e.Message; }
        // Сеть, таймаут или нечитаемый ответ.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Error = Translations.T("ErrServer");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ContinueAsGuest() => Guest?.Invoke();

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();
}
