/*
 * Code-behind of the login view; the constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace Gardador.Avalonia.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
