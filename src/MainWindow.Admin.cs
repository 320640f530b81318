using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// Il pannello di gestione: il PIN (impostato, controllato, bloccato dopo troppi errori), lo
// standby con il suo blocco, la guida di benvenuto e la conferma a due scelte.
public partial class MainWindow
{
    /// <summary>Errori di PIN di fila dopo i quali il tastierino si blocca.</summary>
    private const int PinTentativiMax = 5;
    /// <summary>Durata del blocco del tastierino dopo troppi errori.</summary>
    private const int PinBloccoSecondi = 60;

    // Il segno su disco della guida vista e del blocco dello standby (assegnati nel costruttore statico).
    private static readonly string OnboardingAdminFile;
    private static readonly string StandbyBloccatoFile;

    /// <summary>E' aperta una pagina di gestione (la mette MostraPagina): il PIN non si richiede fino all'uscita dal setup.</summary>
    private bool _adminSbloccato;
    /// <summary>L'azione da eseguire una volta sola al PIN giusto.</summary>
    private Action? _pinSuccessCallback;
    /// <summary>Il tastierino sta raccogliendo un PIN nuovo invece di controllarlo.</summary>
    private bool _pinNuovoModo;
    /// <summary>PIN sbagliati di fila dall'ultimo sblocco.</summary>
    private int _pinErrati;
    private DispatcherTimer? _pinSbloccoTimer;
    private int _onboardingRetryCount;
    private DispatcherTimer? _onboardingRetryTimer;
    /// <summary>La domanda sulla segnalazione del crash aspetta il prossimo accesso al setup.</summary>
    private bool _consensoCrashRinviato;
    private TaskCompletionSource<bool>? _confermaTcs;

    /// <summary>La postazione e' chiusa: la schermata di attesa si lascia solo col PIN.</summary>
    private bool _standbyBloccato;
    /// <summary>Quando la postazione chiusa si riapre da sola; null = solo col PIN.</summary>
    private DateTime? _bloccoRiapre;
    /// <summary>Il pannello del blocco mostra gli orari programmati.</summary>
    private bool _bloccoProg;
    /// <summary>Conta l'inattivita' che porta alla schermata di attesa.</summary>
    private DispatcherTimer? _idleTimer;
    /// <summary>La pagina da cui si e' entrati in attesa, per tornarci; null = la scelta del modo.</summary>
    private FrameworkElement? _paginaPrimaIdle;

    // ─── PIN ─────────────────────────────────────────────────────

    /// <summary>Mostra il tastierino del PIN (o lo nasconde per lasciare posto ai comandi).</summary>
    private void MostraTastierinoPin(bool mostra)
    {
        // Il tastierino torna sempre a controllare il PIN; solo ApriImpostazionePin lo passa poi a
        // raccoglierne uno nuovo.
        _pinNuovoModo = false;
        if (PnlPinTastierino is not null) PnlPinTastierino.Visibility = mostra ? Visibility.Visible : Visibility.Collapsed;
        if (!mostra) return;
        AggiornaPuntiniPin();
        AggiornaBloccoPin();
        // Il fuoco va al campo dopo che l'overlay e' comparso, cosi' la tastiera fisica scrive li'.
        Dispatcher.BeginInvoke(new Action(() => TxtPin?.Focus()), DispatcherPriority.Input);
    }

    /// <summary>Un pallino pieno per ogni cifra scritta, vuoti fino a quattro.</summary>
    private void AggiornaPuntiniPin()
    {
        if (TxtPinPuntini is null || TxtPin is null) return;
        int cifre = TxtPin.Password.Length;
        TxtPinPuntini.Text = new string('●', cifre) + new string('○', Math.Max(0, 4 - cifre));
    }

    /// <summary>Un tasto del tastierino: la cifra del Tag, oppure "⌫" che toglie l'ultima.</summary>
    private void TastoPin_Click(object sender, RoutedEventArgs e)
    {
        if (TxtPin is null || sender is not FrameworkElement { Tag: string tasto }) return;
        string pin = TxtPin.Password;
        TxtPin.Password = tasto == "⌫" ? (pin.Length > 0 ? pin[..^1] : pin) : pin + tasto;
    }

    /// <summary>Il nuovo PIN si scrive su disco e vale subito; il banner "senza PIN" sparisce.</summary>
    private void SalvaNuovoPin(string pin)
    {
        try { AppPaths.ScriviAtomico(PinFile, pin); }
        catch (Exception ex)
        {
            AppLogger.Error("Salvataggio del PIN di gestione", ex);
            return;
        }
        _pinAdmin = pin;
        _pinNuovoModo = false;
        _pinErrati = 0;
        if (TxtPinAdminSetup is not null) TxtPinAdminSetup.Text = pin;
        TxtPin.Password = string.Empty;
        AggiornaBannerPin();
        OverlayAdmin.Visibility = Visibility.Collapsed;
        AppLogger.Info("PIN di gestione impostato");
    }

