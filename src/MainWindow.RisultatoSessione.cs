using System.Windows;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// -----------------------------------------------------------------------------
// MainWindow.RisultatoSessione
// L'inizio di uno scatto: lo stato azzerato, la modalita', la camera scelta e
// accesa, la striscia pronta e la pagina di scatto.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    // Parti del nome con cui le webcam particolari si presentano.
    private const string NomeBrio = "BRIO";
    private const string NomePocket3 = "Pocket 3";
    private const string NomeInsta360 = "Insta360";

    private Task<bool>? _preOpenCameraTask;
    private Task<bool>? _preOpenWinRtTask;
    private DispatcherTimer? _refreshCreditiTimer;
    private InfoCamera? _cameraCorrente;

    /// <summary>Nuovo ospite: niente annulli, confronti o QR rimasti dallo scatto precedente.</summary>
    private void ResetStatoGlobale()
    {
        _aiAnnullatoDaUtente = false;
        _pathGalleriaSorgente = null;
        _qrUploading = false;
        _stripRedoSelezione = false;
        _session.IsApplicaDopo = false;
    }

    /// <summary>La cornice in cache si rilegge: puo' essere cambiata tra due ospiti.</summary>
    private void ResetCacheGlobali()
    {
        lock (_corniceLock)
        {
            _corniceCache?.Dispose();
            _corniceCache = null;
            _corniceCacheKey = null;
        }
    }

    /// <summary>Chiude gli overlay che uno scatto precedente puo' aver lasciato aperti.</summary>
    private void ChiudiOverlayAperti()
    {
        ChiudiTastiera();
        OverlayLimite.Visibility = Visibility.Collapsed;
        OverlayRedo.Visibility = Visibility.Collapsed;
        OverlayErrore.Visibility = Visibility.Collapsed;
        OverlayInfo.Visibility = Visibility.Collapsed;
        OverlaySfondi.Visibility = Visibility.Collapsed;
        OverlayColore.Visibility = Visibility.Collapsed;
        OverlayCoperturaScatto.Visibility = Visibility.Collapsed;
    }

    /// <summary>Azzera lo scatto, le pose della striscia e la foto mostrata.</summary>
    private void ResetStatoScatto()
    {
        _session.ResetPerNuovoScatto();
        ResetPoseStrip();
        _scattoRepCorrente = "";
        _variantiCorrenti = new List<string>();
        _varianteIdx = 0;
    }

    /// <summary>Le pose tenute per rifare una posa della striscia si liberano.</summary>
    private void ResetPoseStrip()
    {
        foreach (var posa in _stripPoseRedo) posa.Dispose();
        _stripPoseRedo.Clear();
        _stripTsRedo.Clear();
        _stripPathFinaleRedo = "";
        _stripRedoPosa = -1;
        _stripRedoAttivo = false;
    }

    private void ImpostaModo(SessionState.Modalita modo)
    {
        _session.ModoAttuale = modo;
        AppLogger.Info("Modalita' scelta: " + modo);
    }

    /// <summary>Ogni ospite parte senza effetto live.</summary>
    private void ResetRegolazioni()
    {
        _cam.ActiveEffect = LiveEffect.None;
        _camWinRt.ActiveEffect = LiveEffect.None;
        AggiornaSelettoreFiltro();
    }

    /// <summary>La pagina di scatto secondo la modalita': effetti live e sfondi da riusare.</summary>
    private void AggiornaUiScatto()
    {
        AggiornaSelettoreFiltro();
        AggiornaBottoniRiusaSfondo();
    }

    /// <summary>Riparte il timer di inattivita' dell'ospite.</summary>
    private void AvviaTimerSessione()
    {
        _inactivity.Stop();
        _inactivity.Start();
    }

    /// <summary>
    /// Il risultato in attesa dell'effetto AI: il tempo dell'ospite riparte; finche' l'elaborazione
    /// dura, il ritorno all'inizio aspetta (InattivitaTimerTick).
    /// </summary>
    private void AggiornaTimerRisultato() => AvviaTimerSessione();

    /// <summary>
    /// Il risultato pronto: parte il tempo dopo cui, senza tocchi, l'ospite torna alla scelta della
    /// modalita'; se serve davvero lo decide InattivitaTimerTick (pagina mostrata, scatto o AI in corso).
    /// </summary>
    private void AvviaAutoCloseTimerSeNecessario() => AvviaTimerSessione();

    private string NomeCameraScelta() => CmbFotocamere?.SelectedItem?.ToString() ?? "";

    private bool RilevaBrio() => NomeCameraScelta().Contains(NomeBrio, StringComparison.OrdinalIgnoreCase);

    private bool RilevaPocket3() => NomeCameraScelta().Contains(NomePocket3, StringComparison.OrdinalIgnoreCase);

    private bool RilevaInsta360() => NomeCameraScelta().Contains(NomeInsta360, StringComparison.OrdinalIgnoreCase);

    /// <summary>I comandi dell'inquadratura servono solo alla webcam WinRT che si muove, come i tasti PTZ.</summary>
    private void AggiornaControlliCamera()
    {
        bool motorizzata = _useWinRtCamera && _camWinRt.SupportsPanTilt;
        if (PnlInquadraturaToggle is not null)
            PnlInquadraturaToggle.Visibility = motorizzata ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Collega la Sony e le fa salvare i JPEG nella cartella temporanea.</summary>
    private async Task<bool> ConnettiLiveViewSonyAsync()
    {
        _sonySdk ??= new SonySdkService(Dispatcher);
        if (!await _sonySdk.ConnectAsync()) return false;
        Directory.CreateDirectory(CameraTempDir);
        _sonySdk.SetSaveFolder(CameraTempDir);
        _sonySdk.ForceJpegFileType();
        return true;
    }

    /// <summary>Il live della Sony sulla pagina di scatto, con esposizione, bilanciamento e foto in arrivo.</summary>
    private void AvviaLiveSony()
    {
        if (_sonySdk == null) return;
        // Staccati prima di riattaccarli: ogni evento ha un solo gestore anche se il live riparte.
        _sonySdk.FrameReady -= AggiornaFrameLiveSony;
        _sonySdk.FrameReady += AggiornaFrameLiveSony;
        _sonySdk.ExposureChanged -= ExpoInfoCallback;
        _sonySdk.ExposureChanged += ExpoInfoCallback;
        _sonySdk.WhiteBalanceChanged -= WbInfoCallback;
        _sonySdk.WhiteBalanceChanged += WbInfoCallback;
        _sonySdk.PhotoReady -= lastImageReady;
        _sonySdk.PhotoReady += lastImageReady;
        _sonySdk.StartLiveView();
        _sonySdk.StartExposurePolling();
        _sonySdk.StartPhotoPolling();
    }

    /// <summary>Stato della camera per l'operatore: il codice dello stato e la camera a cui si riferisce.</summary>
    private void ImpostaStatoCamera(string stato, string camera)
    {
        _cameraDisponibile = stato == apa.bgt.aIE();
        if (CmbFotocamere != null) CmbFotocamere.ToolTip = string.IsNullOrEmpty(camera) ? Traduci(stato) : camera + " — " + Traduci(stato);
        AppLogger.Info("Camera " + camera + ": " + stato);
    }

    /// <summary>La camera conta come disponibile quando il driver in uso e' aperto.</summary>
    private void UpdateCameraStatusUi()
    {
        bool aperta = _useWinRtCamera ? _camWinRt.IsOpen : _cam.IsOpen;
        _cameraDisponibile = aperta || _session.UsaSonyComeFonte || _session.UsaCanonComeFonte;
    }

    /// <summary>Bilanciamento del bianco della webcam: la temperatura scelta, o automatico.</summary>
    private void ApplicaCorrezioneCromatica()
    {
        if (!_useWinRtCamera || !_camWinRt.SupportsWb) return;
        if (AppConfig.WbKelvin > 0) _camWinRt.SetWbKelvin(AppConfig.WbKelvin);
        else _camWinRt.SetWbAuto();
    }

    /// <summary>La cornice sul live: in striscia con il numero di ogni finestra.</summary>
    private void ApplicaOverlayCornice()
    {
        string? percorso = _session.PercorsoCornice;
        if (string.IsNullOrEmpty(percorso) || !File.Exists(percorso))
        {
            CorniceOverlay.Source = null;
            return;
        }
        CorniceOverlay.Source = _session.IsStripMode
            ? CaricaCorniceConNumeri(percorso, _session.Holes)
            : BitmapHelper.CaricaSafe(percorso);
    }

    /// <summary>
    /// La striscia parte dalla prima posa: la cornice numerata, il live ritagliato sulla prima
    /// finestra e la pagina di scatto preparata come per le pose seguenti.
    /// </summary>
    private void PreparaLiveStrip()
    {
        _session.PosaCorrente = 0;
        ApplicaOverlayCornice();
        AvviaAnteprima();
        IniziaScatto(PageScatto);
    }

    /// <summary>Alla pagina di scatto, preparata, nella modalita' scelta.</summary>
    private void VaiAModo(SessionState.Modalita modo)
    {
        _session.ModoAttuale = modo;
        IniziaScatto(PageScatto);
    }
}
