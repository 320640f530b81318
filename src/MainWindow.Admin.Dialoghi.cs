using System.Windows;

namespace Photobooth;

// I comandi dei dialoghi e dei tasti: lo scatto dal tasto, il modo pro visibile, lo zoom della
// fotocamera motorizzata e le scelte di visibilita' del setup.
public partial class MainWindow
{
    // Il file del tasto di scatto e quello del modo pro visibile (assegnati nel costruttore statico).
    private static readonly string TastoScattoFile;
    private static readonly string ProModeVisibileFile;

    /// <summary>Secondi del conto alla rovescia quando lo scatto non dice altro.</summary>
    private const int SecondiCountdownScatto = 3;
    /// <summary>Di quanto si muove lo zoom della fotocamera motorizzata a ogni passo.</summary>
    private const double PassoZoomPtz = 10;

    /// <summary>Il prossimo tasto premuto diventa il tasto di scatto.</summary>
    private bool _inAttesaCambioTastoScatto;
    /// <summary>L'ultimo passo di brandeggio dato da un tasto tenuto premuto (ms di sistema).</summary>
    private long _ultimoPtzRepeatMs;
    /// <summary>Il pulsante del modo pro si vede nella barra laterale.</summary>
    private bool _proModeVisibile;
    /// <summary>La stampa multipla (piu' copie a scelta) e' accesa.</summary>
    private bool _isStampaMultipla;

    /// <summary>
    /// Lo scatto: col conto alla rovescia, o coi secondi scritti nel Tag del pulsante ("0" =
    /// subito). Un secondo comando durante uno scatto non fa nulla.
    /// </summary>
    private async void BtnScatto_Click(object? sender, RoutedEventArgs? e)
    {
        if (_session.IsCapturing) return;
        int secondi = sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out int n) ? n : SecondiCountdownScatto;
        PreparaScatto();
        await Capture(secondi);
    }

    /// <summary>Avvicina lo zoom della fotocamera motorizzata (Ctrl+Alt+F).</summary>
    private void AvvicinaZoomPtz(object? sender, RoutedEventArgs? e) => ZoomPtz(PassoZoomPtz);

    /// <summary>Muove lo zoom della fotocamera motorizzata di un passo; l'etichetta dello zoom ne mostra la posizione.</summary>
    private void ZoomPtz(double passo)
    {
        _camWinRt.ZoomPtzBy(passo);
        int percento = _camWinRt.ZoomPercent();
        if (percento >= 0 && LblZoomValScatto != null) LblZoomValScatto.Text = $"{percento}%";
    }

    /// <summary>La stampa multipla accesa o spenta dal suo interruttore nel setup.</summary>
    private void BtnModoStampa_Click(object sender, RoutedEventArgs e) => _isStampaMultipla = BtnModoStampa.IsChecked == true;

    /// <summary>Le copie si alternano fra le due stampanti, o vanno tutte alla principale.</summary>
    private void BtnToggleAlternanza_Click(object sender, RoutedEventArgs e) => _printer.SetAlternanza(BtnToggleAlternanza.IsChecked == true);

    /// <summary>
    /// La scelta sul nome negli effetti riguarda la privacy del festeggiato: si scrive subito,
    /// senza aspettare il salvataggio differito delle impostazioni.
    /// </summary>
    private void SalvaConfigSubito() => AppConfig.FlushPending();
}
