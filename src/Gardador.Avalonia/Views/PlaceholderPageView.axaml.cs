/*
 * A user control whose content is defined only in markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Gardador.Avalonia.Views;

public partial class PlaceholderPageView : UserControl
{
    public PlaceholderPageView()
    {
        // Builds the child controls from the paired XAML file.
        AvaloniaXamlLoader.Load(this);
    }
}
