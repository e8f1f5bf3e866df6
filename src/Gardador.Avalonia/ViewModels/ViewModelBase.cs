/*
 * Base of the view models: ViewLocator matches this type, and ObservableObject supplies change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Gardador.Avalonia.ViewModels;

public class ViewModelBase : ObservableObject
{
}
