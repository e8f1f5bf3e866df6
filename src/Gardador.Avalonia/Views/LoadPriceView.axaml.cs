/*
 * Avalonia user control whose only behavior is loading its markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Gardador.Avalonia.Views;

public partial class LoadPriceView : UserControl
{
    /// <summary>
    /// Named child controls can be used only after this call.
    /// </summary>
    public LoadPriceView() => InitializeComponent();
}
