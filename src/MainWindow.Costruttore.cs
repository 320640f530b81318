/*
 * Manages the main window's stored selections and imported files, holds the window's state, boots
 * the window, and handles power changes and shutdown. Each slot's chosen file is recorded as a
 * path written in a small pointer file, whose name comes from PercorsoFileSlot. CopiaInCartellaApp
 * copies a file into an app subfolder, reusing an identical copy found by StessoContenuto, and
 * then calls PulisciFileVecchi. That cleanup reads every pointer file so it never deletes a file
 * that is still referenced. The constructor loads config, builds the XAML, wires events, restores
 * saved settings, starts background tasks and timers, and ChiudiServizi stops what the constructor
 * started.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using OpenCvSharp;
using Photobooth.Services;
using Photobooth.Models;
using static Photobooth.Services.AppPaths;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    // Percorso del file che ricorda l'ultimo elemento scelto per lo slot indicato (0 = slot base).
    private static string PercorsoFileSlot(int slot)
    {
        // Slot 0 uses the fixed FileSlotBase name. Any other slot number is placed between the
        // prefix and the suffix, so slot 3 gives PrefissoFileSlot + "3" + SuffissoFileSlot. The
        // name is then resolved through AppPaths.Combine.
        string nome = slot != 0
            ? $"{PrefissoFileSlot}{slot}{SuffissoFileSlot}"
            : FileSlotBase;
        return Photobooth.Services.AppPaths.Combine(nome);
    }

    /// <summary>
    /// Only the file name is matched against PatternNomeGenerato, case-insensitively, so the folder
    /// the file sits in never affects the result.
    /// </summary>
    private static bool EFileGenerato(string percorso)
    {
        return Regex.IsMatch(System.IO.Path.GetFileName(percorso), PatternNomeGenerato, RegexOptions.IgnoreCase);
    }

    // Copia il file nella sottocartella dell'app (se non ci sta gia'), riusando una copia identica
    // se presente, e poi pulisce i file vecchi non piu' in uso.
    private static string CopiaInCartellaApp(string sorgente, string sottoCartella)
    {
        // Both sides are turned into full paths before the prefix test, so relative paths and ".."
        // segments are normalised first.
        string sorgentePiena = System.IO.Path.GetFullPath(sorgente);
        // The trailing separator stops a sibling folder whose name merely starts with the app
        // folder's name from counting as inside it. Any file already under the app folder is
        // returned unchanged, with no copy and no cleanup.
        string radiceApp = System.IO.Path.GetFullPath(AppDir) + System.IO.Path.DirectorySeparatorChar;
        if (sorgentePiena.StartsWith(radiceApp, StringComparison.OrdinalIgnoreCase))
            return sorgente;

        // A source already inside the target subfolder is also returned as-is, so picking an
        // already imported file does not duplicate it.
        string cartella = Photobooth.Services.AppPaths.CombineDir(sottoCartella);
        string radiceCartella = System.IO.Path.GetFullPath(cartella) + System.IO.Path.DirectorySeparatorChar;
        if (sorgentePiena.StartsWith(radiceCartella, StringComparison.OrdinalIgnoreCase))
            return sorgente;

        string nomeFile = System.IO.Path.GetFileName(sorgente);
        string nomeBase = System.IO.Path.GetFileNameWithoutExtension(nomeFile);
        string estensione = System.IO.Path.GetExtension(nomeFile);
        // The source length is read once here and passed to StessoContenuto as a cheap first check
        // against each candidate.
        long lunghezza = new FileInfo(sorgente).Length;
        string destinazione = System.IO.Path.Combine(cartella, nomeFile);
        // Collision loop: when a same-named file exists with different content, it tries "name +
        // SeparatoreCopia + n + ext" with n = 1, 2, and so on. It stops at the first free name or
        // at the first file with identical bytes.
        int n = 1;
        while (File.Exists(destinazione) && !StessoContenuto(destinazione, sorgente, lunghezza))
        {
            destinazione = System.IO.Path.Combine(cartella, $"{nomeBase}{SeparatoreCopia}{n}{estensione}");
            n++;
        }
        // A copy happens only when the loop ended on a free name. If it ended on an identical
        // file, that file is reused.
        if (!File.Exists(destinazione))
            File.Copy(sorgente, destinazione);
        // Touching the write time marks a reused file as fresh, so the 30-day age test in
        // PulisciFileVecchi does not remove it soon after. A failure here is ignored.
        try { File.SetLastWriteTimeUtc(destinazione, DateTime.UtcNow); } catch { }
        // Cleanup runs only after the destination is settled, and it receives the destination so
        // that file is kept even if no pointer file names it yet.
        PulisciFileVecchi(cartella, destinazione);
        return destinazione;
    }

    /// <summary>
    /// Comparing lengths first avoids reading either file when the sizes differ. Otherwise both
    /// files are loaded whole and compared byte by byte. Any I/O error counts as "different", which
    /// makes the caller move on to the next numbered name.
    /// </summary>
    private static bool StessoContenuto(string percorsoA, string percorsoB, long lunghezzaAttesa)
    {
        try
        {
            return new FileInfo(percorsoA).Length == lunghezzaAttesa
                && File.ReadAllBytes(percorsoA).AsSpan().SequenceEqual(File.ReadAllBytes(percorsoB));
        }
        catch
        {
            return false;
        }
    }

    // Elimina i file della cartella non usati da nessuno slot e non toccati da piu' di 30 giorni.
    private static void PulisciFileVecchi(string cartella, string daTenere)
    {
        try
        {
            // The keep-set holds full paths compared case-insensitively, matching how
            // FileInfo.FullName is tested below.
            var attivi = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { System.IO.Path.GetFullPath(daTenere) };
            // The pointer files checked are the frame, the logo, the standby logo, and slots 0
            // through 5. Each holds a path as plain text.
            var fileSlot = new List<string> { LastFrameFile, LastLogoFile, LastLogoStandbyFile };
            for (int i = 0; i < 6; i++)
                fileSlot.Add(PercorsoFileSlot(i));
            foreach (string file in fileSlot)
            {
                try
                {
                    if (!File.Exists(file)) continue;
                    string contenuto = File.ReadAllText(file).Trim();
                    // Empty pointer files add nothing. A read error or a bad path in one pointer
                    // file is swallowed, so the remaining ones are still checked.
                    if (contenuto.Length > 0)
                        attivi.Add(System.IO.Path.GetFullPath(contenuto));
                }
                catch { }
            }
            // A file is deleted only when it is absent from the keep-set and was last written more
            // than 30 days ago. Only files directly in the folder are examined, not subfolders.
            DateTime limite = DateTime.UtcNow.AddDays(-30);
            foreach (FileInfo fi in new DirectoryInfo(cartella).GetFiles()
                         .Where(f => !attivi.Contains(f.FullName) && f.LastWriteTimeUtc < limite))
            {
                try
                {
                    // Each deletion is guarded on its own, so one locked file is logged and the
                    // rest are still processed.
                    fi.Delete();
                }
                catch (Exception ex)
                {
                    Photobooth.Services.AppLogger.Silent("pulizia_file_elimina", ex);
                }
            }
        }
        catch (Exception ex)
        {
            // Any wider failure, such as an unreadable folder, is logged and never reaches the
            // caller.
            Photobooth.Services.AppLogger.Silent("pulizia_file", ex);
        }
    }

    private readonly List<string> _fileCandidataCorrente = new();
    private readonly List<OpenCvSharp.Mat> _stripPoseRedo = new();
    private readonly List<string> _stripTsRedo = new();
    private string _stripPathFinaleRedo = "";
    private int _stripRedoPosa = -1;
    private readonly object _corniceLock = new();
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> _thumbCache = new();
    private List<int> _antVideoSlot = new();
    private int _antVideoIdx = -1;
    private readonly List<System.Windows.Controls.Border> _antVideoTasti = new();
    private readonly List<AttParticella> _attPart = new();
    private readonly Random _attRnd = new();
    private readonly TranslateTransform _attGranaPos = new();
    private int _attSfondoIdx = -1;
    private string _bloccoNota = "";
    private string _bloccoCifre = "";
    private string _lastKioskFgClass = "";
    private nint _kbHookId = nint.Zero;
    private DateTime _ultimoApriDriverClick = DateTime.MinValue;
    private int _cmbRisOriginalIndex = -1;
    private readonly List<string> _certTitoliRecenti = new();
    private readonly List<OpenCvSharp.Rect> _certHoles = new();
    private readonly Dictionary<string, OpenCvSharp.Rect> _certRitagli = new();
    private int _certPasso = 1;
    private List<Photobooth.Services.CertificatoRenderer.Posto> _certPosti = new();
    private int _certDragIdx = -1;
    private bool _certUnaRiga = true;
    private Photobooth.Services.FormaCornice _ecForma = Photobooth.Services.EditorCornice.Forme[0];
    private string _ecOccasione = OccasionePredefinita;
    private int _ecPasso = 1;
    private string _ecStile = "";
    private readonly List<string> _ecStiliVisti = new();
    private OpenCvSharp.Rect[] _ecFinestre = Array.Empty<OpenCvSharp.Rect>();
    private OpenCvSharp.Rect[] _ecFinestreAi = Array.Empty<OpenCvSharp.Rect>();
    private OpenCvSharp.Rect[] _ecCertFinestre = Array.Empty<OpenCvSharp.Rect>();
    private OpenCvSharp.Rect[] _ecCertFinestreAi = Array.Empty<OpenCvSharp.Rect>();
    private string _ecStileModo = StileModoPredefinito;
    private string _ecPropostaId = "";
    private string _ecCertPropostaId = "";
    private string _ecPropNome = "";
    private string _ecPropSotto = "";
    private bool _ecUnaRiga = true;
    private string _ecScritta = ScrittaPredefinita;
    private double _ecPosNome = 0.5;
    private bool _ecNomeVuoto = true;
    private int _ecManLimiteX = int.MaxValue;
    private System.Windows.Shapes.Rectangle[] _ecContorni = Array.Empty<System.Windows.Shapes.Rectangle>();
    private List<(System.Windows.Controls.Border, int, string)> _ecManiglie = new();
    private string _ecManLato = "";
    private OpenCvSharp.Rect[] _ecManPartenza = Array.Empty<OpenCvSharp.Rect>();
    private OpenCvSharp.Rect[] _ecPngBuchi = Array.Empty<OpenCvSharp.Rect>();
    private List<VoceEvento> _evVoci = new();
    private readonly Dictionary<string, InfoDiscoEvento> _evDisco = new(StringComparer.OrdinalIgnoreCase);
    private string _evVisto = "";
    private List<Photobooth.Services.UsbExportService.Chiavetta> _exportDrive = new();
    private bool _exportElab = true;
    private readonly HashSet<string> _statSel = new(StringComparer.OrdinalIgnoreCase);
    private List<MacchinaRegistrata> _macchineRegistrateUltime = new();
    private string _ultimoErroreProva = "";
    private string _provaEmail = "";
    private string _provaNome = "";
    private string _emailCodiceMandato = "";
    private CancellationTokenSource _retryVerificaOfflineCts = new();
    private CancellationTokenSource _pollingAcquistoCts = new();
    private DateTime _ultimoTentativoPcUtc = DateTime.MinValue;
    private DateTime _ultimaRispostaServerLicenzeUtc = DateTime.MinValue;
    private string _videoFotoAi = "";
    private string _videoFotoVera = "";
    private string _videoPerFinale = "";
    private VideoPersonalizzato _vp = new();
    private string _vpFinPresa = "";
    private string _proCartella = "";
    private string _proCode = "";
    private string _proPin = "";
    private string _proUrl = "";
    private string _proErrore = "";
    private readonly HashSet<string> _proInviate = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _proChiavi = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _proFallimenti = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _proProssimoTentativo = DateTime.MinValue;
    private readonly Dictionary<string, string> _proPref = new();
    private string _risUltimoControllo = "";
    private System.DateTime _risSceltaQuando = System.DateTime.MinValue;
    private string _prontoFirma = "";
    private readonly Dictionary<string, int> _stampePerFoto = new(StringComparer.OrdinalIgnoreCase);
    private readonly Photobooth.Services.TelecomandoServer _tele = new();
    private string _teleChiave = "";
    private string _teleErrore = "";
    private int _teleAnteprimaOgniMs = 100;
    private DateTime _pinBloccoFino = DateTime.MinValue;
    private string _editMessaggioContesto = "";
    private readonly Dictionary<string, (string corto, DateTime ts)> _qrCorti = new();
    private double _galCellaW = 400;
    private double _galCellaH = 267;
    private readonly List<(int, System.Windows.Controls.Button)> _galOre = new();
    private List<string> _galleriaOrdine = new();
    private string _galleriaCartella = "";
    private string _galleriaNomeEvento = "";
    private double _galleriaScrollSalvato = -1;
    private string _scattoRepCorrente = "";
    private List<string> _variantiCorrenti = new();
    private string _stripScattoTs = "";
    private DateTime _popupLingueClosedAt = DateTime.MinValue;
    private string _ultimoVideoLocale = "";
    private string _ultimoVideoUrlR2 = "";
    private DateTime _ultimoCambioFotoVideo = DateTime.MinValue;
    private string _chiaveLicenza = "";
    private string _clienteEmail = "";
    private System.Windows.Input.Key _tastoScatto = System.Windows.Input.Key.Space;
    private string _pinAdmin = "";
    private int _creditiTotali = -1;
    private string _tipoCreditoPendente = "";
    private readonly HashSet<int> _packPosseduti = new();
    private string _licenzaScadenza = "";
    private bool _isOnline = true;
    private CancellationTokenSource _heartbeatCts = new();
    private DateTime _trialExpires = DateTime.MaxValue;
    private string _adNome = "";
    private string _adWhatsApp = "";
    private string _adInstagram = "";
    private string _adFacebook = "";
    private string _adTikTok = "";
    private string _adFrase = "";
    private string _adGate = "Qualunque messaggio qui sopra è solo per te, e lo tieni.";
    private string _adGrazie = "";
    private string _adSitoWeb = "";
    private string _adRecensioni = "";
    private string _adLogoUrl = "";
    private bool _qrShowShare = true;
    private bool _qrShowCta = true;
    private bool _qrShowWm = true;
    private bool _qrCopyTag = true;
    private string _adCtaFrase = "";
    private Dictionary<string, int> _effettiEvento = new();
    private string _nomeEventoCorrente = "";
    private string _eventoIdCorrente = "";
    private DateTime _fpsLastTime = DateTime.Now;
    private readonly Photobooth.Services.CameraService _cam = new();
    private readonly Photobooth.Services.WinRtCameraService _camWinRt = new();
    private readonly Photobooth.Services.PrintService _printer = new();
    private readonly Photobooth.Services.SessionState _session = new();
    private readonly Photobooth.Services.InternetChecker _internet = new();
    private int _packCorrente = 1;
    /// <summary>
    /// These three 24-entry arrays are parallel by index: for each favourite position they hold the
    /// source pack, the slot number and the display name.
    /// </summary>
    private int[] _preferitiPackSource = new int[24];
    private int[] _preferitiSlotNumero = new int[24];
    private string[] _preferitiNomi = Enumerable.Repeat("", 24).ToArray();
    private int _gestPackCorrente = 1;
    private int _gestSelSlot = -1;
    /// <summary>
    /// The editing copies use the same 24-entry parallel layout as the favourite arrays above.
    /// </summary>
    private int[] _editPrefPackSource = new int[24];
    private int[] _editPrefSlotNumero = new int[24];
    private string[] _editPrefNomi = Enumerable.Repeat("", 24).ToArray();
    private System.Windows.Controls.Image[] _gestBrowserImgs = Array.Empty<System.Windows.Controls.Image>();
    private System.Windows.Controls.TextBlock[] _gestBrowserLbls = Array.Empty<System.Windows.Controls.TextBlock>();
    private System.Windows.Controls.Border[] _gestBrowserSel = Array.Empty<System.Windows.Controls.Border>();
    private string _preOpenCamName = "";
    private int _preOpenCamIdx = -1;
    private (int, int) _preOpenSize = (0, 0);
    private string _preOpenWinRtCamName = "";
    private int _preOpenWinRtCamIdx = -1;
    private string _lingua = LinguaPredefinita;
    private List<Photobooth.Services.InfoCamera> _camereWinRt = new();
    private readonly Dictionary<string, string> _qrDB = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _qrDBTime = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _qrDbLock = new();
    private int _idleTimeoutSeconds = 600;
    /// <summary>
    /// These three timers get their Tick handlers in the constructor but are not started there.
    /// </summary>
    private readonly DispatcherTimer _inactivity = new() { Interval = TimeSpan.FromSeconds(40) };
    private readonly DispatcherTimer _autoContinueTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _postSecondTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// The stopwatch starts during field initialisation, before the constructor body runs, so the
    /// boot log times include that phase.
    /// </summary>
    private readonly Stopwatch _bootStopwatch = Stopwatch.StartNew();
    private readonly Dictionary<string, (DateTime, string, string)> _caricateR2 = new();

    public MainWindow()
    {
        // Marks the start of construction, measured on the boot stopwatch.
        Photobooth.Services.AppLogger.Info($"[BOOT] T={_bootStopwatch.ElapsedMilliseconds} ms - Inizio costruzione MainWindow");

        // Sets TESSDATA_PREFIX, the variable Tesseract reads to find its language data. It points
        // at the app's tessdata folder and is set at the very start of construction.
        System.Environment.SetEnvironmentVariable("TESSDATA_PREFIX", Photobooth.Services.AppPaths.CombineDir("tessdata"));

        // Config is loaded first because nearly every later step reads AppConfig. The colour
        // filter and white-balance Kelvin value are then reset on every start, whatever was saved.
        AppConfig.Carica();
        AppConfig.ResetFiltroColore();
        AppConfig.WbKelvin = 0;
        // Trial mode is decided only by whether the trial file exists.
        _isTrial = System.IO.File.Exists(TrialFile);
        // InitializeComponent must run before any named XAML element, such as PageRisultato below,
        // is used.
        InitializeComponent();
        PageRisultato.IsVisibleChanged += VisibilitaPrevedi;
        CaricaElencoMessaggi();
        RiempiChiavette();
        // Each control is null-checked before its text is filled from the configured per-photo
        // limits.
        if (TxtMaxEffetti != null) TxtMaxEffetti.Text = AppConfig.MaxEffettiPerFoto.ToString();
        if (TxtMaxStampe != null) TxtMaxStampe.Text = AppConfig.MaxStampePerFoto.ToString();
        if (TxtMaxVideoFoto != null) TxtMaxVideoFoto.Text = AppConfig.MaxVideoPerFoto.ToString();

        // Three Closing handlers are attached in this order: OnClosingKeeper, Pagina_Closing, then
        // OnClosingRilasciaStandby. They run in the same order.
        this.Closing += OnClosingKeeper;
        if (OverlayAdmin != null)
            OverlayAdmin.IsVisibleChanged += OverlayAdmin_IsVisibleChanged;
        this.Activated += Finestra_Activated;
        this.Activated += RicaricaStato;
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), UIElement.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(TextBox_LostKeyboardFocus));
        // ProcessExit and PowerModeChanged are process-wide static events, not events of this
        // window.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        this.Closing += Pagina_Closing;

        // Kiosk: il PC non deve andare in sospensione ne' spegnere lo schermo.
        ImpedisciSospensione();
        // Sleep prevention is requested again every 30 seconds, in addition to the call just
        // above.
        _standbyKeepAliveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _standbyKeepAliveTimer.Tick += (_, _) => ImpedisciSospensione();
        _standbyKeepAliveTimer.Start();
        this.Closing += OnClosingRilasciaStandby;
        this.Loaded += Page_Loaded;

        BuildNotifyIcon();
        _inactivity.Tick += InattivitaTimerTick;
        _autoContinueTimer.Tick += AutoAvantiTimerTick;
        _postSecondTimer.Tick += segnaConClick;

        _printer.StampaCompletata += OnStampaCompletata;

        _printer.AvvisoStampa += OnAvvisoStampa;

        _cam.FrameReady += aggiornaProgressoAttesa;
        _camWinRt.RitmoInsufficiente += MostraRitmoInsufficienteWinRt;

        // Gallery, pack, AI filter, colour, background and print-layout setup all come after
        // InitializeComponent because they use its controls.
        _aiVistaCompatta = AppConfig.VistaEffetti24;
        InizializzaGalleria();
        SelezionaPack(_packCorrente);
        AggiornaFiltroAI();
        InitColoreSliders();
        InizializzaSfondi();
        InizializzaLayoutStampa();

        // A missing key comes back as null and becomes an empty string. The key and the computed
        // machine id go into AppConfig before the licence label is refreshed.
        _chiaveLicenza = LeggiCifrato(ChiaveLicenzaFile) ?? "";

        AppConfig.LicenzaKey = _chiaveLicenza;
        AppConfig.MachineId = CalcolaMachineID();
        AggiornaEtichettaLicenza();

        _pinAdmin = LeggiFileSicuro(PinFile);
        if (TxtPinAdminSetup != null) TxtPinAdminSetup.Text = _pinAdmin;

        // The saved name is parsed case-insensitively into a Key. An empty or unparsable value
        // leaves the Space default.
        var tastoSalvato = LeggiFileSicuro(TastoScattoFile);
        if (!string.IsNullOrEmpty(tastoSalvato) &&
            System.Enum.TryParse<System.Windows.Input.Key>(tastoSalvato, true, out var parsed))
            _tastoScatto = parsed;

        _adNome = LeggiFileSicuro(AdNomeFile);
        _adWhatsApp = LeggiFileSicuro(AdWhatsAppFile);
        _adInstagram = LeggiFileSicuro(AdIgFile);
        _adFacebook = LeggiFileSicuro(AdFacebookFile);
        _adTikTok = LeggiFileSicuro(AdTikTokFile);
        _adFrase = LeggiFileSicuro(AdFraseFile);
        // This read replaces the field's initial text unconditionally, with whatever
        // LeggiFileSicuro returns.
        _adGate = LeggiFileSicuro(AdGateFile);
        _adGrazie = LeggiFileSicuro(AdGrazieFile);
        _adSitoWeb = LeggiFileSicuro(AdSitoFile);
        _adRecensioni = LeggiFileSicuro(AdRecensioniFile);
        _adLogoUrl = LeggiFileSicuro(AdLogoUrlFile);

        // Each QR toggle defaults to on. Only the exact value "off" turns it off, an empty value
        // keeps the default, and any other value turns it on.
        var qrShareV = LeggiFileSicuro(AdQrShareFile);
        if (!string.IsNullOrEmpty(qrShareV)) _qrShowShare = qrShareV != "off";
        var qrCtaV = LeggiFileSicuro(AdQrCtaFile);
        if (!string.IsNullOrEmpty(qrCtaV)) _qrShowCta = qrCtaV != "off";
        var qrWmV = LeggiFileSicuro(AdQrWmFile);
        if (!string.IsNullOrEmpty(qrWmV)) _qrShowWm = qrWmV != "off";
        var qrCopyV = LeggiFileSicuro(AdQrCopyTagFile);
        if (!string.IsNullOrEmpty(qrCopyV)) _qrCopyTag = qrCopyV != "off";
        _adCtaFrase = LeggiFileSicuro(AdCtaFraseFile);
        AggiornaEsempioFirma();

        // These three tasks are started without being awaited, so construction continues and their
        // exceptions are not observed here.
        System.Threading.Tasks.Task.Run(() => ImportaLicenzaPendenteAsync());
        System.Threading.Tasks.Task.Run(() => SincronizzaCartellaProAsync());
        System.Threading.Tasks.Task.Run(() => AllineaOraSistemaAllAvvio());

        // Cached favourite prompts are applied synchronously so they are available offline. A
        // refresh from the server then runs in the background.
        var promptOffline = PromptSyncService.CaricaDaCachePreferiti();
        if (promptOffline != null) ApplicaCachedItemsPreferiti(promptOffline);

        System.Threading.Tasks.Task.Run(() => PrecaricaPromptServerAsync());

        _internet.StatoCambiato += aggiornaStatoRete;
        _internet.LentezzaCambiata += InternetCheck_LentezzaCambiata;
        Photobooth.AIProcessor.InvioMisurato += RegistraMemoriaRenderAI;
        IniziaRicezioneVersionList();
        AggiornaBottoniPack();
        AggiornaStatoInternet(_internet.IsOnline);

        // These are DispatcherTimers, so their ticks run on the UI thread. The print queue is
        // checked every 3 seconds, credits every 2 minutes and the trial every 30 minutes.
        _timerCodaStampa = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timerCodaStampa.Tick += CodaStampaTick;
        _timerCodaStampa.Start();

        _timerCrediti = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _timerCrediti.Tick += TimerCreditiTick;
        _timerCrediti.Start();

        _timerTrial = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _timerTrial.Tick += verificaTrialScadutaAsync;
        _timerTrial.Start();
        AggiornaStatoInternet(_internet.IsOnline);

        RinnovaTraduzioniPopupTrial();
        // Kiosk mode is applied from the saved setting, not just shown in the checkbox.
        if (ChkKioskMode != null)
        {
            ChkKioskMode.IsChecked = AppConfig.KioskMode;
            ApplicaModalitaKiosk(AppConfig.KioskMode);
        }
        if (ChkAvvioAutomatico != null)
        {
            // When auto-start is already active, it is registered again on every launch.
            bool avvioAutomatico = AvvioAutomaticoAttivo();
            ChkAvvioAutomatico.IsChecked = avvioAutomatico;
            AggiornaUiAvvioAutomatico(avvioAutomatico);
            if (avvioAutomatico) RegistraAvvioAutomatico();
        }
        AppAvviaBootTimerWatchdog();
        ForzaMagazzinoGlobale();
        AggiornaStatoIniziale();

        // Marks the end of construction on the same stopwatch, giving total construction time.
        Photobooth.Services.AppLogger.Info($"[BOOT] T={_bootStopwatch.ElapsedMilliseconds} ms - Fine costruzione MainWindow");
    }

    // Sistema e schermo sempre attivi (ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED).
    private static void ImpedisciSospensione() { try { SetThreadExecutionState(0x80000003u); } catch (Exception ex) { Photobooth.Services.AppLogger.Silent("mqtt_start", ex); } }

    // Rimuove i requisiti di sistema/schermo lasciando solo ES_CONTINUOUS.
    private static void RilasciaSospensione() { try { SetThreadExecutionState(ES_CONTINUOUS); } catch (Exception ex) { Photobooth.Services.AppLogger.Silent("standby_release", ex); } }

    /// <summary>
    /// State is saved on both suspend and resume. On resume the consecutive-heartbeat-failure
    /// counter is cleared so failures while asleep do not count, and RipristinaDopoRipresa runs on
    /// the window's thread through Dispatcher.Invoke.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        try
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                Photobooth.Services.AppLogger.Info("[POWER] Sospensione del sistema");
                try { SalvaStatoCorrente(); }
                catch (Exception ex) { Photobooth.Services.AppLogger.Silent("power_suspend", ex); }
            }
            else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                Photobooth.Services.AppLogger.Info("[POWER] Ripresa dalla sospensione");
                try { SalvaStatoCorrente(); }
                catch (Exception ex) { Photobooth.Services.AppLogger.Silent("power_resume", ex); }
                _heartbeatFallitiConsecutivi = 0;
                try { Dispatcher.Invoke(new Action(RipristinaDopoRipresa)); } catch { }
            }
        }
        catch (Exception ex)
        {
            Photobooth.Services.AppLogger.Silent("power_mode", ex);
        }
    }

    /// <summary>
    /// Pending config is flushed first. The licence-catalogue step runs only if any photo or print
    /// was made.
    /// </summary>
    private void ChiudiServizi()
    {
        try { AppConfig.FlushPending(); } catch { }
        if (_fotoScattate > 0 || _contatoreStampe > 0) { try { VistaCatalogoLicenze(false); } catch { } }

        try { ChiudiSessioneCorrente(); } catch (Exception ex) { Photobooth.Services.AppLogger.Silent("gib_drv", ex); }
        // Waiting for pending sends is capped at 2 seconds, so a stalled send cannot hold up
        // closing for long.
        try { AttendiUltimiInviiAsync(2).Wait(TimeSpan.FromSeconds(2)); } catch { }
        // Every timer is stopped and the AI, heartbeat and offline-retry operations are cancelled
        // before the cameras are disposed last. This means no tick or task should start new camera
        // work after disposal.
        _timerCodaStampa?.Stop(); _inactivity.Stop(); _autoContinueTimer.Stop(); _postSecondTimer.Stop();
        _idleTimer?.Stop(); _camWatchdog?.Stop();
        _aiCts?.Cancel(); _aiCts?.Dispose();
        try { _heartbeatCts?.Cancel(); } catch { }
        try { _retryVerificaOfflineCts?.Cancel(); } catch { }
        FermaRetentoreCache();
        ArrestaValanghaMessaggio();
        _cam.Dispose(); _camWinRt.Dispose();
    }
}
