using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using OpenCvSharp;
using Photobooth.Services;
using Path = System.IO.Path;

namespace Photobooth;

// Lo scatto: la pagina di scatto, il countdown, il flash, il Best Shot, la strip e il risultato.
public partial class MainWindow
{
    /// <summary>Percorso del file scelto fra gli scatti fisici (Sony, Canon o Best Shot), consumato dallo scatto.</summary>
    private string? _scattoFisicoSonyPath;
    /// <summary>In strip: la posa appena scattata, in attesa di conferma.</summary>
    private string? _stripCandidataPath;

    /// <summary>
    /// Lo scatto candidato della posa della strip, in attesa di conferma: evidenziato nella
    /// striscia degli scatti, dove si aggiunge se non c'e' ancora.
    /// </summary>
    private void MostraStripCandidata(string percorso)
    {
        if (StripScattiFisiciSony.Children.OfType<Button>().Any(b => b.Tag as string == percorso))
            AggiornaSelezioneScattiSony(percorso);
        else
            AggiungiScattoFisicoSony(percorso, evidenzia: true);
    }
    /// <summary>In strip: si sta rifacendo una posa (<see cref="_stripRedoPosa"/>).</summary>
    private bool _stripRedoAttivo;
    private int _fotoScattate;
    private DateTime? _sessioneInizio;
    private int _bestShotEvento;
    /// <summary>La foto della sessione viene dalla raffica del Best Shot (gia' contata).</summary>
    private bool _sessioneDaBestShot;
    /// <summary>La foto della sessione viene da uno scatto gia' fatto (niente flash).</summary>
    private bool _sessioneDaCandidata;
    /// <summary>Party ID "solo timer": il timestamp della foto a cui applicarlo.</summary>
    private string? _partyIdSoloTs;

    /// <summary>
    /// Prepara la pagina di scatto e la mostra: contatore FPS, impostazioni della pagina
    /// (rotazione, cornice live), riquadro del video, pannelli di esposizione e colore.
    /// </summary>
    private void IniziaScatto(FrameworkElement pagina)
    {
        StopCountdown();
        MostraPagina(pagina);
        CaricaImpostazioniTastiera();
        if (CorniceOverlay != null)
            CorniceOverlay.Visibility = _cornicLiveAttiva && CorniceOverlay.Source != null ? Visibility.Visible : Visibility.Collapsed;
        CalcolaSchermoVideoRect();
        AggiornaBottonePannelloCornice();
        MostraEsposizioneSeCanon(false);
        AggiornaBarraEspoScatto();
        AggiornaColoreWb();
        ApplicaMirror();
        AggiornaTestiPannelloColore();
        ConfiguraContatoreFps(true);
        // Il watchdog controlla la camera solo sulla pagina di scatto: parte alla prima apertura.
        if (_camWatchdog == null) StartCamWatchdog();
    }

    /// <summary>I pallini delle pose della strip: pieni quelli gia' scattati, evidenziato quello in corso.</summary>
    private void AggiornaStatoPose()
    {
        if (PnlStatoPose == null) return;
        PnlStatoPose.Children.Clear();
        if (!_session.IsStripMode) return;
        for (int i = 0; i < _session.NumPose; i++)
        {
            bool fatta = i < _session.PoseMats.Count, corrente = i == _session.PosaCorrente;
            PnlStatoPose.Children.Add(new Ellipse
            {
                Width = corrente ? 18 : 12,
                Height = corrente ? 18 : 12,
                Margin = new Thickness(4),
                Fill = fatta || corrente ? Brushes.White : Brushes.Transparent,
                Stroke = Brushes.White,
                StrokeThickness = 2,
            });
        }
    }

    // ─── countdown e flash ───────────────────────────────────────

