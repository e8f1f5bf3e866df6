/*
 * Holds one navigation entry's title, icon and a factory that builds its view model on demand.
 */
using System;

namespace Gardador.Avalonia.ViewModels;

public class NavItem
{
    public string Title { get; }
    public string Icon { get; }
    public Func<ViewModelBase> Factory { get; }
    public NavItem(string title, string icon, Func<ViewModelBase> factory)
    {
        Title = title; Icon = icon; Factory = factory;
    }
}
