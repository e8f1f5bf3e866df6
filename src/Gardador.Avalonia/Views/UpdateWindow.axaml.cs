/*
 * Avalonia window code-behind; its constructor loads the markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Gardador.Avalonia.Views
{
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }
    }
}