    /// <summary>Il campo del PIN nel setup: quattro cifre diverse dal PIN attuale diventano il nuovo PIN.</summary>
    private void TxtPinAdminSetup_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox campo) return;
        string pin = campo.Text;
        if (pin.Length == 4 && pin.All(char.IsDigit) && pin != _pinAdmin) SalvaNuovoPin(pin);
    }

    /// <summary>
    /// Un PIN sbagliato svuota il campo; al quinto di fila il tastierino si blocca per un minuto
    /// e il conto riparte.
    /// </summary>
    private void GestisciPinErrato()
    {
        _pinErrati++;
        AppLogger.Warn($"PIN di gestione errato ({_pinErrati} di fila)");
        TxtPin.Password = string.Empty;
        if (_pinErrati < PinTentativiMax)
        {
            if (TxtPinErrore is not null) TxtPinErrore.Text = Traduci(Lingua.PinErrato);
            return;
        }
        _pinErrati = 0;
        _pinBloccoFino = DateTime.Now.AddSeconds(PinBloccoSecondi);
        AppLogger.Warn($"Tastierino del PIN bloccato per {PinBloccoSecondi} s");
        AggiornaBloccoPin();
    }

    /// <summary>
    /// Finche' dura il blocco il campo del PIN e' spento e un conto alla rovescia dice quanto
    /// manca; scaduto, il campo si riaccende.
    /// </summary>
    private void AggiornaBloccoPin()
    {
        int secondi = (int)Math.Ceiling((_pinBloccoFino - DateTime.Now).TotalSeconds);
        bool bloccato = secondi > 0;
        if (TxtPin is not null) TxtPin.IsEnabled = !bloccato;
        if (PnlPinTasti is not null) PnlPinTasti.IsEnabled = !bloccato;
        if (TxtPinErrore is not null) TxtPinErrore.Text = bloccato ? string.Format(Traduci(Lingua.PinBloccato), secondi) : string.Empty;
        if (!bloccato)
        {
            _pinSbloccoTimer?.Stop();
            return;
        }
        if (_pinSbloccoTimer is null)
        {
            _pinSbloccoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _pinSbloccoTimer.Tick += (_, _) => AggiornaBloccoPin();
        }
        _pinSbloccoTimer.Start();
    }

    /// <summary>Il PIN giusto apre il pannello e toglie ogni blocco del tastierino (oltre il pannello sblocca solo una pagina di gestione).</summary>
    private void SbloccaAdmin()
    {
        _pinBloccoFino = DateTime.MinValue;
        AggiornaBloccoPin();
        AppLogger.Info("Pannello di gestione sbloccato col PIN");
    }

    /// <summary>Porta in vista la sezione del PIN nel setup e mette il fuoco sul suo campo.</summary>
    private void ScorriAImpostazionePin()
    {
        LblPinSetupTitolo?.BringIntoView();
        TxtPinAdminSetup?.Focus();
    }

    private void OnboardingRetryTimer_Tick(object? sender, EventArgs e)
    {
        _onboardingRetryTimer?.Stop();
        MostraOnboardingAdmin();
    }

    /// <summary>
    /// Il setup gia' aperto torna a mostrare le impostazioni salvate: i limiti, il kiosk e lo
    /// standby, le scelte di visibilita', il pack video e il logo del QR.
    /// </summary>
    private void RicaricaImpostazioni()
    {
        if (TxtMaxEffetti is not null) TxtMaxEffetti.Text = AppConfig.MaxEffettiPerFoto.ToString();
        if (TxtMaxStampe is not null) TxtMaxStampe.Text = AppConfig.MaxStampePerFoto.ToString();
        if (TxtMaxStampeEvento is not null) TxtMaxStampeEvento.Text = AppConfig.MaxStampePerEvento.ToString();
        if (TxtMaxVideoFoto is not null) TxtMaxVideoFoto.Text = AppConfig.MaxVideoPerFoto.ToString();
        if (TxtMaxVideoEvento is not null) TxtMaxVideoEvento.Text = AppConfig.MaxVideoPerEvento.ToString();
        RicaricaScelteSetup();
    }

    /// <summary>
    /// Le impostazioni salvate del setup oltre ai limiti (che MostraPagina ricarica da se'): il kiosk
    /// e lo standby, le scelte di visibilita', il pack video e il logo del QR.
    /// </summary>
    private void RicaricaScelteSetup()
    {
        if (ChkKioskMode is not null) ChkKioskMode.IsChecked = AppConfig.KioskMode;
        if (ChkTelecomando is not null) ChkTelecomando.IsChecked = AppConfig.TelecomandoAcceso;
        AggiornaStilePillolaKiosk(AppConfig.KioskMode);
        MostraDurataStandby();
        CaricaOpzioniVisibilita();
        AggiornaStatoPackVideo();
        AggiornaAnteprimaLogoQr();
    }

    // ─── standby e blocco della postazione ───────────────────────

    /// <summary>
    /// Il segno su disco della postazione chiusa: la prima riga e' la riapertura (formato "o",
    /// vuota se si riapre solo col PIN), la seconda il messaggio per gli ospiti.
    /// </summary>
    private void ScriviBloccoStandby()
    {
        try { AppPaths.ScriviAtomico(StandbyBloccatoFile, (_bloccoRiapre?.ToString("o") ?? string.Empty) + Environment.NewLine + _bloccoNota); }
        catch (Exception ex) { AppLogger.Silent("Scrittura blocco standby", ex); }
    }

    /// <summary>
    /// Fissa (o toglie, con null) la riapertura automatica; con la postazione chiusa il segno su
    /// disco la riporta.
    /// </summary>
    private void ProgrammaRiapertura(DateTime? quando)
    {
        _bloccoRiapre = quando;
        if (_standbyBloccato) ScriviBloccoStandby();
        AppLogger.Info(quando is { } ora ? $"Riapertura programmata alle {ora:HH:mm}" : "Nessuna riapertura programmata");
    }

    /// <summary>Dal pannello di gestione: sceglie come chiudere la postazione.</summary>
    private void BtnAdminStandby_Click(object sender, RoutedEventArgs e)
    {
        OverlayAdmin.Visibility = Visibility.Collapsed;
        TxtPin.Password = string.Empty;
        PnlAdminActions.Visibility = Visibility.Collapsed;
        MostraBlocco();
    }

    /// <summary>Chiude subito la postazione, senza riapertura: si riapre solo col PIN.</summary>
    private void BtnBloccoSubito_Click(object sender, RoutedEventArgs e)
    {
        OverlayBlocco.Visibility = Visibility.Collapsed;
        _bloccoRiapre = null;
        AttivaStandbyBloccato();
    }

    private void BtnBloccoAnnulla_Click(object sender, RoutedEventArgs e) => NascondiBlocco();

    /// <summary>Conferma gli orari programmati del blocco.</summary>
    private void BtnBloccoConferma_Click(object sender, RoutedEventArgs e)
    {
        OverlayBlocco.Visibility = Visibility.Collapsed;
        ConfermaBloccoProgrammato();
    }

    /// <summary>La pagina mostrata fra quelle del percorso dell'ospite e del setup, se c'e'.</summary>
    private FrameworkElement? PaginaCorrente()
        => new FrameworkElement[] { PageSceltaModo, PageScatto, PageRisultato, PageGalleria, PagePromptAI, PageSetup, PageGestionePreferiti }
            .FirstOrDefault(p => p.Visibility == Visibility.Visible);

    /// <summary>
    /// Mostra la schermata di attesa. Senza <paramref name="forzaMostra"/> non interrompe uno
    /// scatto, un'elaborazione AI o il lavoro nel setup; forzata (postazione chiusa, riapertura,
    /// festa ripresa) compare comunque.
    /// </summary>
    private void MostraSchermataAttesa(bool forzaMostra)
    {
        bool occupato = _session.IsCapturing || _aiInCorso
                        || PageSetup.Visibility == Visibility.Visible || PageGestionePreferiti.Visibility == Visibility.Visible
                        || OverlayAdmin.Visibility == Visibility.Visible;
        if (!forzaMostra && (occupato || PageIdle.Visibility == Visibility.Visible)) return;
        _idleTimer?.Stop();
        if (PageIdle.Visibility != Visibility.Visible)
        {
            // Dal setup non si torna al setup: chi esce dall'attesa senza PIN va alla scelta del modo.
            var pagina = PaginaCorrente();
            _paginaPrimaIdle = pagina == PageSetup || pagina == PageGestionePreferiti ? null : pagina;
        }
        OverlayBlocco.Visibility = Visibility.Collapsed;
        MostraPagina(PageIdle);
        AggiornaIconaIdle();
    }

    /// <summary>La schermata di attesa della postazione appena chiusa.</summary>
    private void MostraStandby() => MostraSchermataAttesa(forzaMostra: true);

    /// <summary>Troppa inattivita': si va in attesa, se niente e' in corso.</summary>
    private void IdleTimer_Tick(object? sender, EventArgs e)
    {
        _idleTimer?.Stop();
        MostraSchermataAttesa(forzaMostra: false);
    }

    /// <summary>Lascia la schermata di attesa per la pagina da cui ci si era entrati.</summary>
    private void EsciDaIdle()
    {
        PageIdle.Visibility = Visibility.Collapsed;
        var torna = _paginaPrimaIdle ?? PageSceltaModo;
        _paginaPrimaIdle = null;
        MostraPagina(torna);
        ResetIdleTimer();
    }

    /// <summary>La scritta della schermata di attesa: l'invito a toccare o la postazione chiusa.</summary>
    private void AggiornaIconaIdle()
    {
        if (TxtIdleTocca is null) return;
        TxtIdleTocca.Text = Traduci(_standbyBloccato ? Lingua.IdleBloccato : Lingua.IdleTocca);
    }

    /// <summary>
    /// Avvia il percorso dell'ospite: col modo indicato parte subito in quel modo; senza, dalla
    /// schermata di attesa torna alla pagina di prima, altrimenti apre la scelta del modo. Con la
    /// postazione chiusa il tocco chiede il PIN.
    /// </summary>
    private void AvviaSessione(SessionState.Modalita? modo)
    {
        if (_standbyBloccato)
        {
            BtnAdmin_Click(this, new RoutedEventArgs());
            return;
        }
        if (modo is { } scelto)
        {
            PageIdle.Visibility = Visibility.Collapsed;
            ResetIdleTimer();
            BtnSelezionaModo_Click(scelto);
            return;
        }
        if (PageIdle.Visibility == Visibility.Visible) EsciDaIdle();
        else MostraPagina(PageSceltaModo);
    }

    // ─── pagine: barra in alto, anteprima, scatto ────────────────

    /// <summary>La barra in alto del setup: crediti e scadenza, lingua, kiosk.</summary>
    private void AggiornaTopBar()
    {
        ApplicaAltoDestraRiepilogo();
        SincronizzaLinguaTopBar(_lingua);
        AggiornaStilePillolaKiosk(AppConfig.KioskMode);
    }

    /// <summary>Il riepilogo in alto a destra: crediti e scadenza della licenza.</summary>
    private void ApplicaAltoDestraRiepilogo()
    {
        AggiornaCreditiUi();
        AggiornaBadgeScadenza();
    }

    /// <summary>L'anteprima dal vivo scorre solo sulla pagina dello scatto.</summary>
    private void ImpostaAnteprimaAttiva(bool attiva)
    {
        try
        {
            if (attiva) AvviaAnteprima();
            else FermaAnteprima();
        }
        catch (Exception ex) { AppLogger.Silent("Anteprima dal vivo", ex); }
    }

    /// <summary>
    /// Entrando nella pagina dello scatto: niente conto alla rovescia rimasto da uno scatto
    /// interrotto, il tasto della cornice e i pannelli della fotocamera allineati alla fonte.
    /// </summary>
    private void PreparaPaginaScatto()
    {
        if (GridCountdown is not null) GridCountdown.Visibility = Visibility.Collapsed;
        if (GuardaQuiOverlay is not null) GuardaQuiOverlay.Visibility = Visibility.Collapsed;
        AggiornaBottonePannelloCornice();
        MostraEsposizioneSeCanon(false);
    }

    /// <summary>Gli indicatori della pagina dello scatto: esposizione e posa corrente.</summary>
    private void AggiornaIndicatoriScatto()
    {
        AggiornaBarraEspoScatto();
        AggiornaStatoPose();
    }

    /// <summary>Il pannello dell'SDK serve con la Sony come con la Canon; gli scatti Sony solo con la Sony.</summary>
    private void AggiornaVisibilitaSony(bool usaSony)
    {
        if (PnlSdkScatto is not null)
            PnlSdkScatto.Visibility = usaSony || _session.UsaCanonComeFonte ? Visibility.Visible : Visibility.Collapsed;
        if (!usaSony && PnlScattiFisiciSony is not null) PnlScattiFisiciSony.Visibility = Visibility.Collapsed;
    }

    /// <summary>Spegne la webcam (OpenCV o Windows) e ne ferma l'anteprima.</summary>
    private void FermaCamera()
    {
        ImpostaAnteprimaAttiva(false);
        try
        {
            if (_useWinRtCamera)
            {
                _ = _camWinRt.CloseAsync();
                _useWinRtCamera = false;
            }
            else if (_cam.IsOpen) _cam.Close();
        }
        catch (Exception ex) { AppLogger.Silent("Chiusura fotocamera", ex); }
    }

    /// <summary>Ferma il live view della Sony, che resta collegata.</summary>
    private void FermaLiveSony()
    {
        try { _sonySdk?.StopLiveView(); }
        catch (Exception ex) { AppLogger.Silent("Stop live view Sony", ex); }
    }
}
