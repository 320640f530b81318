using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// La fotocamera: quale sorgente e' aperta, la lista delle webcam, il live e il watchdog.
public partial class MainWindow
{
    // ─── sorgente aperta ─────────────────────────────────────────
    /// <summary>La webcam e' aperta con WinRT (Windows.Media.Capture); altrimenti con OpenCV.</summary>
    private bool _useWinRtCamera;
    private bool _useBrioCamera;
    private bool _usePocket3Camera;
    private bool _useInsta360Camera;
    /// <summary>Nella lista c'e' almeno una webcam (barra "pronto").</summary>
    private bool _cameraDisponibile;
    private CanonSdkService? _canonSdk;
    /// <summary>Connessione Canon in corso: i suoi errori vanno solo nel log.</summary>
    private bool _canonConnecting;
    private SonySdkService? _sonySdk;
    /// <summary>L'ultimo frame del live della fotocamera SDK, non ruotato (Best Shot da live).</summary>
    private BitmapSource? _ultimoFrameLive;

    // ─── watchdog ────────────────────────────────────────────────
    private DispatcherTimer? _camWatchdog;
    private bool _cameraReopenPending;
    private bool _cameraChiudendo;
    private int _watchdogFailCount;
    private int _watchdogFrozenCount;
    private int _watchdogRetryTick;
    private byte[]? _watchdogLastFrameHash;

    // ─── contatore FPS ───────────────────────────────────────────
    private bool _contatoreFpsAttivo;
    private bool _fpsPending;
    private int _fpsRenderedCount;

    /// <summary>Dove stava la combo risoluzioni prima di entrare nel pannello impostazioni.</summary>
    private Panel? _cmbRisOriginalParent;

    /// <summary>
    /// Apre la webcam scelta nella lista di setup col formato scelto nella combo risoluzioni,
    /// chiudendo prima la sorgente aperta.
    /// </summary>
    private void RiavviaCameraLive()
    {
        var formato = (CmbRisoluzione?.SelectedItem as ComboBoxItem)?.Tag as FormatoCamera;
        _ = ApriCameraAsync(IndiceCameraSelezionata(), formato);
    }

    /// <summary>
    /// La posizione nella lista WinRT della webcam scelta: il numero fra parentesi quadre in
    /// fondo alla voce, oppure la posizione nella combo (la prima voce e' l'intestazione).
    /// </summary>
    private int IndiceCameraSelezionata()
    {
        if (CmbFotocamere == null) return -1;
        var m = Regex.Match(CmbFotocamere.SelectedItem?.ToString() ?? "", @"(\d+)\]\s*$");
        if (m.Success && int.TryParse(m.Groups[1].Value, out int indice)) return indice;
        return CmbFotocamere.SelectedIndex - 1;
    }

    /// <summary>Rilegge le webcam di Windows e ricompone la lista di setup, tenendo la scelta attuale.</summary>
    private void RicaricaElencoCamere()
    {
        var caricatore = new CameraListLoader { Owner = this, selezionePrec = CmbFotocamere?.SelectedItem?.ToString() ?? "" };
        _ = caricatore.LoadAsync();
    }

