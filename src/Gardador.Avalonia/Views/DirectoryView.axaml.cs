/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Gardador.Avalonia.Views;

public partial class DirectoryView : UserControl
{
    public DirectoryView()
    {
        // Builds the controls declared in the paired AXAML markup.
        InitializeComponent();
    }
}