    /// <summary>Toglie numeri e freccia del countdown.</summary>
    private void StopCountdown()
    {
        CountdownNumZoom?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CountdownNumZoom?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        FrecciaTransform?.BeginAnimation(TranslateTransform.YProperty, null);
        if (GridCountdown != null) GridCountdown.Visibility = Visibility.Collapsed;
        if (GuardaQuiOverlay != null) GuardaQuiOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Il lampo bianco dello scatto: sale subito e si spegne nel tempo scelto (lento, normale,
    /// veloce; auto: piu' breve senza countdown, quando l'ospite e' gia' in posa).
    /// </summary>
    private async Task AnimaFlashAsync(bool dopoCountdown)
    {
        int durataMs = AppConfig.FlashSpeed switch
        {
            DataShooting.OpzioneFlashLento => 600,
            DataShooting.OpzioneFlashVeloce => 150,
            DataShooting.OpzioneFlashNormale => 300,
            _ => dopoCountdown ? 300 : 200,
        };
        var spegni = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(durataMs)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        var fine = new TaskCompletionSource();
        spegni.Completed += (_, _) => fine.TrySetResult();
        FlashOverlay.BeginAnimation(UIElement.OpacityProperty, spegni);
        // Lo scatto parte mentre il bianco e' ancora alto: si aspetta solo il primo terzo.
        await Task.WhenAny(fine.Task, Task.Delay(durataMs / 3));
    }

    // ─── Best Shot ───────────────────────────────────────────────

    /// <summary>Prima di uno scatto fuori dal countdown: via lo stato della posa e il timer di inattivita'.</summary>
    private void PreparaScatto()
    {
        _inactivity.Stop();
        StopCountdown();
        TxtStatoPosaLive.Visibility = Visibility.Collapsed;
    }

    /// <summary>Toglie gli scatti della raffica precedente, dalla striscia e dal disco.</summary>
    private void PreparaBestShot()
    {
        PulisciScattiFisiciSony();
        try
        {
            if (Directory.Exists(BestShotTempDir))
                foreach (string vecchio in Directory.GetFiles(BestShotTempDir))
                    File.Delete(vecchio);
        }
        catch (Exception ex) { AppLogger.Silent("Best Shot: pulizia della cartella", ex); }
    }

    private void MostraOverlayBestShot(bool mostra)
    {
        if (BdrBestShotInCorso != null) BdrBestShotInCorso.Visibility = mostra ? Visibility.Visible : Visibility.Collapsed;
        if (BtnBestShot != null) BtnBestShot.IsEnabled = !mostra;
    }

    private void BtnBestShot_Click(object sender, RoutedEventArgs e) => AvviaBestShot();

    // ─── composizione e risultato ────────────────────────────────

    /// <summary>
    /// Dopo lo scatto salvato come originale: secondo la modalita' l'AI, il cambio sfondo o la
    /// foto classica nella cornice (<paramref name="grezzo"/>: lo scatto da usare invece
    /// dell'ultima posa).
    /// </summary>
    private async Task ElaboraScattoAsync(string timestamp, Mat? grezzo)
    {
        // Se l'elaborazione non riesce non resta la foto finale dello scatto precedente.
        _session.PathFinale = "";
        switch (_session.ModoAttuale)
        {
            // Senza un certificato pronto lo scatto AI va nella cornice come la foto classica.
            case SessionState.Modalita.AI when _certificato?.Pronto == true:
                // Se la generazione non riesce resta la foto vera, come nel cambio sfondo.
                if (!await EseguiGenerazioneAI(timestamp))
                {
                    await SalvaFotoOriginaleAsync(timestamp, grezzo);
                    ConcludiElaborazioneFoto();
                }
                return;
            case SessionState.Modalita.CambioSfondo:
                using (var scatto = grezzo?.Clone() ?? Cv2.ImRead(_session.PathOriginale, ImreadModes.Color))
                {
                    // Senza credito (o effetti della prova) il worker non si chiama: resta la foto vera.
                    if (await CambiaSfondoPagatoAsync(timestamp, scatto) == null)
                    {
                        await SalvaFotoOriginaleAsync(timestamp, scatto);
                        ConcludiElaborazioneFoto();
                    }
                }
                return;
        }
        await ComponiNellaCorniceAsync(timestamp, grezzo);
    }

    /// <summary>La foto classica: lo scatto (o l'ultima posa) nel primo buco, sotto la cornice della sessione.</summary>
    private async Task ComponiNellaCorniceAsync(string timestamp, Mat? grezzo)
    {
        var posa = grezzo ?? _session.PoseMats.LastOrDefault();
        if (posa == null || posa.Empty()) return;
        using var finale = new Mat(_session.DimCornice, MatType.CV_8UC3, Scalar.White);
        var buco = _session.Holes.Count > 0 ? _session.Holes[0] : new OpenCvSharp.Rect(0, 0, finale.Width, finale.Height);
        using (var ridotta = new Mat())
        using (var lavoro = new Mat())
        using (var destinazione = new Mat(finale, buco))
        {
            Cv2.Resize(posa, ridotta, buco.Size, 0, 0, InterpolationFlags.Lanczos4);
            // L'effetto live scelto vale anche per la foto, come nella strip.
            CameraService.ApplyLiveEffectInPlace(ridotta, lavoro, _cam.ActiveEffect);
            ridotta.CopyTo(destinazione);
        }
        // La cornice va sopra la foto, come nella strip.
        ApplicaCorniceOverlay(finale);
        _session.PathFinale = Path.GetFullPath(Path.Combine(_session.CartellaOut, Strings.PrefissoFoto + timestamp + Strings.Estensione));
        await Task.Run(() => finale.SaveImage(_session.PathFinale, new ImageEncodingParam(ImwriteFlags.JpegQuality, 95)));
    }

    /// <summary>
    /// Mostra il risultato dello scatto: in strip ricompone la strip (anche dopo una posa
    /// rifatta, <paramref name="dopoRedo"/>), altrimenti apre la foto finale. L'AI con un
    /// certificato pronto e il cambio sfondo hanno gia' aperto da se' il loro risultato; lo
    /// scatto della festa, che non passa da loro, no.
    /// </summary>
    private async Task MostraRisultatoAsync(bool dopoRedo)
    {
        FermaAnteprima();
        OverlayCoperturaScatto.Visibility = Visibility.Collapsed;
        if (_session.IsStripMode)
        {
            await GeneraFotoStripAsync(dopoRedo);
            return;
        }
        if ((_session.ModoAttuale == SessionState.Modalita.CambioSfondo || (_session.ModoAttuale == SessionState.Modalita.AI && _certificato?.Pronto == true))
            && PageRisultato.Visibility == Visibility.Visible) return;
        if (!string.IsNullOrEmpty(_session.PathFinale) && File.Exists(_session.PathFinale))
            MostraRisultato(_session.PathFinale);
    }

    /// <summary>Modalita' ritratto: la foto elaborata si rivede subito, senza la pagina del risultato.</summary>
    private void MostraAnteprimaRitratto() => AnteprimaDaSessione();

    /// <summary>
    /// La strip e' completa (o una posa e' stata rifatta): compone la foto finale e la mostra.
    /// Una posa rifatta ricompone sullo stesso file la strip gia' contata: come la strip generata
    /// su richiesta non si conta di nuovo, e il QR della strip di prima si dimentica.
    /// </summary>
    private async Task GeneraFotoStripAsync(bool chiudereRedo)
    {
        if (chiudereRedo)
        {
            OverlayRedo.Visibility = Visibility.Collapsed;
            if (_qrDB.Remove(_stripPathFinaleRedo)) SalvaQrDB();
        }
        await FinalizzaStrip(suRichiesta: chiudereRedo);
    }

    /// <summary>Toglie la strip composta dalle pose precedenti: non corrisponde piu' agli scatti.</summary>
    private void InvalidaStrisciaUnificata()
    {
        foreach (var posa in _stripPoseRedo) posa.Dispose();
        _stripPoseRedo.Clear();
        _stripTsRedo.Clear();
        _stripPathFinaleRedo = "";
    }

    /// <summary>Prima di usare una posa candidata: sparisce l'anteprima della posa precedente.</summary>
    private void ResetSlot()
    {
        OverlayRedo.Visibility = Visibility.Collapsed;
        BtnRedoLarge.Visibility = Visibility.Collapsed;
        TxtPreviewInfo.Visibility = Visibility.Collapsed;
    }

    // ─── party ───────────────────────────────────────────────────

    /// <summary>Un telefono e' collegato al telecomando della festa.</summary>
    private bool PartyConnesso() => _tele.Attivo && _tele.TelefoniCollegati > 0;

    /// <summary>
    /// Party ID sulla foto appena scattata; senza telefoni collegati, o senza un certificato pronto
    /// (che il Party ID della festa richiede), vale solo per questo scatto ("solo timer").
    /// </summary>
    private async Task<bool> InviaPartyAsync(string timestamp)
    {
        _partyIdSoloTs = PartyConnesso() && _certificato?.Pronto == true ? null : timestamp;
        // Il certificato su ogni scatto e' la cornice della sessione: lo scatto vi si compone, e
        // ApplicaPartyIdAsync lo trova gia' applicato.
        if (PartyIdApplicato()) await ComponiNellaCorniceAsync(timestamp, null);
        return await ApplicaPartyIdAsync(_session.PathOriginale);
    }

    /// <summary>Una statistica dello scatto (passo e dettaglio) verso il server delle licenze.</summary>
    private void RegistraStatistica(string passo, string dettaglio)
        => ModificaFoto(_chiaveLicenza ?? "", _isTrial ? apa.bgt.CI() : apa.bgt.Cw(), passo, dettaglio);
}