    /// <summary>La webcam scelta a mano si ricorda per nome: all'avvio la lista la riseleziona.</summary>
    private void CmbFotocamere_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbFotocamere?.SelectedItem is not { } voce || !CmbFotocamere.IsKeyboardFocusWithin) return;
        int idx = IndiceCameraSelezionata();
        string scelta = idx >= 0 && idx < _camereWinRt.Count ? _camereWinRt[idx].Nome : voce.ToString() ?? "";
        try { File.WriteAllText(LastCameraFile, scelta); }
        catch (Exception ex) { AppLogger.Silent("Fotocamera: scelta non salvata", ex); }
        AggiornaComboRisoluzione();
        AggiornaBarraPronto();
    }

    private static void AnnotaCambioCamera(string motivo) => AppLogger.Info("Fotocamera: riavvio per " + motivo);

    /// <summary>Riempie la combo risoluzioni coi formati della webcam scelta (il primo e' "Auto").</summary>
    private async void AggiornaComboRisoluzione()
    {
        if (CmbRisoluzione == null) return;
        int idx = IndiceCameraSelezionata();
        var formati = idx >= 0 && idx < _camereWinRt.Count
            ? await WinRtCameraService.LeggiFormatiAsync(_camereWinRt[idx].DeviceId)
            : new List<FormatoCamera>();
        string preferita = AppConfig.LiveRisoluzionePref;
        CmbRisoluzione.Items.Clear();
        CmbRisoluzione.Items.Add(new ComboBoxItem { Content = this.T(DataShooting.ImpCamAuto) });
        CmbRisoluzione.SelectedIndex = 0;
        foreach (var f in formati)
        {
            var voce = new ComboBoxItem { Content = f.Etichetta, Tag = f };
            CmbRisoluzione.Items.Add(voce);
            if (preferita == $"{f.Larghezza}x{f.Altezza}" && CmbRisoluzione.SelectedIndex == 0) CmbRisoluzione.SelectedItem = voce;
        }
    }

    private void CmbRisoluzione_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbRisoluzione?.SelectedItem is not ComboBoxItem voce || !CmbRisoluzione.IsKeyboardFocusWithin) return;
        AppConfig.LiveRisoluzionePref = voce.Tag is FormatoCamera f ? $"{f.Larghezza}x{f.Altezza}" : DataShooting.OpzioneAuto;
    }

    /// <summary>Dopo l'apertura della webcam: barra pronto, specchio e controlli colore del dispositivo.</summary>
    private void DopoAperturaWebcam()
    {
        _cameraDisponibile = _useWinRtCamera ? _camWinRt.IsOpen : _cam.IsOpen;
        ApplicaMirror();
        AggiornaVisibilitaWbColore();
        AggiornaBarraPronto();
    }

    /// <summary>Chiude la sorgente aperta, WinRT o OpenCV.</summary>
    private void ChiudiCamera()
    {
        FermaAnteprima();
        if (_useWinRtCamera) _ = _camWinRt.CloseAsync();
        else _cam.Close();
    }

    /// <summary>Il riavvio della webcam OpenCV chiesto dal watchdog dopo averla chiusa.</summary>
    private CameraMeshe CameraMesheController => new(this);

    private sealed class CameraMeshe(MainWindow owner)
    {
        /// <summary>
        /// Riapre subito l'ultima webcam alla risoluzione data (l'attesa dopo la chiusura l'ha gia'
        /// fatta il watchdog), poi riavvia il live o lascia la riapertura al prossimo controllo.
        /// L'apertura chiude e riprende sempre il dispositivo da capo, all'ultimo indice:
        /// <paramref name="forceReselect"/> non cambia nulla.
        /// </summary>
        internal async Task RestartForResolutionAsync((int, int)? risoluzione, bool forceReselect, string reason)
        {
            AnnotaCambioCamera(reason);
            bool ok = false;
            try { ok = owner.ApriCamera(owner._cam.LastIndex, risoluzione, ""); }
            catch (Exception ex) { AppLogger.Warn($"Riapertura camera: {ex.Message}"); }
            await owner.Dispatcher.InvokeAsync(() => owner.EsitoRiaperturaCamera(ok));
        }
    }

    /// <summary>Il watchdog prova prima a far ripartire il live senza chiudere il dispositivo.</summary>
    private void ForceImmediateFrameRestore()
    {
        AppLogger.Info("WATCHDOG: riavvio del live senza chiudere la camera");
        FermaAnteprima();
        AvviaAnteprima();
    }

    /// <summary>Fuoco fermo: la riapertura dopo un blocco non rimette a fuoco a caso durante lo scatto.</summary>
    private void BloccaFocusPerCattura() => _cam.FocusBloccato = true;

    private void ApplicaFocusDopoAbort(string path)
    {
        _cam.ApplicaFocus();
        AppLogger.Info($"Fotocamera: fuoco riapplicato ({path})");
    }

    /// <summary>Il pulsante "Impostazioni di Windows" del pannello: la pagina fotocamere di Windows.</summary>
    private void ApriImpostazioniWindows_Click(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:camera") { UseShellExecute = true });

    // ─── SDK Sony e Canon ────────────────────────────────────────

    /// <summary>
    /// Crea il servizio Sony, ne aggancia gli eventi e si collega alla fotocamera; senza la
    /// libreria dell'SDK il servizio segnala l'errore e la connessione fallisce.
    /// </summary>
    private async Task<bool> SonyConnectAsync()
    {
        if (_sonySdk == null)
        {
            _sonySdk = new SonySdkService(Dispatcher);
            _sonySdk.FrameReady += AggiornaFrameLiveSony;
            _sonySdk.ExposureChanged += ExpoInfoCallback;
            _sonySdk.WhiteBalanceChanged += WbInfoCallback;
            _sonySdk.PhotoReady += lastImageReady;
            _sonySdk.Errore += ShowError;
        }
        if (_sonySdk.IsConnected) return true;
        bool ok = await _sonySdk.ConnectAsync();
        if (ok)
        {
            _sonySdk.RotationDegrees = _session.RotazioneScattoGradi;
            Directory.CreateDirectory(CameraTempDir);
            _sonySdk.SetSaveFolder(CameraTempDir);
            // Lo scatto si decodifica con OpenCV: serve il JPEG, non il RAW.
            _sonySdk.ForceJpegFileType();
            _sonySdk.StartLiveView();
            _sonySdk.StartPhotoPolling();
            _sonySdk.StartExposurePolling();
        }
        return ok;
    }

    /// <summary>
    /// Usa come fonte la fotocamera Sony o Canon (una esclude l'altra), o torna alla webcam con
    /// <paramref name="marca"/> vuota; una fotocamera che non si collega lascia la webcam.
    /// </summary>
    private async Task ScegliFonteSdkAsync(string marca)
    {
        bool sony = marca == UiTokens.FallbackSdk, canon = marca == UiTokens.MarcaCanon;
        if (!sony) DisconnettiSonySdk();
        if (!canon) FermaLiveViewCanon();
        _session.UsaSonyComeFonte = sony && await SonyConnectAsync();
        _session.UsaCanonComeFonte = canon && await CanonConnectAsync();
        if ((sony || canon) && !_session.UsaSonyComeFonte && !_session.UsaCanonComeFonte)
            MostraAvviso(Traduci(UiTokens.BarraCameraNo), marca);
        MostraEsposizioneSeCanon(false);
        AggiornaBarraPronto();
    }

    private async void BtnFonteSdk_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string marca }) await ScegliFonteSdkAsync(marca);
    }
}

