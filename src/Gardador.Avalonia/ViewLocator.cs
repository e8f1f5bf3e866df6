/*
 * Chooses the view for a view model by name: Match accepts only ViewModelBase instances, and Build
 * derives a view type name from the view model's type and creates that view.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Gardador.Avalonia.ViewModels;

namespace Gardador.Avalonia;

/// <summary>Shows a view model with its view: …ViewModels.XViewModel → …Views.XView.</summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with a namespace-qualified name searches only the calling assembly and the
        // core library, so views must live in this assembly; an unknown name gives null and the
        // fallback text.
        var type = Type.GetType(name);
        return type != null
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
