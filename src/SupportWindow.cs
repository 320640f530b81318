using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Photobooth.Services;

namespace Photobooth;

/// <summary>
/// Assistenza tecnica: i dati della licenza e della macchina da comunicare al supporto e una
/// richiesta scritta dal cliente, mandata con il rapporto della macchina. Finestra non modale.
/// </summary>
public sealed class SupportWindow : Window
{
    private readonly string _lingua;
    private readonly TextBox _descrizione;
    private readonly Button _invia;
    private readonly TextBlock _esito;

    /// <summary>Il titolo in cima alla finestra.</summary>
    public TextBlock TxtSupportoHeader { get; } = new() { FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) };

    public SupportWindow(string chiave, string email, string scadenza, int crediti, bool isTrial, string versione, string lingua)
    {
        _lingua = lingua;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var pannello = new StackPanel { Margin = new Thickness(20) };
        pannello.Children.Add(TxtSupportoHeader);
        pannello.Children.Add(Riga(L("Licenza", "Licence"), isTrial ? L("prova", "trial") : MascheraChiave(chiave)));
        pannello.Children.Add(Riga("E-mail", email));
        pannello.Children.Add(Riga(L("Scadenza", "Expiry"), scadenza));
        pannello.Children.Add(Riga(L("Crediti", "Credits"), crediti < 0 ? "—" : crediti.ToString()));
        pannello.Children.Add(Riga(L("Versione", "Version"), versione));
        pannello.Children.Add(new TextBlock { Text = L("Descrivi il problema:", "Describe the problem:"), Margin = new Thickness(0, 14, 0, 4) });
        _descrizione = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        pannello.Children.Add(_descrizione);
        _invia = new Button { Content = L("Invia al supporto", "Send to support"), Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(0, 8, 0, 8) };
        _invia.Click += async (_, _) => await InviaAsync();
        pannello.Children.Add(_invia);
        _esito = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        pannello.Children.Add(_esito);
        Content = pannello;
    }

    private string L(string it, string en) => string.Equals(_lingua, "it", StringComparison.OrdinalIgnoreCase) ? it : en;

    /// <summary>Della chiave si vedono solo le ultime quattro lettere.</summary>
    private static string MascheraChiave(string chiave) =>
        string.IsNullOrEmpty(chiave) || chiave.Length <= 4 ? "****" : "****" + chiave[^4..];

    private static TextBlock Riga(string etichetta, string valore) => new()
    {
        Text = etichetta + ": " + (string.IsNullOrEmpty(valore) ? "—" : valore),
        Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>
    /// Manda la richiesta con il rapporto della macchina al servizio di supporto; quella non
    /// inviata resta salvata (si rimanda al prossimo avvio) e se ne mostra il file.
    /// </summary>
    private async Task InviaAsync()
    {
        _invia.IsEnabled = false;
        _esito.Foreground = Brushes.Gray;
        _esito.Text = L("Invio in corso...", "Sending...");
        string richiesta = await CrashReporter.CreaRichiestaSupportoAsync(_descrizione.Text);
        var esito = await CrashReporter.InviaRichiestaSupportoAsync(apa.bgt.aKz(), richiesta);
        if (esito.Ok) CrashReporter.TogliRichiestaSupportoInAttesa();
        _esito.Foreground = esito.Ok ? Brushes.ForestGreen : Brushes.IndianRed;
        _esito.Text = esito.Ok
            ? L("Richiesta inviata: il supporto ti ricontattera'.", "Request sent: support will get back to you.")
            : L("Invio non riuscito (", "Sending failed (") + esito.Dettaglio + L("): richiesta salvata in ", "): request saved as ")
              + CrashReporter.SalvaRichiestaSupportoNonInviata(richiesta);
        // Dopo un invio riuscito il pulsante resta spento: la stessa richiesta non parte due volte.
        _invia.IsEnabled = !esito.Ok;
    }
}
