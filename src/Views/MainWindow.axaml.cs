/*
 * Hosts MainViewModel. When it raises LoggedOut, the window unsubscribes, opens a new LoginWindow
 * and closes itself.
 */
using Avalonia.Controls;
using ValnoZo.ViewModels;

namespace ValnoZo.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Subscribes each time a MainViewModel becomes the DataContext.
        if (DataContext is MainViewModel vm) vm.LoggedOut += OnLoggedOut;
    }

    private void OnLoggedOut()
    {
        // The same hand-over as LoginWindow's, the other way round.
        ((MainViewModel)DataContext!).LoggedOut -= OnLoggedOut;
        new LoginWindow().Show();
        Close();
    }
}
