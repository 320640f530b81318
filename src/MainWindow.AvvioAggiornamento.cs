using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

// Aggiornamenti: il controllo della versione pubblicata, l'installazione (PC che non si spegne,
// fotocamere liberate, impostazioni salvate) e i file del programma da riparare.
public partial class MainWindow
{
    private const uint ES_SYSTEM_REQUIRED = 0x00000001u;
    /// <summary>Ogni quanto si guarda se c'e' una versione nuova.</summary>
    private static readonly TimeSpan IntervalloVersioni = TimeSpan.FromHours(6);
    private DispatcherTimer? _timerVersioni;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason);

    [DllImport("user32.dll")]
    private static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

    /// <summary>
    /// Finche' resta aperto Windows non si spegne ne' si sospende da solo (il motivo compare nella
    /// schermata di spegnimento); chiudendolo torna lo stato normale della cabina.
    /// </summary>
    private sealed class BloccoSpegnimento : IDisposable
    {
        private readonly MainWindow _finestra;
        private readonly IntPtr _hwnd;
        private bool _chiuso;

        public BloccoSpegnimento(MainWindow finestra, string motivo)
        {
            _finestra = finestra;
            _hwnd = new WindowInteropHelper(finestra).Handle;
            try
            {
                if (_hwnd != IntPtr.Zero) ShutdownBlockReasonCreate(_hwnd, motivo);
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            }
            catch (Exception ex) { AppLogger.Silent("blocco spegnimento", ex); }
        }

        public void Dispose()
        {
            if (_chiuso) return;
            _chiuso = true;
            try { if (_hwnd != IntPtr.Zero) ShutdownBlockReasonDestroy(_hwnd); }
            catch (Exception ex) { AppLogger.Silent("blocco spegnimento: rilascio", ex); }
            ImpedisciSospensione();
            _finestra._standbyKeepAliveTimer.Start();
        }
    }

    private IDisposable InibisciSpegnimento() => new BloccoSpegnimento(this, T("Aggiornamento in corso", "Update in progress"));

    /// <summary>
    /// Lo stato d'esecuzione del PC: 1 = sistema e schermo sempre accesi (il normale della cabina);
    /// 0 = nessun requisito; -1 = il sistema resta acceso ma lo schermo puo' spegnersi.
    /// </summary>
    private void ImpostaStatoEsecuzione(int livello)
    {
        if (livello > 0)
        {
            ImpedisciSospensione();
            _standbyKeepAliveTimer.Start();
            return;
        }
        // Il rinnovo periodico rimetterebbe lo schermo acceso: si ferma.
        _standbyKeepAliveTimer.Stop();
        SetThreadExecutionState(livello < 0 ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED : ES_CONTINUOUS);
    }

    /// <summary>Webcam, Sony e Canon lasciano i dispositivi.</summary>
    private void StopCameras()
    {
        try { ChiudiCamera(); } catch (Exception ex) { AppLogger.Silent("fotocamere: chiusura", ex); }
        DisconnettiSonySdk();
        FermaLiveViewCanon();
    }

    /// <summary>Le fotocamere ripartono se la pagina di scatto le sta usando.</summary>
    private void AvviaAnimazioneCamere()
    {
        if (PageScatto.Visibility == Visibility.Visible) _ = ReopenCameraAsync();
    }

    /// <summary>L'elaborazione AI in corso si annulla; forzando, anche la sua attesa sparisce.</summary>
    private void ChiudiSessioneAiSpenta(bool forza)
    {
        try { _aiCts?.Cancel(); } catch (ObjectDisposedException) { }
        if (!forza) return;
        _aiInCorso = false;
        NascondiElaborazioneAI();
    }

    /// <summary>
    /// Prima di un aggiornamento le impostazioni si copiano accanto al file, ma solo se sono
    /// "ricche" almeno quanto la copia gia' fatta: una configurazione azzerata non cancella il backup.
    /// </summary>
    private static void BackupParametriSeRicco()
    {
        string config = AppPaths.Combine("config.json");
        string copia = AppPaths.Combine("config.backup.json");
        int voci = ContaVociConfig(config);
        if (voci == 0 || voci < ContaVociConfig(copia)) return;
        File.Copy(config, copia, true);
        AppLogger.Info($"Impostazioni copiate prima dell'aggiornamento ({voci} voci)");
    }

    /// <summary>Quante impostazioni ha il file; 0 se manca o non si legge.</summary>
    private static int ContaVociConfig(string percorso)
    {
        try
        {
            if (!File.Exists(percorso)) return 0;
            using var documento = JsonDocument.Parse(File.ReadAllText(percorso));
            return documento.RootElement.ValueKind == JsonValueKind.Object ? documento.RootElement.EnumerateObject().Count() : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// I file senza i quali il programma non parte come dovrebbe: l'eseguibile e le sue
    /// descrizioni di avvio accanto alla libreria principale.
    /// </summary>
    private static bool FileProgrammaRovinati
    {
        get
        {
            string libreria = typeof(MainWindow).Assembly.Location;
            if (string.IsNullOrEmpty(libreria)) return false;
            string[] necessari =
            {
                libreria,
                Path.ChangeExtension(libreria, ".deps.json"),
                Path.ChangeExtension(libreria, ".runtimeconfig.json"),
            };
            var mancanti = necessari.Where(f => !File.Exists(f)).ToList();
            if (mancanti.Count > 0)
                AppLogger.Warn("File del programma mancanti: " + string.Join(", ", mancanti.Select(Path.GetFileName)));
            return mancanti.Count > 0;
        }
    }

    /// <summary>La versione pubblicata: numero, indirizzo del setup e impronta SHA-256.</summary>
    private static async Task<(string versione, string url, string sha256)> LeggiVersionePubblicataAsync()
    {
        using var risposta = await _http.GetAsync(Backend.UrlVersion).ConfigureAwait(false);
        risposta.EnsureSuccessStatusCode();
        using var documento = JsonDocument.Parse(await risposta.Content.ReadAsStringAsync().ConfigureAwait(false));
        string Campo(string nome) => documento.RootElement.TryGetProperty(nome, out var v) ? v.GetString() ?? "" : "";
        return (Campo("version"), Campo("url"), Campo("sha256"));
    }

    /// <summary>
    /// Controllo silenzioso: con una versione piu' nuova di quella in uso, scaricata dall'host
    /// degli aggiornamenti in HTTPS e con l'impronta, la si installa senza chiedere.
    /// </summary>
    private async Task ControllaNuovaVersioneAsync()
    {
        try
        {
            var (versione, url, sha256) = await LeggiVersionePubblicataAsync();
            Version attuale = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
            bool attendibile = Uri.TryCreate(url, UriKind.Absolute, out var indirizzo)
                               && indirizzo.Scheme == Uri.UriSchemeHttps && indirizzo.Host == Backend.UpdateHost
                               && !string.IsNullOrWhiteSpace(sha256);
            if (!attendibile || !Version.TryParse(versione, out var pubblicata) || pubblicata <= attuale) return;
            AppLogger.Info($"Aggiornamento: versione {versione} disponibile (in uso {attuale})");
            await Dispatcher.InvokeAsync(() => EseguiAggiornamentoSilenziosoAsync(versione, url, sha256, false)).Task.Unwrap();
        }
        catch (Exception ex) { AppLogger.Silent("Aggiornamento: controllo della versione", ex); }
    }

    /// <summary>
    /// Ogni 6 ore si guarda se c'e' una versione nuova, ma solo con la cabina ferma sull'attesa:
    /// l'installazione chiude il programma.
    /// </summary>
    private void IniziaRicezioneVersionList()
    {
        _timerVersioni = new DispatcherTimer { Interval = IntervalloVersioni };
        _timerVersioni.Tick += (_, _) =>
        {
            if (_session.IsCapturing || _aiInCorso || PageIdle.Visibility != Visibility.Visible) return;
            _ = Task.Run(ControllaNuovaVersioneAsync);
        };
        _timerVersioni.Start();
    }
}
