using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// Avvio della finestra: i percorsi e le costanti fissati nel costruttore statico, i valori
// predefiniti dei campi, i gestori che il costruttore collega e lo stato ripreso dai file.
public partial class MainWindow
{
    // ── percorsi dei file (assegnati nel costruttore statico) ──
    private static readonly string CorniciRecentiFile;
    private static readonly string TeleChiaveFile;
    private static readonly string LastCameraFile;
    private static readonly string LastAiModelFile;
    private static readonly string LastSfondoFile;
    private static readonly string LastPrimariaFile;
    private static readonly string LastSecondariaFile;
    private static readonly string LastScalaStampaFile;
    private static readonly string LastRisoluzioneFile;
    private static readonly string QrDatabaseFile;
    private static readonly string PinFile;
    private static readonly string IdleTimeoutFile;

    // ── tabelle e tempi fissi (assegnati nel costruttore statico) ──
    /// <summary>Le schede della scelta della cornice.</summary>
    private static readonly string[] SchedeSceltaCornice;
    /// <summary>I valori della precisione del tocco.</summary>
    private static readonly string[] PrecisionTouchValues;
    /// <summary>Le classi di finestra che il kiosk lascia venire in primo piano.</summary>
    private static readonly string[] _kioskBypassClassi;
    /// <summary>Gli effetti del telecomando: (nome da tradurre, identificativo).</summary>
    private static readonly (string, string)[] TeleEffetti;
    /// <summary>I testi del telecomando: (chiave della pagina, chiave da tradurre).</summary>
    private static readonly (string, string)[] TeleNomiDelTotem;
    /// <summary>Quanto si aspetta un driver esterno della fotocamera prima di lasciarlo perdere.</summary>
    private static readonly TimeSpan DRIVER_ESTERNO_TIMEOUT;
    /// <summary>Un secondo tocco sull'apertura del driver prima di questo tempo non conta.</summary>
    private static readonly TimeSpan ANTI_DOUBLECLICK_DRIVER;
    /// <summary>Dopo troppi PIN sbagliati il campo resta fermo per questo tempo.</summary>
    private static readonly TimeSpan PIN_BLOCCO;
    /// <summary>Il client per le chiamate ordinarie (30 s); i caricamenti usano _uploadHttp.</summary>
    private static readonly HttpClient _http;

    // ── file degli slot e copie nella cartella dell'app ──
    private const string PrefissoFileSlot = "ultimo_slot";
    private const string SuffissoFileSlot = ".txt";
    private const string FileSlotBase = "ultimo_slot_base.txt";
    /// <summary>Il nome di un file scritto dall'app: contiene data e ora dello scatto (aaaaMMgg_hhmmss).</summary>
    private const string PatternNomeGenerato = @"\d{8}_\d{6}";
    /// <summary>Tra il nome e il numero della copia con lo stesso nome ma un contenuto diverso.</summary>
    private const string SeparatoreCopia = "_";

    // ── valori predefiniti dei campi ──
    /// <summary>L'occasione con cui parte l'editor della cornice: la prima dell'elenco.</summary>
    private static string OccasionePredefinita => EcOccasioni[0];
    /// <summary>Lo stile caricato ispira la proposta, non la copia.</summary>
    private const string StileModoPredefinito = "ispira";
    /// <summary>La scritta con cui parte l'editor: la prima dell'elenco (quella automatica).</summary>
    private static string ScrittaPredefinita => EcScritte[0];
    /// <summary>La lingua dei testi chiave: l'italiano.</summary>
    private const string LinguaPredefinita = "it";

    // ── timer dell'avvio ──
    private DispatcherTimer _standbyKeepAliveTimer = null!;
    private DispatcherTimer? _timerCodaStampa;
    private DispatcherTimer? _timerCrediti;
    private DispatcherTimer? _timerTrial;

