/*
 * Base of the view-models; ViewLocator builds views only for its subclasses.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValnoZo.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
