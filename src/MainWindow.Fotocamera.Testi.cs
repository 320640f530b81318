using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Photobooth;

// I testi tradotti della finestra e gli avvisi brevi.
public partial class MainWindow
{
    /// <summary>
    /// Il testo della chiave nella lingua scelta; se manca, quello della lingua predefinita; se
    /// manca anche li', la chiave stessa (che per molti testi e' gia' la frase italiana).
    /// </summary>
    internal string Traduci(string chiave)
    {
        if (_tr.TryGetValue(_lingua, out var tabella) && tabella.TryGetValue(chiave, out var testo)) return testo;
        if (_tr.TryGetValue(LinguaPredefinita, out var predefinita) && predefinita.TryGetValue(chiave, out testo)) return testo;
        return chiave;
    }

    private string Testo(string chiave) => Traduci(chiave);

    /// <summary>Il colore con l'opacita' data (0–1).</summary>
    private static Color ConOpacita(Color colore, double opacita)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(opacita, 0, 1) * 255), colore.R, colore.G, colore.B);

    // ─── avvisi ──────────────────────────────────────────────────

    /// <summary>Un avviso nella finestra informazioni, che resta finche' l'utente non la chiude.</summary>
    private void MostraAvviso(string messaggio, string? titolo = null)
        => Dispatcher.Invoke(() => MostraOverlayInfo(titolo ?? "", messaggio));

    /// <summary>Un avviso che si chiude da solo dopo <paramref name="secondi"/>.</summary>
    private void MostraAvviso(string messaggio, int secondi)
    {
        MostraAvviso(messaggio, null);
        var chiusura = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, secondi)) };
        chiusura.Tick += (_, _) =>
        {
            chiusura.Stop();
            if (OverlayInfo != null) OverlayInfo.Visibility = Visibility.Collapsed;
        };
        chiusura.Start();
    }

    /// <summary>Un errore con una riga di spiegazione sotto.</summary>
    public void MostraErrore(string messaggio, string? dettaglio)
        => MostraOverlayErrore(string.IsNullOrEmpty(dettaglio) ? messaggio : messaggio + "\n" + dettaglio);

    private DispatcherTimer? _toastTimer;

    /// <summary>
    /// Una scritta in basso che sparisce da sola. La durata e' in millisecondi; sotto 1000 e'
    /// letta come secondi.
    /// </summary>
    private void MostraToast(string testo, int durata)
    {
        Dispatcher.Invoke(() =>
        {
            if (BrdToast == null || TxtToast == null) return;
            TxtToast.Text = testo;
            BrdToast.ToolTip = null;
            BrdToast.Visibility = Visibility.Visible;
            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durata < 1000 ? durata * 1000 : durata) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer?.Stop();
                BrdToast.Visibility = Visibility.Collapsed;
            };
            _toastTimer.Start();
        });
    }

    /// <summary>Una scritta che rimanda a un indirizzo (la galleria): l'indirizzo sta nel suggerimento.</summary>
    private void MostraToast(string testo, string indirizzo)
    {
        MostraToast(testo, 4000);
        Dispatcher.Invoke(() => { if (BrdToast != null && !string.IsNullOrEmpty(indirizzo)) BrdToast.ToolTip = indirizzo; });
    }

    /// <summary>Un messaggio dell'evento appena scelto.</summary>
    private void MostraMessaggioEvento(string testo) => MostraToast(testo, 4000);

    /// <summary>Chiude l'avviso al tocco.</summary>
    private void BrdToast_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _toastTimer?.Stop();
        BrdToast.Visibility = Visibility.Collapsed;
    }
}
