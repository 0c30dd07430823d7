/*
 * Settings user control whose constructor only loads its AXAML-declared content.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ValnoZo.ViewModels;

namespace ValnoZo.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the markup-defined child controls during construction.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
