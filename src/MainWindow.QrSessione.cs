using OpenCvSharp.WpfExtensions;
using Photobooth.Services;
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;


using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Photobooth
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Esegue BeginUpdateInstall.
        /// </summary>
        async Task BeginUpdateInstall(string versione, string setup)
        {
            // Each preparation step is wrapped on its own so that a failure in one (a locked log,
            // a failed flush) never stops the others or the update itself; the old setup log is
            // removed so the new one only holds this run.
            try { File.Delete(RegistroSetup); } catch { }
            try { AppConfig.FlushPending(); } catch { }
            try { BackupParametriSeRicco(); } catch { }
            try { ChiudiSessioneAiSpenta(true); } catch { }
            // The marker file holds the target version and is deleted again further down whenever
            // the setup could not be started or did not exit with code 0.
            try { File.WriteAllText(SegnoAggiornamento, versione); } catch { }

            // [INIBITORE DI SPEGNIMENTO]
            using (var powerLock = InibisciSpegnimento())
            {
                // Il Topmost di una MainWindow MOSTRATA (non minimizzata) domina la Z-order: senza questo
                // abbassamento la finestra di progresso del setup, in topmost a sua volta, resterebbe coperta
                // anche dopo Activate(). I dati sono già persistiti sopra e la chiusura arriva poco dopo.
                Topmost = false;
                try { Activate(); } catch { }
                try { ImpostaStatoEsecuzione(-1); } catch { }

                // Cameras are released before the setup starts so that its close-applications
                // handling finds no devices held open by this process.
                StopCameras();
                // P7: chiusura preventiva prima dell'avvio del setup.
                SilentCrashWatchdog.Stoppa();

                Process? proc = null;
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = setup,
                        UseShellExecute = true,
                        // Installazione scrivibile come amministratore: si elevi una sola volta e in modo silenzioso.
                        // Senza questo verbo un setup con privilegi elevati chiude l'app e non riparte mai.
                        Verb = "runas",
                        ErrorDialog = true,
                        // Genitore ESPLICITO per un eventuale UAC: la finestra sta per scomparire e il setup deve
                        // comunque riapparire dal prompt di elevazione, che altrimenti nascerebbe senza genitore.
                        ErrorDialogParentHandle = new WindowInteropHelper(_updateProgressWin ?? this).Handle,
                        Arguments = "/SILENT /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /NOCANCEL /SUPPRESSMSGBOXES /NORESTART /RESTARTAPPLICATIONS /SP- " +
                                    "/LOG=\"" + RegistroSetup + "\""
                    };
                    // Process.Start can return null when the shell reuses an existing process, so
                    // proc stays null and the manual-install warning below is shown.
                    proc = Process.Start(psi);
                    AppLogger.Info($"Aggiornamento a {versione}: setup avviato (PID {proc?.Id}, log {RegistroSetup})");
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("Aggiornamento: avvio setup fallito (richiesta di elevazione annullata?): " + ex.Message);
                }

                if (proc != null)
                {
                    // Waiting is asynchronous, so the UI thread keeps pumping while the setup runs
                    // and the power lock stays held until it exits.
                    try { await proc.WaitForExitAsync(); } catch { }
                    ChiudiProgressoAggiornamento();
                    int exitCode = -1;
                    // ExitCode throws if the exit state cannot be read; -1 is kept in that case
                    // and is treated as a failure.
                    try { exitCode = proc.ExitCode; } catch { }
                    AppLogger.Warn($"Aggiornamento: setup terminato (exit {exitCode}) MA il processo è ancora in esecuzione dopo qualche secondo");
                    LogRegistroSetup();
                    // Only exit code 0 ends the app; any other code, a failed wait or a missing
                    // process falls through to the warning and the cameras are restarted.
                    if (exitCode == 0)
                    {
                        // IL SETUP È USCITO COME DETTO MA IL PROCESSO RESTA IN ESECUZIONE: senza questa uscita
                        // forzata il Photobooth "si aggiorna e si riavvia da solo" di continuo.
                        try { Application.Current.Shutdown(); } catch { }
                        return;
                    }
                }

                // This path covers both a setup that never started and one that exited with a
                // non-zero code.
                ChiudiProgressoAggiornamento();
                try { File.Delete(SegnoAggiornamento); } catch { }
                MessageBox.Show(
                    string.Format(T("Impossibile avviare l'aggiornamento automatico.\nScarica {0} dal sito e installalo manualmente.", "Unable to launch the automatic update.\nDownload {0} from the website and install it manually."), setup),
                    T("Aggiornamento", "Update"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            AvviaAnimazioneCamere();
        }

        // ================================================================
        // STATISTICHE EVENTO: apertura/annullamento via G+E, animazione fiocchi, controllo sosta QR
        // ================================================================
        /// <summary>
        /// Rilegge in background i metadati KLV dei video dell'evento e aggiorna la lista.
        /// </summary>
        async Task CaricaStatisticheEventoAsync()
        {
            // The counter is captured before the background work so that a later call or a closed
            // overlay can discard these results when they arrive.
            int giro = ++_evGiro;
            // Only entries not yet read and with a non-empty fx value are queued; the list is
            // copied so the background task never touches _evVoci.
            var lavori = _evVoci.Where(v => !v.ok && !string.IsNullOrEmpty(v.fx))
                .Select(v => (v.path, v.fx)).ToList();
            var risultati = await Task.Run(() =>
            {
                var elenco = new List<(string path, DatiVideoGps m)>(lavori.Count);
                foreach (var (path, fx) in lavori)
                {
                    try
                    {
                        var k = GpsVideoService.EstraiKlv(path, fx);
                        elenco.Add((path, new DatiVideoGps
                        {
                            ok = true, hasCoords = k.hasGps, km = k.km, latIniziale = k.latIniziale,
                            lonIniziale = k.lonIniziale, latFinale = k.latFinale, lonFinale = k.lonFinale
                        }));
                    }
                    catch (Exception ex) { AppLogger.Silent("Lettura KLV non riuscita (" + path + ")", ex); }
                }
                return elenco;
            });
            // Nel frattempo si è intanto aperta/richiusa l'overlay, o sono ripartite le riletture: risultati obsoleti da scongelare.
            if (giro != _evGiro || OverlayStatistiche.Visibility != Visibility.Visible) return;
            foreach (var elem in risultati)
            {
                // Results are written on the UI thread after the await, because _evGps is read
                // by the list refresh that follows.
                _evGps[elem.path] = elem.m;
            }
            BuildEvLista();
            RefreshEvDetail();
            AvviaFiocchi();
        }

        /// <summary>
        /// Mostra o nasconde il QR della sessione, generandolo se non è già disponibile.
        /// </summary>
        async void RecuperoQRScatto()
        {
            // The same button toggles the QR: a second press while it is shown only hides it.
            if (QrContainer.Visibility == Visibility.Visible)
            {
                QrContainer.Visibility = Visibility.Collapsed;
                return;
            }
            if (string.IsNullOrEmpty(_session.PathFinale) || !File.Exists(_session.PathFinale))
            {
                MostraAvviso(T("Nessun video da condividere.", "No video to share."), null);
                return;
            }
            // A generation already in progress makes further presses do nothing until the flag is
            // cleared below.
            if (_qrUploading) return;

            string percorso = Path.GetFullPath(PercorsoVideoCondiviso());
            // A stored URL for the same full path is reused without going online, as long as
            // QrAncoraValido accepts it.
            if (QrAncoraValido(percorso) && _qrDB.TryGetValue(percorso, out var salvato) && !string.IsNullOrEmpty(salvato))
            {
                _session.UrlQR = salvato;
                AvviaAnimazioneQR(_session.UrlQR);
                return;
            }
            if (QrAncoraValido(percorso) && !string.IsNullOrEmpty(_session.UrlQR) && _qrDB.ContainsValue(_session.UrlQR)
                && _qrDB.TryGetValue(percorso, out _))
            {
                AvviaAnimazioneQR(_session.UrlQR);
                return;
            }
            // Creating a new QR needs the network; the cached paths above work offline.
            if (!_internet.IsOnline)
            {
                MostraAvviso(T("Connessione a internet assente: impossibile creare il QR.", "No internet connection: unable to create the QR."), null);
                return;
            }

            // The flag and the disabled button together block re-entry while the await below is
            // pending.
            _qrUploading = true;
            _candidataUsata = true;
            BtnQR.IsEnabled = false;
            BtnQR.Content = T("Preparazione QR...", "Preparing QR...");
            try
            {
                string testo = await PreparaTestoQrAsync(percorso);
                _session.UrlQR = CostruisciUrlQr(testo, _ultimoVideoUrlR2, AiContentMark.Marcato(percorso));
                _qrDB[percorso] = _session.UrlQR;
                _qrDBTime[percorso] = DateTime.UtcNow;
                SalvaQrDB();
                AppLogger.Info($"QR generato: URL di {_session.UrlQR.Length} caratteri, video {(string.IsNullOrEmpty(_ultimoVideoUrlR2) ? "solo locale" : "caricato")}");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Generazione del QR non riuscita", ex);
                MostraAvviso(T("Impossibile generare il QR.", "Unable to generate the QR."), null);
            }
            // Button and flag are restored after success and failure alike; the QR is shown
            // whenever the session already holds a URL, including an older one kept after a failed
            // attempt.
            BtnQR.IsEnabled = true;
            BtnQR.Content = T("○Scatta il ritratto", "◯Take a photo");
            _qrUploading = false;
            if (!string.IsNullOrEmpty(_session.UrlQR))
                AvviaAnimazioneQR(_session.UrlQR);
        }

        /// <summary>
        /// Accorcia un URL del QR tramite il servizio, riusando la versione corta già ottenuta se ancora valida.
        /// </summary>
        async Task<string> QRLungo(string lungo)
        {
            // A cached short URL is returned only while its stored timestamp is later than the
            // current time shifted by that offset.
            if (_qrCorti.TryGetValue(lungo, out var c) && c.ts > DateTime.UtcNow.AddMinutes(SECONDI_MINIMI_PER_ANNULLA)) return c.corto;
            // Without a licence key or a connection the long URL is used unchanged, so the QR
            // still works, only longer.
            if (string.IsNullOrEmpty(_chiaveLicenza) || !_internet.IsOnline) return lungo;
            var j = await ProxyLicenzaAsync("short_qr_save", new Dictionary<string, object?> { ["license"] = _chiaveLicenza, ["content"] = lungo }, 5);
            // A reply is accepted only when content is a string starting with the bridge scheme;
            // anything else falls back to the long URL.
            if (j is JsonElement e && e.ValueKind == JsonValueKind.Object && e.TryGetProperty("content", out var ce)
                && ce.GetString() is string corto && corto.StartsWith(Url.QrBridgeScheme))
            {
                // A missing tsMs gives 0, which maps to the Unix epoch, so that entry never passes
                // the freshness check above and is fetched again next time.
                long tsms = (e.TryGetProperty("tsMs", out var tm) && tm.TryGetInt64(out long ta)) ? ta : 0;
                _qrCorti[lungo] = (corto, DateTimeOffset.FromUnixTimeMilliseconds(tsms).UtcDateTime);
                return corto;
            }
            AppLogger.Warn("URL Bridge corto: risposta senza content utilizzabile - Uso l'URL originale");
            return lungo;
        }

        /// <summary>
        /// Rigenera l'immagine del QR proiettato nel pannello dei fiocchi.
        /// </summary>
        async Task CaricaProiezioneQr(string url)
        {
            try
            {
                var bmp = await Task.Run(() =>
                {
                    // Matrix and bitmap are built off the UI thread; the bitmap is assigned to the
                    // image only after the await returns to it.
                    var (fg, bg) = WebServer.AccentPairFor(_schemaAttivo);
                    using var m = Url.QrCodeMatrix(url, fg, bg, out int sources);
                    // Nearest-neighbour scaling is chosen when sources is below 1000, keeping
                    // module edges sharp; larger values use the helper's default scaling.
                    return QrMatrixHelper.ToBitmapImage(m, nearestScaling: sources < 1000);
                });
                if (ImgProiezioneQr != null) ImgProiezioneQr.Source = bmp;
            }
            catch (Exception ex) { AppLogger.Silent("QR proiettato (pannello fiocchi) non rigenerabile", ex); }
        }
    }
}