    // ── sospensione del sistema ──
    /// <summary>Lo stato d'esecuzione che resta da solo: nessun requisito di sistema o schermo.</summary>
    private const uint ES_CONTINUOUS = 0x80000000u;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>La tabella delle traduzioni della finestra: una per lingua.</summary>
    private static Dictionary<string, Dictionary<string, string>> CaricaTraduzioni() => Lingua.Tabelle();

    // ─────────────────────────── gestori collegati dal costruttore ───────────────────────────

    /// <summary>Lasciando la pagina del risultato si ferma l'avanzamento simulato dell'attesa AI.</summary>
    private void VisibilitaPrevedi(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (PageRisultato.IsVisible) return;
        FermaSimulazioneAI();
    }

    /// <summary>Prima della chiusura si tiene lo stato, per ripartire da dove si era.</summary>
    private void OnClosingKeeper(object? sender, CancelEventArgs e)
    {
        try { SalvaStatoCorrente(); }
        catch (Exception ex) { AppLogger.Silent("chiusura: stato", ex); }
    }

    /// <summary>La chiusura vera: servizi, server, timer e fotocamere.</summary>
    private void Pagina_Closing(object? sender, CancelEventArgs e)
    {
        // Un gestore precedente puo' aver annullato la chiusura: allora resta tutto acceso.
        if (e.Cancel) return;
        AppLogger.Info($"Chiusura della finestra dopo {_bootStopwatch.Elapsed.TotalMinutes:F0} min");
        try { _tele.Ferma(); } catch (Exception ex) { AppLogger.Silent("chiusura: telecomando", ex); }
        _timerCrediti?.Stop();
        _timerTrial?.Stop();
        _timerRicontrolloBlocco?.Stop();
        _timerVersioni?.Stop();
        FermaSimulazioneAI();
        try { _notifyIcon?.Dispose(); } catch { }
        _notifyIcon = null;
        ChiudiCasellaPro();
        ChiudiServizi();
    }

    /// <summary>Il PC torna libero di sospendersi.</summary>
    private void OnClosingRilasciaStandby(object? sender, CancelEventArgs e)
    {
        if (e.Cancel) return;
        _standbyKeepAliveTimer.Stop();
        RilasciaSospensione();
    }

    /// <summary>Fine pulita del processo: il watchdog dei crash silenziosi non deve segnalarla.</summary>
    private void OnProcessExit(object? sender, EventArgs e)
    {
        RilasciaSospensione();
        SilentCrashWatchdog.Stoppa();
    }

    /// <summary>Tornando in primo piano la finestra riafferma il divieto di sospensione.</summary>
    private void Finestra_Activated(object? sender, EventArgs e) => ImpedisciSospensione();

