/*
 * Builds a fixed-width support window that lists licence and machine details, then offers a
 * free-text box and a send button. Sending is done by the caller's delegate, which receives the
 * text box, the button and the result line and reports back through them. Labels follow the
 * language passed to the constructor, not Strings.Lingua.
 */
using System.Windows;
using System.Windows.Controls;

namespace Photobooth;

/// <summary>
/// Assistenza tecnica: i dati della licenza e della macchina da comunicare al supporto e una
/// richiesta scritta dal cliente, che la finestra principale manda con il rapporto della macchina
/// (InviaRichiestaSupportoAsync). Finestra non modale.
/// </summary>
public sealed class SupportWindow : Window
{
    /// <summary>
    /// Read by L, so every label stays in the language given at construction.
    /// </summary>
    private readonly string _lingua;
    private readonly TextBox _descrizione;
    private readonly Button _invia;
    private readonly TextBlock _esito;

    /// <summary>Il titolo in cima alla finestra.</summary>
    public TextBlock TxtSupportoHeader { get; } = new() { FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) };

    public SupportWindow(string chiave, string email, string scadenza, int crediti, bool isTrial, string versione, string lingua,
        Func<TextBox, Button, TextBlock, Task> invia)
    {
        _lingua = lingua;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var pannello = new StackPanel { Margin = new Thickness(20) };
        pannello.Children.Add(TxtSupportoHeader);
        // A trial shows no key at all. Otherwise MascheraChiave keeps the last four characters, so
        // "ABCD-1234" shows "****1234", while a null key or one of four or fewer characters shows
        // only "****".
        pannello.Children.Add(Riga(L("Licenza", "Licence"), isTrial ? L("prova", "trial") : MascheraChiave(chiave)));
        pannello.Children.Add(Riga("E-mail", email));
        pannello.Children.Add(Riga(L("Scadenza", "Expiry"), scadenza));
        // A negative credit count is shown as a dash rather than a number.
        pannello.Children.Add(Riga(L("Crediti", "Credits"), crediti < 0 ? "—" : crediti.ToString()));
        pannello.Children.Add(Riga(L("Versione", "Version"), versione));
        pannello.Children.Add(new TextBlock { Text = L("Descrivi il problema:", "Describe the problem:"), Margin = new Thickness(0, 14, 0, 4) });
        _descrizione = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        pannello.Children.Add(_descrizione);
        _invia = new Button { Content = L("Invia al supporto", "Send to support"), Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(0, 8, 0, 8) };
        // The lambda reads _esito when clicked, not when created, so it gets the TextBlock
        // assigned two lines below rather than null.
        _invia.Click += async (_, _) => await invia(_descrizione, _invia, _esito);
        pannello.Children.Add(_invia);
        _esito = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        pannello.Children.Add(_esito);
        Content = pannello;
    }

    /// <summary>
    /// The comparison ignores case, so "IT" also gives Italian. Any other value, including null,
    /// gives English.
    /// </summary>
    private string L(string it, string en) => string.Equals(_lingua, "it", StringComparison.OrdinalIgnoreCase) ? it : en;

    /// <summary>Della chiave si vedono solo le ultime quattro lettere.</summary>
    private static string MascheraChiave(string chiave) =>
        string.IsNullOrEmpty(chiave) || chiave.Length <= 4 ? "****" : "****" + chiave[^4..];

    /// <summary>
    /// A null or empty value is shown as a dash, so Riga("E-mail", "") yields "E-mail: —".
    /// </summary>
    private static TextBlock Riga(string etichetta, string valore) => new()
    {
        Text = etichetta + ": " + (string.IsNullOrEmpty(valore) ? "—" : valore),
        Margin = new Thickness(0, 2, 0, 2)
    };
}
