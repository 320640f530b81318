using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// L'attesa dell'elaborazione AI (avanzamento simulato, annullo) e i ritocchi della pagina del
// risultato quando la foto e' pronta.
public partial class MainWindow
{
    // ── avanzamento simulato ──
    private DispatcherTimer? _timerSimulazioneAI;
    private DispatcherTimer? _timerCampanaAI;
    private double _avanzamentoAI;
    private DateTime _inizioSimulazioneAI;
    private double _secondiStimatiAI = 30;
    private string _numeroSimulazioneAI = "";
    private string _faseSimulazioneAI = "";
    /// <summary>Il tetto dell'avanzamento simulato: l'ultimo tratto lo chiude il risultato vero.</summary>
    private const double TettoSimulazioneAI = 95;
    // ── "nuovo scatto" appena mostrato ──
    private DispatcherTimer? _timerNuovoScatto;
    /// <summary>Per questo tempo dopo il risultato il tasto "nuovo scatto" non risponde.</summary>
    private static readonly TimeSpan BloccoNuovoScatto = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// L'avanzamento mostrato nell'attesa AI: la percentuale (o il numero grande, se dato), la fase
    /// e le barre.
    /// </summary>
    private void ImpostaAvanzamentoAI(double percentuale, string numeroGrande, string fase)
    {
        percentuale = Math.Clamp(percentuale, 0, 100);
        if (TxtAiPercent != null)
            TxtAiPercent.Text = string.IsNullOrEmpty(numeroGrande)
                ? ((int)percentuale).ToString(CultureInfo.InvariantCulture) + "%"
                : numeroGrande;
        if (TxtAiFase != null && !string.IsNullOrEmpty(fase)) TxtAiFase.Text = fase;
        foreach (var barra in new[] { AiProgressFill, AiProgressFillSharp })
        {
            if (barra?.Parent is FrameworkElement binario)
                barra.Width = binario.ActualWidth * percentuale / 100;
        }
    }

    /// <summary>
    /// Fa crescere l'avanzamento da <paramref name="partenza"/> secondo il tempo stimato del
    /// modello: veloce all'inizio, poi sempre piu' lento, senza superare il 95%.
    /// </summary>
    private void AvviaSimulazioneProgressoAI(int partenza, string numeroGrande, string fase)
    {
        FermaSimulazioneAI();
        _avanzamentoAI = partenza;
        _numeroSimulazioneAI = numeroGrande;
        _faseSimulazioneAI = fase;
        _inizioSimulazioneAI = DateTime.UtcNow;
        _secondiStimatiAI = Math.Max(5, StimaSecondiModello(_session.ModelloIA));
        ImpostaAvanzamentoAI(partenza, numeroGrande, fase);
        _timerSimulazioneAI = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _timerSimulazioneAI.Tick += (_, _) =>
        {
            double t = (DateTime.UtcNow - _inizioSimulazioneAI).TotalSeconds / _secondiStimatiAI;
            // 1 - e^(-2t): allo scadere del tempo stimato si e' all'86% del tratto.
            double simulato = partenza + (TettoSimulazioneAI - partenza) * (1 - Math.Exp(-2 * t));
            _avanzamentoAI = Math.Max(_avanzamentoAI, simulato);
            ImpostaAvanzamentoAI(_avanzamentoAI, _numeroSimulazioneAI, _faseSimulazioneAI);
            // Le celle della foto nella scena d'attesa si staccano col passare dei secondi.
            ImpostaProgressoAttesa((DateTime.UtcNow - _inizioSimulazioneAI).TotalSeconds);
        };
        _timerSimulazioneAI.Start();
    }

    /// <summary>Ferma l'avanzamento simulato e l'attesa del tasto annulla.</summary>
    private void FermaSimulazioneAI()
    {
        _timerSimulazioneAI?.Stop();
        _timerSimulazioneAI = null;
        _timerCampanaAI?.Stop();
        _timerCampanaAI = null;
    }

    /// <summary>Un'attesa rimasta aperta dalla volta precedente si chiude e l'avanzamento riparte da zero.</summary>
    private void ForzaFineProgressoAIUIThread()
    {
        FermaSimulazioneAI();
        _avanzamentoAI = 0;
        ImpostaProgressoAttesa(0);
    }