    /// <summary>Lasciato un campo di testo, le impostazioni cambiate vanno subito su disco.</summary>
    private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try { AppConfig.FlushPending(); }
        catch (Exception ex) { AppLogger.Silent("campo: salvataggio", ex); }
    }

    /// <summary>Con il pannello admin aperto l'inattivita' non riporta l'ospite all'inizio.</summary>
    private void OverlayAdmin_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        _inactivity.Stop();
        if (!OverlayAdmin.IsVisible && PageSetup.Visibility != Visibility.Visible) _inactivity.Start();
    }

    /// <summary>Dopo un po' senza tocchi l'ospite torna alla scelta della modalita'.</summary>
    private void InattivitaTimerTick(object? sender, EventArgs e)
    {
        _inactivity.Stop();
        // Durante uno scatto o un'elaborazione si aspetta il giro successivo.
        if (_session.IsCapturing || _aiInCorso)
        {
            _inactivity.Start();
            return;
        }
        if (PageRisultato.IsVisible || PageGalleria.IsVisible || PagePromptAI.IsVisible)
        {
            AppLogger.Info("Inattivita': ritorno alla scelta della modalita'");
            _ = EseguiProceduraAsync();
        }
    }

    /// <summary>La posa si conferma da sola se l'ospite non sceglie di rifarla.</summary>
    private void AutoAvantiTimerTick(object? sender, EventArgs e)
    {
        _autoContinueTimer.Stop();
        if (OverlayRedo.Visibility == Visibility.Visible || BtnRedoLarge.Visibility == Visibility.Visible)
            ConfermaPosa();
    }

    /// <summary>Il tempo dopo lo scatto e' scaduto: vale come il tocco di conferma.</summary>
    private void segnaConClick(object? sender, EventArgs e)
    {
        _postSecondTimer.Stop();
        ConfermaPosa();
    }

    /// <summary>Una copia stampata (dal thread della stampa): il contatore si aggiorna sulla UI.</summary>
    private void OnStampaCompletata(int copie)
    {
        var aggiornamento = new PrintCountUpdate { copie = copie, Owner = this };
        Dispatcher.BeginInvoke(new Action(aggiornamento.Apply));
    }

    /// <summary>Un fotogramma della webcam (sul thread della UI) va sullo schermo dello scatto.</summary>
    private void aggiornaProgressoAttesa(WriteableBitmap fotogramma)
        => new PreviewFrameUpdate { wb = fotogramma, Owner = this }.Apply();

    /// <summary>La webcam WinRT riceve pochi fotogrammi: il tentativo in MJPG si fa sulla UI.</summary>
    private void MostraRitmoInsufficienteWinRt(int ricevuti, int attesi)
        => Dispatcher.BeginInvoke(new Action(() => ProvaMjpgAutomatico(ricevuti, attesi)));

    /// <summary>Il tempo di un invio al worker AI, per il log della diagnosi.</summary>
    private static void RegistraMemoriaRenderAI(double kb, double secondi)
        => AppLogger.Info($"[AI] invio di {kb:F0} KB in {secondi:F1} s");

    /// <summary>La rete va o torna (dal thread del controllo): badge e schermata della licenza.</summary>
    private void aggiornaStatoRete(bool online)
    {
        var aggiornamento = new OnlineStatusUpdate { online = online, Owner = this };
        Dispatcher.BeginInvoke(new Action(aggiornamento.Apply));
        OnStatoInternetCambiato(online);
    }

    /// <summary>La connessione e' diventata lenta o e' tornata normale: cambia il colore del badge.</summary>
    private void InternetCheck_LentezzaCambiata(bool lenta)
    {
        var aggiornamento = new OnlineStatusUpdate { online = _internet.IsOnline, Owner = this };
        Dispatcher.BeginInvoke(new Action(aggiornamento.Apply));
    }

    /// <summary>Ogni 3 s il banner della coda di stampa.</summary>
    private void CodaStampaTick(object? sender, EventArgs e) => AggiornaCodaGlobale();

    /// <summary>Ogni 2 minuti i crediti dal server.</summary>
    private async void TimerCreditiTick(object? sender, EventArgs e) => await AggiornaCreditiAsync();

    /// <summary>Ogni 30 minuti la scadenza della prova.</summary>
    private void verificaTrialScadutaAsync(object? sender, EventArgs e) => ControllaScadenzaTrial();

    // ─────────────────────────── avvisi della stampante ───────────────────────────

    /// <summary>Quando e' stato mostrato ciascun avviso della stampante (titolo e testo).</summary>
    private readonly Dictionary<string, DateTime> _avvisiMostrati = new();
    /// <summary>In chiusura nessun avviso apre piu' finestre.</summary>
    private volatile bool _avvisiFermi;
    /// <summary>Lo stesso avviso non torna prima di questo tempo.</summary>
    private static readonly TimeSpan PausaStessoAvviso = TimeSpan.FromMinutes(1);

    /// <summary>L'elenco degli avvisi gia' mostrati parte vuoto.</summary>
    private void CaricaElencoMessaggi()
    {
        lock (_avvisiMostrati) _avvisiMostrati.Clear();
        _avvisiFermi = false;
    }

    /// <summary>
    /// Un avviso della stampante (dal thread della stampa). Un guasto ne manda uno per copia: lo
    /// stesso avviso si mostra una volta sola al minuto.
    /// </summary>
    private void OnAvvisoStampa(string titolo, string messaggio)
    {
        if (_avvisiFermi) return;
        string chiave = titolo + "\n" + messaggio;
        lock (_avvisiMostrati)
        {
            if (_avvisiMostrati.TryGetValue(chiave, out var quando) && DateTime.UtcNow - quando < PausaStessoAvviso)
                return;
            _avvisiMostrati[chiave] = DateTime.UtcNow;
        }
        AppLogger.Info($"Stampa: {titolo} - {messaggio}");
        var richiesta = new MessageRequest { msg = messaggio, titolo = titolo, Owner = this };
        Dispatcher.BeginInvoke(new Action(richiesta.Show));
    }

    /// <summary>In chiusura gli avvisi ancora in arrivo si scartano.</summary>
    private void ArrestaValanghaMessaggio()
    {
        _avvisiFermi = true;
        lock (_avvisiMostrati) _avvisiMostrati.Clear();
    }

    // ─────────────────────────── stato ripreso e salvato ───────────────────────────

    /// <summary>I file piccoli dello stato: il tempo dello standby, il modello AI, i QR gia' fatti, l'evento in corso e la proiezione.</summary>
    private void AggiornaStatoIniziale()
    {
        try
        {
            if (File.Exists(IdleTimeoutFile) && int.TryParse(File.ReadAllText(IdleTimeoutFile).Trim(), out int secondi))
                _idleTimeoutSeconds = secondi;
        }
        catch (Exception ex) { AppLogger.Silent("avvio: standby", ex); }
        try
        {
            string modello = File.Exists(LastAiModelFile) ? File.ReadAllText(LastAiModelFile).Trim() : "";
            if (modello.Length > 0) _session.ModelloIA = modello;
        }
        catch (Exception ex) { AppLogger.Silent("avvio: modello AI", ex); }
        CaricaQrDB();
        RiprendiEventoInCorso();
        // La proiezione rimasta accesa (chiusura non pulita) riprende a mandare le foto.
        if (ProiezioneAttiva) AvviaTimerProiezione();
        AppLogger.Info($"[BOOT] stato ripreso: standby {_idleTimeoutSeconds} s, modello {_session.ModelloIA}, {_qrDB.Count} QR");
    }

    /// <summary>Lo stato da ritrovare al riavvio: impostazioni, modalita', standby, modello AI e QR.</summary>
    private void SalvaStatoCorrente()
    {
        AppConfig.FlushPending();
        AppPaths.ScriviAtomico(UltimaModalitaFile, _session.ModoAttuale.ToString());
        AppPaths.ScriviAtomico(IdleTimeoutFile, _idleTimeoutSeconds.ToString());
        if (!string.IsNullOrEmpty(_session.ModelloIA)) AppPaths.ScriviAtomico(LastAiModelFile, _session.ModelloIA);
        SalvaQrDB();
    }

    /// <summary>Al risveglio dalla sospensione: rete, crediti e fotocamera si ricontrollano.</summary>
    private void RipristinaDopoRipresa()
    {
        ImpedisciSospensione();
        _standbyKeepAliveTimer.Start();
        _internet.ControllaOra();
        _ = AggiornaCreditiAsync();
        // La fotocamera spesso non sopravvive alla sospensione: si riapre se era in uso.
        if (PageScatto.Visibility == Visibility.Visible)
        {
            StopCameras();
            AvviaAnimazioneCamere();
        }
    }

    /// <summary>Il file letto e ripulito; vuoto se manca o non si legge.</summary>
    private static string LeggiFileSicuro(string percorso)
    {
        try { return File.Exists(percorso) ? File.ReadAllText(percorso).Trim() : ""; }
        catch (Exception ex)
        {
            AppLogger.Silent("lettura " + Path.GetFileName(percorso), ex);
            return "";
        }
    }

    /// <summary>
    /// Le stampanti scelte l'ultima volta, l'alternanza tra le due e la scala di stampa.
    /// </summary>
    private void InizializzaLayoutStampa()
    {
        string primaria = LeggiFileSicuro(LastPrimariaFile);
        string secondaria = LeggiFileSicuro(LastSecondariaFile);
        _printer.ImpostaPrimaria(primaria.Length > 0 ? primaria : null);
        _printer.ImpostaSecondaria(secondaria);
        _printer.SetAlternanza(_printer.StampanteSecondaria != null);
        if (double.TryParse(LeggiFileSicuro(LastScalaStampaFile), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double scala) && scala > 0.5 && scala <= 1.0)
            _printer.ScalaStampa = scala;
        AggiornaBottoniStampanti();
    }

    /// <summary>
    /// Le celle della galleria dividono lo schermo in colonne di circa 420 px, in 3:2.
    /// </summary>
    private void InizializzaGalleria()
    {
        double larghezza = SystemParameters.PrimaryScreenWidth - 16;
        int colonne = Math.Max(2, (int)(larghezza / 420));
        _galCellaW = Math.Floor((larghezza - GalSpazio * colonne) / colonne);
        _galCellaH = Math.Floor(_galCellaW * 2 / 3);
    }

    /// <summary>Le cartelle dell'app in cui finiscono scatti e copie esistono prima del primo scatto.</summary>
    private static void ForzaMagazzinoGlobale()
    {
        foreach (string cartella in new[] { "scatti_fotocamera", "best_shot", "video" })
        {
            try { AppPaths.CombineDir(cartella); }
            catch (Exception ex) { AppLogger.Silent("avvio: cartella " + cartella, ex); }
        }
    }
    // ─────────────────────────── avvio automatico e controllo dell'avvio ───────────────────────────

    /// <summary>La voce di Windows che apre il programma all'accesso dell'utente (quella che legge EsisteVoceAutoLaunchRun).</summary>
    private const string ChiaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string VoceAvvioAutomatico = "McBoothAutoLaunch";

    /// <summary>Vero se la voce di avvio automatico c'e' e punta a qualcosa.</summary>
    private static bool AvvioAutomaticoAttivo() => EsisteVoceAutoLaunchRun();

    /// <summary>La voce punta all'eseguibile di adesso (dopo un aggiornamento il percorso puo' cambiare).</summary>
    private static void RegistraAvvioAutomatico()
    {
        try
        {
            using var chiave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChiaveRun);
            chiave?.SetValue(VoceAvvioAutomatico, $"\"{Environment.ProcessPath}\"");
        }
        catch (Exception ex) { AppLogger.Warn("Avvio automatico non registrato: " + ex.Message); }
    }

    private static void RimuoviAvvioAutomatico()
    {
        try
        {
            using var chiave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChiaveRun, true);
            chiave?.DeleteValue(VoceAvvioAutomatico, false);
        }
        catch (Exception ex) { AppLogger.Warn("Avvio automatico non rimosso: " + ex.Message); }
    }

    /// <summary>La casella dell'avvio automatico mostra lo stato della voce.</summary>
    private void AggiornaUiAvvioAutomatico(bool attivo)
    {
        ChkAvvioAutomatico.IsChecked = attivo;
        if (LblAvvioAutoTitolo != null) LblAvvioAutoTitolo.Opacity = attivo ? 1 : 0.6;
    }

    private void ChkAvvioAutomatico_Click(object sender, RoutedEventArgs e)
    {
        bool attivo = ChkAvvioAutomatico.IsChecked == true;
        if (attivo) RegistraAvvioAutomatico();
        else RimuoviAvvioAutomatico();
        attivo = AvvioAutomaticoAttivo();
        AggiornaUiAvvioAutomatico(attivo);
        AppLogger.Info($"Avvio automatico: {attivo}");
    }

    /// <summary>Se dopo un minuto la finestra non e' ancora caricata, il log lo dice.</summary>
    private void AppAvviaBootTimerWatchdog()
    {
        var controllo = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        controllo.Tick += (_, _) =>
        {
            controllo.Stop();
            if (!IsLoaded)
                AppLogger.Warn($"[BOOT] finestra non ancora caricata dopo {_bootStopwatch.ElapsedMilliseconds} ms");
        };
        controllo.Start();
    }

    /// <summary>
    /// Confronta l'ora del PC con quella del server licenze (intestazione Date): se differiscono
    /// di piu' di due minuti lo scrive nel log, perche' licenze e link firmati dipendono dall'ora.
    /// </summary>
    private static async System.Threading.Tasks.Task AllineaOraSistemaAllAvvio()
    {
        try
        {
            using var richiesta = new HttpRequestMessage(HttpMethod.Head, AppConfig.ServerUrl);
            using var risposta = await _http.SendAsync(richiesta).ConfigureAwait(false);
            if (risposta.Headers.Date is not DateTimeOffset server) return;
            TimeSpan scarto = DateTimeOffset.UtcNow - server;
            if (Math.Abs(scarto.TotalMinutes) > 2)
                AppLogger.Warn($"[BOOT] l'ora del PC differisce da quella del server di {scarto.TotalMinutes:F0} min");
        }
        catch (Exception ex) { AppLogger.Silent("[BOOT] ora del server", ex); }
    }

    // ─────────────────────────── chiusura ───────────────────────────

    /// <summary>La sessione aperta si chiude: pose in memoria liberate e fotocamera spenta.</summary>
    private void ChiudiSessioneCorrente()
    {
        _session.IsCapturing = false;
        foreach (var posa in _session.PoseMats) posa.Dispose();
        _session.PoseMats.Clear();
        StopCameras();
    }

    /// <summary>
    /// Aspetta al massimo <paramref name="secondi"/> che il caricamento del QR in corso finisca
    /// (lo si aspetta fuori dal thread della finestra, che intanto e' fermo in chiusura).
    /// </summary>
    private async System.Threading.Tasks.Task AttendiUltimiInviiAsync(int secondi)
    {
        var limite = DateTime.UtcNow.AddSeconds(secondi);
        while (_qrUploading && DateTime.UtcNow < limite)
            await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(false);
    }

    /// <summary>Le miniature tenute in memoria si lasciano andare.</summary>
    private void FermaRetentoreCache() => _thumbCache.Clear();
    // ─────────────────────────── icona di notifica e prova ───────────────────────────

    private System.Windows.Forms.NotifyIcon? _notifyIcon;

    /// <summary>
    /// L'icona del programma nell'area di notifica: un doppio clic (o "Mostra") riporta la finestra
    /// davanti. Non c'e' "Esci": la chiusura passa dall'amministratore.
    /// </summary>
    private void BuildNotifyIcon()
    {
        try
        {
            string? eseguibile = Environment.ProcessPath;
            var icona = eseguibile != null ? System.Drawing.Icon.ExtractAssociatedIcon(eseguibile) : null;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(T("Mostra", "Show"), null, (_, _) => MostraDaIcona());
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = icona ?? System.Drawing.SystemIcons.Application,
                Text = Path.GetFileNameWithoutExtension(eseguibile ?? ""),
                ContextMenuStrip = menu,
                Visible = true,
            };
            _notifyIcon.DoubleClick += (_, _) => MostraDaIcona();
        }
        catch (Exception ex) { AppLogger.Silent("icona di notifica", ex); }
    }

    private void MostraDaIcona() => Dispatcher.Invoke(() =>
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    });
}
