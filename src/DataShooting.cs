namespace Photobooth;

/// <summary>
/// Testi, valori e colori del pannello impostazioni fotocamera e del contatore FPS. I testi
/// passano dalla traduzione della finestra: la chiave e' il testo italiano.
/// </summary>
internal static class DataShooting
{
    // ─── contatore FPS ───────────────────────────────────────────
    public const string SuffissoFps = " fps";
    public const string ColoreFpsAlto = "#3FD08F";
    public const string ColoreFpsMedio = "#FFC107";
    public const string ColoreFpsBasso = "#FF6B6B";

    // ─── pulsanti a scelta (acceso / spento) ─────────────────────
    public const string ToggleSfondoOn = "#3FD08F";
    public const string ToggleTestoOn = "#14111A";
    public const string ToggleSfondoOff = "#1AFFFFFF";
    public const string ToggleTestoOff = "#FFFFFF";
    public const string ToggleBordoOff = "#33FFFFFF";

    // ─── valori dei Tag dei pulsanti, salvati nelle impostazioni ──
    /// <summary>Scelta automatica: il valore predefinito delle preferenze live (vuoto).</summary>
    public const string OpzioneAuto = "";
    public const string TagOn = "on";
    public const string OpzioneFps2 = "30";
    public const string OpzioneFps3 = "60";
    public const string OpzioneBackend2 = "MSMF";
    public const string OpzioneBackend3 = "DSHOW";
    public const string OpzioneFmt2 = "MJPG";
    public const string OpzioneFmt3 = "YUY2";
    /// <summary>Percorso Windows (WinRT): backend e formato OpenCV non si applicano.</summary>
    public const string OpzionePath2 = "winrt";
    /// <summary>Percorso OpenCV per indice, scelto a mano.</summary>
    public const string OpzionePath3 = AppConfig.LiveCameraPathManual;
    public const string OpzioneFlashLento = "lento";
    public const string OpzioneFlashNormale = "normale";
    public const string OpzioneFlashVeloce = "veloce";

    // ─── nome della fotocamera nel pannello ──────────────────────
    public const string TestoNeutro = "";
    /// <summary>L'indice fra parentesi quadre che la lista fotocamere puo' portare nel testo.</summary>
    public const string PatternNomeCamera = @"\[\d+\]";
    public const string SeparatoreNomeCamera = " · ";
    public const string ImpCamFonteSdk = "fotocamera collegata via SDK";
    public const string ImpCamFonteWebcam = "webcam";

    // ─── testi del pannello ──────────────────────────────────────
    public const string ImpCamTitolo = "Impostazioni fotocamera";
    public const string ImpCamRisLabel = "Risoluzione";
    public const string ImpCamRisDesc = "Piu' alta e' la risoluzione, piu' nitida la foto e piu' lenta l'anteprima.";
    public const string ImpCamMirrorLabel = "Effetto specchio";
    public const string ImpCamMirrorDesc = "Gli ospiti si vedono come allo specchio; la foto resta dritta.";
    public const string ImpCamMirrorOn = "Specchio";
    public const string ImpCamMirrorOff = "Normale";
    public const string ImpCamBurstMini = "Foto per scatto (tiene la piu' nitida)";
    public const string ImpCamFlashLabel = "Flash a schermo";
    public const string ImpCamFlashDesc = "Lo schermo diventa bianco nell'istante dello scatto.";
    public const string ImpCamFlashSpeedLabel = "Durata del flash";
    public const string ImpCamFlashLento = "Lento";
    public const string ImpCamFlashNormale = "Normale";
    public const string ImpCamFlashVeloce = "Veloce";
    public const string ImpCamBsDurLabel = "Durata Best Shot";
    public const string ImpCamBsDurDesc = "Per quanto tempo la raffica cerca lo scatto migliore.";
    public const string ImpCamBsDurMini = "Secondi di raffica";
    public const string ImpCamSecAvanzate = "Impostazioni avanzate";
    public const string ImpCamSecAvanzateSub = "Da cambiare solo se l'anteprima non va.";
    public const string ImpCamPathLabel = "Percorso di acquisizione";
    public const string ImpCamBackendLabel = "Backend";
    public const string ImpCamFmtLabel = "Formato";
    public const string ImpCamFpsLabel = "Fotogrammi al secondo";
    public const string ImpCamVirtLabel = "Fotocamere virtuali";
    public const string ImpCamVirtDesc = "Mostra anche le fotocamere virtuali nella lista.";
    public const string ImpCamWinSettLabel = "Impostazioni di Windows";
    public const string ImpCamWinSettDesc = "Apre le impostazioni della fotocamera di Windows.";
    public const string ImpCamWinSettButton = "Apri";
    public const string ImpCamChiudiTooltip = "Chiudi";
    public const string ImpCamOn = "Si";
    public const string ImpCamOff = "No";
    public const string ImpCamAuto = "Auto";
    public const string ImpCamInquadraLabel = "Inquadratura";
    public const string ImpCamInquadraPadTitolo = "Sposta l'inquadratura";

    // ─── avvisi e log ────────────────────────────────────────────
    public const string ErrImpostazioniWindows = "Impossibile aprire le impostazioni di Windows.";
    public const string ErrImpostazioniWindowsLog = "Impostazioni fotocamera di Windows non aperte: ";
    public const string MotivoCambioPercorso = "cambio del percorso di acquisizione";
    public const string MotivoCambioVirtuali = "fotocamere virtuali mostrate o nascoste";
    public const string StatoPosaLiveFmt = "Posa {0} di {1}";
    public const string PrefissoErroreCanon = "Canon: ";
    public const string LogStopLiveViewCanon = "Canon: arresto del live view";
    public const string LogTitoliRecentiCert = "Certificato: lettura dei titoli recenti";
}