// Stato condiviso con le altre pagine e piccoli aggiornamenti dei pannelli della fotocamera.
public partial class MainWindow
{
    /// <summary>Rinfresca la barra "pronto" ogni 3 secondi.</summary>
    private DispatcherTimer? _prontoTimer;
    /// <summary>La stampante principale non risponde.</summary>
    private bool _stampanteGiu;
    /// <summary>La cornice si vede sopra il live (scelta salvata della pagina di scatto).</summary>
    private bool _cornicLiveAttiva;
    /// <summary>Un'elaborazione AI e' in corso: niente scatti ne' watchdog.</summary>
    private bool _aiInCorso;

    // ─── certificato ─────────────────────────────────────────────
    /// <summary>La grafica del certificato con la foto, decodificata per l'anteprima del wizard.</summary>
    private BitmapSource? _certBase;
    private string? _certBaseKey;
    /// <summary>Misure della grafica del certificato (0x0 finche' non letta).</summary>
    private OpenCvSharp.Size _certDim;
    /// <summary>Anteprima live col certificato al posto della cornice.</summary>
    private bool _certLiveAttivo;
    /// <summary>Il certificato in modifica nel wizard.</summary>
    private Certificato? _certWiz;
    /// <summary>Il certificato salvato, usato negli scatti.</summary>
    private Certificato? _certificato;
    /// <summary>Le frasi dei certificati scritte di recente.</summary>
    private readonly List<string> _certFrasiRecenti = new();

    // ─── editor cornice ──────────────────────────────────────────
    /// <summary>Una richiesta all'AI dell'editor e' in corso.</summary>
    private bool _ecLavoro;

    // ─── anteprima per l'ospite e proiezione ─────────────────────
    private bool _ospiteWebPronta;
    private int _proInCoda;
    private int _proSchermi;

    /// <summary>
    /// Il pannello dell'esposizione della webcam (la riga +/−) sparisce con la panoramica e con le
    /// fotocamere SDK, che hanno la propria esposizione.
    /// </summary>
    private void RefreshPannelloEsposizione(bool nascondi)
    {
        if (PnlEspoPostScatto != null) PnlEspoPostScatto.Visibility = nascondi ? Visibility.Collapsed : Visibility.Visible;
        if (!nascondi) AggiornaBarraEspoScatto();
    }

    /// <summary>Le scritte ai due capi di uno slider colore: il testo tradotto e' "sinistra|destra".</summary>
    private void ImpostaEtichetteEstremi(string chiave, TextBlock? sinistra, TextBlock? destra)
    {
        var parti = Traduci(chiave).Split('|');
        if (sinistra != null) sinistra.Text = parti[0];
        if (destra != null) destra.Text = parti.Length > 1 ? parti[1] : "";
    }

