using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Photobooth;

/// <summary>
/// L'attesa di un lavoro lungo: una finestrella senza bordi sopra quella che la apre, con il
/// messaggio e una barra che scorre. Chi la apre la chiude quando il lavoro finisce.
/// </summary>
public sealed class Processing : Window
{
    public Processing(string messaggio)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(0x1c, 0x1f, 0x30));
        var pannello = new StackPanel { Margin = new Thickness(36, 28, 36, 28), MinWidth = 320 };
        pannello.Children.Add(new TextBlock
        {
            Text = messaggio,
            Foreground = Brushes.White,
            FontSize = 20,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            Margin = new Thickness(0, 0, 0, 18),
        });
        pannello.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6 });
        Content = pannello;
    }
}
