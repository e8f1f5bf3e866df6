/*
 * Avalonia user control whose constructor loads the layout defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace Gardador.Avalonia.Views;

public partial class SendOrderView : UserControl
{
    public SendOrderView() => InitializeComponent();
}
