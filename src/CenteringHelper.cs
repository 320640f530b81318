using System.Windows;
using System.Windows.Controls;

namespace Photobooth;

/// <summary>Finestre di servizio aperte al centro della finestra principale.</summary>
public static class CenteringHelper
{
    /// <summary>
    /// Senza licenza la generazione non parte: la finestra lo dice per l'effetto scelto. Chiusa
    /// con una licenza ormai presente, richiama la generazione (argomento vero); altrimenti nulla.
    /// </summary>
    public static void ApriFinestraGenerate_Config(string effetto, string titolo, Action<bool> riprova)
    {
        var testo = new TextBlock
        {
            Text = AppConfig.Tr("Per generare l'effetto serve una licenza attiva.") + Environment.NewLine + effetto,
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
        var chiudi = new Button { Content = "OK", MinWidth = 120, Height = 44, HorizontalAlignment = HorizontalAlignment.Right };
        var pannello = new StackPanel { Margin = new Thickness(24) };
        pannello.Children.Add(testo);
        pannello.Children.Add(chiudi);

        var principale = Application.Current?.MainWindow;
        var finestra = new Window
        {
            Title = titolo,
            Content = pannello,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = principale != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = principale
        };
        chiudi.Click += (_, _) => finestra.Close();
        finestra.Closed += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(AppConfig.LicenzaKey)) riprova(true);
        };
        finestra.Show();
    }
}