    /// <summary>I suggerimenti del pad di inquadratura; il pad serve solo se la webcam si muove.</summary>
    private void LocalizzaPadInquadratura()
    {
        BtnPtzSu.ToolTip = this.T("Su");
        BtnPtzGiu.ToolTip = this.T("Giu'");
        BtnPtzSinistra.ToolTip = this.T("Sinistra");
        BtnPtzDestra.ToolTip = this.T("Destra");
        BtnPtzCentro.ToolTip = this.T("Al centro");
        bool mobile = _useWinRtCamera && _camWinRt.SupportsPanTilt;
        foreach (var b in new[] { BtnPtzSu, BtnPtzGiu, BtnPtzSinistra, BtnPtzDestra, BtnPtzCentro }) b.IsEnabled = mobile;
    }

    /// <summary>
    /// L'indirizzo della pagina dell'ospite con i dati della schermata pubblicitaria, cosi'
    /// l'anteprima mostra anche quelli non ancora inviati.
    /// </summary>
    private string CostruisciUrlOspite(string pagina)
    {
        var campi = new Dictionary<string, string>
        {
            ["chiave"] = _chiaveLicenza ?? "",
            ["nome"] = _adNome,
            ["frase"] = _adFrase,
            ["grazie"] = _adGrazie,
            ["cta"] = _adCtaFrase,
            ["instagram"] = _adInstagram,
            ["facebook"] = _adFacebook,
            ["tiktok"] = _adTikTok,
            ["whatsapp"] = _adWhatsApp,
            ["sito"] = _adSitoWeb,
            ["recensioni"] = _adRecensioni,
            ["logo"] = _adLogoUrl,
            ["gate"] = _adGate,
        };
        return Backend.Url(pagina) + "?" + string.Join("&", campi.Select(c => c.Key + "=" + Uri.EscapeDataString(c.Value ?? "")));
    }

    private void WvAnteprimaOspite_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        => TxtAnteprimaOspiteVuota.Visibility = e.IsSuccess ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Rilegge le frasi recenti dei certificati (le ultime 60, senza righe vuote).</summary>
    private void CaricaFrasiRecentiCert()
    {
        try
        {
            _certFrasiRecenti.Clear();
            string file = Path.Combine(Certificato.Cartella, "frasi_recenti.txt");
            if (File.Exists(file))
                _certFrasiRecenti.AddRange(File.ReadAllLines(file).Where(r => !string.IsNullOrWhiteSpace(r)).TakeLast(60));
        }
        catch (Exception ex) { AppLogger.Silent("Frasi recenti certificato", ex); }
    }

    /// <summary>Dopo la sincronizzazione dei prompt: i pulsanti e le anteprime del pack in vista si ridisegnano coi dati nuovi.</summary>
    private void ApplicaThemePack()
    {
        AggiornaBottoniPack();
        CaricaAnteprimeAI(_packCorrente);
    }
}

// L'app OBSBOT Center, che regola le webcam OBSBOT dal PC.
public partial class MainWindow
{
    /// <summary>Un eseguibile dell'app OBSBOT, non un programma di installazione o di aggiornamento.</summary>
    private static bool EseguibileOBSBOT(string percorso)
    {
        string nome = Path.GetFileNameWithoutExtension(percorso);
        return nome.Contains("OBSBOT", StringComparison.OrdinalIgnoreCase)
            && !nome.Contains("unins", StringComparison.OrdinalIgnoreCase)
            && !nome.Contains("update", StringComparison.OrdinalIgnoreCase)
            && !nome.Contains("setup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prima l'app Center, poi i nomi piu' corti (l'eseguibile principale), ultimi gli aiutanti.</summary>
    private static int PrioritaEseguibileOBSBOT(string percorso)
    {
        string nome = Path.GetFileNameWithoutExtension(percorso);
        int punti = nome.Contains("Center", StringComparison.OrdinalIgnoreCase) ? 100 : 0;
        if (nome.Contains("helper", StringComparison.OrdinalIgnoreCase) || nome.Contains("service", StringComparison.OrdinalIgnoreCase)) punti -= 50;
        return punti - nome.Length;
    }

    private void SegnalaOBSBOTMancante()
        => MostraAvviso(Traduci("OBSBOT Center non e' installato: senza, la webcam resta con le impostazioni di fabbrica."), "OBSBOT");
}
