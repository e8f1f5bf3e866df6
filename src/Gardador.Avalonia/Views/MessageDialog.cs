/*
 * Builds a fixed-width message window in code with wrapped text and an OK button that closes it.
 * When the owner control sits in a Window, the dialog is modal over it and the returned task
 * completes when it closes; otherwise it shows modelessly and the task completes at once.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Gardador.Avalonia.Views;

/// <summary>Маленькое модальное окно с текстом и кнопкой OK.</summary>
public static class MessageDialog
{
    public static async Task ShowAsync(Control owner, string title, string text)
    {
        var ok = new Button { Content = "OK", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right };
        var win = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, ok },
            },
        };
        ok.Click += (_, _) => win.Close();
        if (TopLevel.GetTopLevel(owner) is Window parent) await win.ShowDialog(parent);
        else win.Show();
    }
}
