using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Photobooth;

/// <summary>Un avviso breve in basso sulla finestra, che sparisce da solo dopo qualche secondo.</summary>
public static class ToastService
{
    /// <summary>
    /// Mostra l'avviso dal thread della finestra, da qualunque thread si chiami. Il tipo "ok" e'
    /// verde, ogni altro ambra.
    /// </summary>
    public static Task ExecOnUiThreadAsync(Window owner, string testo, string tipo)
        => owner.Dispatcher.InvokeAsync(() => Mostra(owner, testo, tipo)).Task;

    private static void Mostra(Window owner, string testo, string tipo)
    {
        if (owner.Content is not Panel radice) return;
        var colore = tipo == "ok" ? Color.FromRgb(0x15, 0x80, 0x3D) : Color.FromRgb(0xB4, 0x53, 0x09);
        var toast = new Border
        {
            Background = new SolidColorBrush(colore), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 12, 22, 12), Margin = new Thickness(0, 0, 0, 48),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            Child = new TextBlock { Text = testo, FontSize = 18, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
        };
        Panel.SetZIndex(toast, int.MaxValue);
        radice.Children.Add(toast);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) => { timer.Stop(); radice.Children.Remove(toast); };
        timer.Start();
    }
}
