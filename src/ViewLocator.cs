/*
 * Acts as the data template for any ViewModelBase and creates the matching view by reflection
 * through its parameterless constructor.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ValnoZo.ViewModels;

namespace ValnoZo;

/// <summary>
/// Builds the view for a view-model by name: ValnoZo.ViewModels.XxxViewModel → ValnoZo.Views.XxxView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        // An unknown view name shows a text block instead of throwing.
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
