/*
 * Main window that scales its content by the saved UI scale through a layout transform host.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Gardador.Core;

namespace Gardador.Avalonia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so that ScaleHost can be found.
        ApplyScale(SettingsStore.Current.UiScale);
    }

    public void ApplyScale(double scale)
    {
        var host = this.FindControl<LayoutTransformControl>("ScaleHost");
        if (host is null) return;
        // A scale of exactly 1.0 clears the transform instead of applying an identity scale.
        host.LayoutTransform = scale == 1.0 ? null : new ScaleTransform(scale, scale);
    }
}
