/*
 * Code-behind of the mods page that only loads its XAML.
 */
using Avalonia.Controls;

namespace ValnoZo.Views;

public partial class ModsView : UserControl
{
    public ModsView() => InitializeComponent();
}
