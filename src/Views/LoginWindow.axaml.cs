/*
 * Login window that creates its own view model, listens for its success, guest and close events,
 * and on success or guest opens the main window and closes itself.
 */
using Avalonia.Controls;
using ValnoZo.Services;
using ValnoZo.ViewModels;

namespace ValnoZo.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow()
    {
        _vm = new LoginViewModel();
        InitializeComponent();

        _vm.Success += OnSuccess;
        _vm.Guest += OnGuest;
        _vm.CloseRequested += Close;

        DataContext = _vm;
    }

    private void OpenMain()
    {
        // Handlers are detached before closing so no further view model event reaches this window.
        _vm.Success -= OnSuccess;
        _vm.Guest -= OnGuest;
        _vm.CloseRequested -= Close;
        var main = new MainWindow { DataContext = new MainViewModel() };
        main.Show();
        Close();
    }

    private void OnSuccess() => OpenMain();

    private void OnGuest()
    {
        // Guest entry clears the stored auth state before the main window is built.
        AuthStore.Clear();
        OpenMain();
    }
}