    /// <summary>Passati i secondi minimi, l'ospite puo' annullare l'elaborazione.</summary>
    private void AvviaTimerAutoCampanaLive()
    {
        _timerCampanaAI?.Stop();
        _timerCampanaAI = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SECONDI_MINIMI_PER_ANNULLA) };
        _timerCampanaAI.Tick += (_, _) =>
        {
            _timerCampanaAI?.Stop();
            MostraBtnAnnullaAI();
        };
        _timerCampanaAI.Start();
    }

    /// <summary>
    /// Una delle frasi della fase (chiave.1, chiave.2, chiave.3) scelta a caso; se la lingua non ne
    /// ha, la frase della chiave stessa.
    /// </summary>
    private string TestoFaseCasuale(string chiave)
    {
        string variante = $"{chiave}.{_attRnd.Next(1, 4)}";
        string testo = Traduci(variante);
        return testo != variante ? testo : Traduci(chiave);
    }

    /// <summary>Il badge sulla foto dice se c'e' un video AI per questo scatto.</summary>
    private void AggiornaTitoliRisultato()
    {
        bool video = VideoAiPerFotoCorrente;
        BadgeVideoIndicatore.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        if (video) TxtBadgeVideo.Text = TestoBtnCreaVideo();
    }

    /// <summary>Con l'elaborazione in corso i tasti del risultato restano fermi; la stampa segue l'impostazione.</summary>
    private void AggiornaVisibilitaModalitaEStampa()
    {
        BloccaInterfacciaIA(_aiInCorso || OverlyAiProcessing.Visibility == Visibility.Visible);
        AggiornaVisibilitaStampa();
    }

    /// <summary>Il pannello a destra col risultato pronto: i tasti tornano attivi e il QR c'e' se c'e' rete o il file.</summary>
    private void AggiornaPannelloDestro()
    {
        BloccaInterfacciaIA(false);
        AggiornaVisibilitaQr();
    }

    /// <summary>Il tasto "nuovo scatto" c'e' solo quando non si sta elaborando.</summary>
    private void AggiornaVisibilitaNuovoScatto()
        => BtnNuovoScatto.Visibility = _aiInCorso ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Appena compare il risultato il tasto "nuovo scatto" non risponde per un attimo: un tocco
    /// rimasto dall'attesa non deve cancellare la foto.
    /// </summary>
    private void LockNuovoScatto()
    {
        BtnNuovoScatto.IsEnabled = false;
        _timerNuovoScatto?.Stop();
        _timerNuovoScatto = new DispatcherTimer { Interval = BloccoNuovoScatto };
        _timerNuovoScatto.Tick += (_, _) =>
        {
            _timerNuovoScatto?.Stop();
            BtnNuovoScatto.IsEnabled = !_aiInCorso;
        };
        _timerNuovoScatto.Start();
    }

    /// <summary>
    /// Il programma non tiene modelli AI in memoria: ogni elaborazione va al worker, quindi la
    /// "magia" si offre sempre quando il resto lo consente.
    /// </summary>
    private static bool FluxLocaleInMemoria() => false;

    /// <summary>Il costo in crediti della magia AI, sul suo tasto.</summary>
    private void AggiornaCostoCreditiAI() => BtnMagiaIA.ToolTip = CostoCrediti(CreditiCostoEffettoAi);

    /// <summary>La riga d'informazione dell'anteprima: testo e avanzamento (0 = solo testo).</summary>
    private void AggiornaProgressoPreview(int percentuale, string testo)
    {
        TxtPreviewInfo.Text = percentuale > 0 ? $"{testo} {percentuale}%" : testo;
    }

    /// <summary>La copertura sopra la pagina durante il passaggio al risultato.</summary>
    private void MostraPaginaConRitentivo(bool ritentivo)
        => OverlayCoperturaScatto.Visibility = ritentivo ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>L'ora di riapertura sul blocco: l'ora sola se e' oggi, altrimenti anche il giorno.</summary>
    private static string TestoOrario(DateTime quando)
        => quando.Date == DateTime.Today
            ? quando.ToString("HH:mm", CultureInfo.InvariantCulture)
            : quando.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dopo un effetto applicato a una foto della galleria: per qualche secondo la foto di partenza
    /// compare nell'inserto, accanto al risultato.
    /// </summary>
    private void MostraConfrontoApplicaDopo(string pathFinale, string pathSorgente)
    {
        var prima = BitmapHelper.CaricaThumbnail(pathSorgente, 600);
        if (prima == null) return;
        InsetImage.Source = prima;
        InsetBorder.Visibility = Visibility.Visible;
        AppLogger.Info($"Confronto prima/dopo: {System.IO.Path.GetFileName(pathSorgente)} -> {System.IO.Path.GetFileName(pathFinale)}");
        var chiusura = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        chiusura.Tick += (_, _) =>
        {
            chiusura.Stop();
            // Se intanto l'ospite ha acceso l'inserto dell'originale, resta il suo.
            if (_insetEnabled) return;
            InsetBorder.Visibility = Visibility.Collapsed;
            InsetImage.Source = null;
        };
        chiusura.Start();
    }
}
