/*
 * Records unhandled exceptions as JSON crash reports, uploads them on a later run, and sends
 * support requests that the user submits by hand. RegistraHandler hooks the WPF dispatcher,
 * AppDomain and TaskScheduler events; each event first goes through the benign-exception and
 * network-error filters, and only the rest reach Cattura. Cattura writes crash_pending.json
 * atomically, and UploadCrashPendenteAsync or ConsumaCrashPendente later takes it. Support
 * requests are built by CreaRichiestaSupportoAsync with extra hardware diagnostics and posted by
 * InviaRichiestaSupportoAsync. If a request cannot be sent, it is parked in
 * supporto_in_attesa.json, which InviaRichiestaSupportoInAttesaAsync re-sends on the next run,
 * guarded by its own flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Photobooth.Servizi;
using System.Windows;
using Windows.Devices.Enumeration;

namespace Photobooth.Services;

public static partial class CrashReporter
{
    /// <summary>
    /// Only one pending crash is kept: every Cattura call overwrites this file, so after several
    /// crashes only the latest report survives until it is uploaded.
    /// </summary>
    private static readonly string CrashPath = AppPaths.Combine("crash_pending.json");

    /// <summary>
    /// Copied into every report as ultima_azione; any caller may set it, and the value is read with
    /// no locking at the moment a report is built.
    /// </summary>
    public static string UltimaAzione { get; set; } = "";
    /// <summary>
    /// 0 until RegistraHandler runs, then 1; swapped with Interlocked so the handlers are attached
    /// only once, even if registration is called twice or from two threads.
    /// </summary>
    private static int _registered;
    /// <summary>
    /// 1 while a queued support request is being re-sent, so overlapping calls skip instead of
    /// posting the same file twice.
    /// </summary>
    private static int _invioInAttesaInCorso;

    /// <summary>
    /// Holds a support request that could not be sent, kept apart from crash_pending.json so a
    /// crash report and a user request never overwrite each other.
    /// </summary>
    private static readonly string SupportoInAttesaPath = AppPaths.Combine("supporto_in_attesa.json");

    // ─── handler globali ─────────────────────────────────────────
    public static void RegistraHandler(System.Windows.Application app)
    {
        // Exchange returns the old value, so every call after the first returns here and no
        // handler is subscribed a second time.
        if (Interlocked.Exchange(ref _registered, 1) == 1)
            return;

        // For known benign exceptions, RequestCatch is forced on so the dispatcher still catches
        // them and DispatcherUnhandledException below can mark them handled.
        app.Dispatcher.UnhandledExceptionFilter += (_, e) =>
        {
            if (DovrebbeEssereIgnorata(e.Exception))
                e.RequestCatch = true;
        };

        app.DispatcherUnhandledException += (_, e) =>
        {
            // A benign exception is only logged as a warning and marked handled, so the UI keeps
            // running and no crash file is written; the logging is wrapped so a logger failure
            // cannot escape the handler.
            if (DovrebbeEssereIgnorata(e.Exception))
            {
                try { AppLogger.Warn($"Eccezione non bloccante ignorata: {e.Exception.GetType().Name}: {e.Exception.Message}"); }
                catch { }
                e.Handled = true;
                return;
            }
            // e.Handled is left as it was, so the report is saved but the exception otherwise
            // takes its normal course.
            Cattura(e.Exception, "DispatcherUnhandledException", fatal: false);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject can be any object; a non-Exception throw yields no report at all.
            if (e.ExceptionObject is not Exception ex) return;
            if (DovrebbeEssereIgnorata(ex))
            {
                try { AppLogger.Warn($"Eccezione non bloccante ignorata (AppDomain): {ex.GetType().Name}: {ex.Message} - non scrivo crash_pending"); }
                catch { }
                return;
            }
            // IsTerminating becomes the report's fatal flag, the only path here that can mark a
            // report fatal.
            Cattura(ex, "AppDomain.UnhandledException", e.IsTerminating);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            if (DovrebbeEssereIgnorata(e.Exception))
            {
                try { AppLogger.Warn($"Eccezione Task non osservata ignorata: {e.Exception.GetType().Name}"); }
                catch { }
                // SetObserved stops the runtime from applying its unobserved-exception policy to
                // this benign exception.
                e.SetObserved();
                return;
            }

            // Network failures, HttpClient disposal and cancellations are expected when offline or
            // shutting down, so they are logged compactly instead of producing a report.
            if (EQuasiSempreRuntimeNonGestito(e.Exception))
            {
                // Errori di rete / cancellazioni: solo WARN nel log, senza generare crash_pending.
                try
                {
                    AppLogger.Warn($"Eccezione Task non osservata (rete/timeout): {CompattaMessaggio(e.Exception)}");
                }
                catch { }
                e.SetObserved();
                return;
            }

            Cattura(e.Exception, "TaskScheduler.UnobservedTaskException", false);
            // Marked observed only after the report is written, so the unobserved task fault is
            // both recorded and kept from reaching the runtime policy.
            e.SetObserved();
        };

        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var build = "?";
            try
            {
                // The build label is the assembly file's last-write time; Location can be empty or
                // the file unreadable, and the inner catch then keeps "?".
                build = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd HH:mm");
            }
            catch { }
            AppLogger.Info("CrashReporter: handler registrati (build " + build + ")");
        }
        catch { }
    }

    // Filtra le eccezioni note e benigne che non devono mai generare un crash_pending.
    private static bool DovrebbeEssereIgnorata(Exception e)
    {
        // StackTrace is null for an exception that was never thrown, so each stack test checks for
        // null first.
        var stack = e.StackTrace;
        var msg = e.Message ?? "";

        // ─── 1. NullReferenceException sul timer di swap del link ───
        if (e is NullReferenceException && stack != null && stack.Contains("AvviaLinkSwapAutomatico", StringComparison.Ordinal))
            return true;

        // ─── 2. InvalidCastException su closure dei timer ───
        if (e is InvalidCastException)
        {
            // Matches on the message text, ordinal and case-sensitive, so a change of wording in
            // that message would stop the match.
            if (msg.Contains("this.timer", StringComparison.Ordinal) || msg.Contains("this.stop", StringComparison.Ordinal) ||
                msg.Contains("this.watchdog", StringComparison.Ordinal) || msg.Contains("this.debounce", StringComparison.Ordinal) ||
                msg.Contains("this.unusedPhotoTimer", StringComparison.Ordinal))
                return true;
        }
        // Unlike the rules around it, this one takes any exception type whose stack passes through
        // StopGearTimer.
        if (stack != null && stack.Contains("StopGearTimer", StringComparison.Ordinal))
            return true;

        // ─── 3. Window.Icon setter durante i test ───
        if (e is InvalidCastException && stack != null &&
            stack.Contains("Window.Icon.set", StringComparison.Ordinal) && stack.Contains("TestRunner", StringComparison.Ordinal))
            return true;

        // Anything not matched by a rule goes on to network filtering or to a crash report.
        return false;
    }

    // Ricorsivo: scende nella catena InnerException (anche dentro AggregateException)
    // per riconoscere errori di rete, dispose di HttpClient e cancellazioni.
    private static bool EQuasiSempreRuntimeNonGestito(Exception e)
    {
        // Walks the InnerException chain; an AggregateException also has each of its
        // InnerExceptions checked recursively. For example, Aggregate → HttpRequestException →
        // SocketException returns true on the SocketException step.
        for (var cur = e; cur != null; cur = cur.InnerException)
        {
            if (cur is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                    if (EQuasiSempreRuntimeNonGestito(inner)) return true;
            }

            // SocketException = vero errore di rete (DNS / TCP refused / reset).
            if (cur is System.Net.Sockets.SocketException) return true;

            // IOException con messaggio di rete = stream interrotto.
            if (cur is IOException io && (
                io.Message.Contains("connection attempt failed", StringComparison.OrdinalIgnoreCase) ||
                io.Message.Contains("network path was not found", StringComparison.OrdinalIgnoreCase) ||
                io.Message.Contains("connessione", StringComparison.OrdinalIgnoreCase)))
                return true;

            // ObjectDisposedException su HttpClient = richiesta interrotta da shutdown.
            if (cur is ObjectDisposedException od &&
                od.ObjectName?.Contains("HttpClient", StringComparison.OrdinalIgnoreCase) == true)
                return true;

            // Timeout / cancellazione.
            if (cur is OperationCanceledException) return true;
        }
        return false;
    }

    // Messaggio dell'eccezione piu' interna, troncato: usato per il log WARN.
    private static string CompattaMessaggio(Exception e)
    {
        // The innermost exception usually names the real cause; only its type and message go into
        // the warning.
        var top = e;
        while (top.InnerException != null) top = top.InnerException;
        var msg = top.Message ?? "";
        // Example: a 200-character message keeps its first 140 characters plus "...", so each
        // warning stays on one short line.
        if (msg.Length > 140) msg = msg.Substring(0, 140) + "...";
        return $"{top.GetType().Name}: {msg}";
    }

    /// <summary>
    /// True while an unsent crash report is on disk; HaCrashPendente below gives the same answer.
    /// </summary>
    public static bool HaCrashInAttesa => File.Exists(CrashPath);

    // ─── cattura e salvataggio ───────────────────────────────────
    public static void Cattura(Exception ex, string sorgente, bool fatal)
    {
        try
        {
            // The report starts from the shared schema, then adds the exception fields and the log
            // tails.
            var report = CostruisciReport();
            report["sorgente"]         = sorgente;
            report["fatal"]            = fatal;
            report["exception_type"]   = ex.GetType().FullName ?? ex.GetType().Name;
            report["exception_message"] = ex.Message ?? "";
            report["exception_detail"] = ex.ToString();
            report["timestamp"]        = DateTime.UtcNow.ToString("o");
            // LeggiCoda(50000) reads photobooth.log too, so log_until and log_photobooth are two
            // tails of the same file with different lengths.
            report["log_until"]        = LeggiCoda(50000);
            report["log_photobooth"]   = LeggiCoda("photobooth.log", 20000);
            report["log_operational"]  = LeggiCoda("operational.log", 8000);
            AppLogger.Error($"Crash rilevato [{sorgente}] - {ex.GetType().Name}: {ex.Message}\n{ex}");

            // Indented JSON keeps the file readable if someone opens it by hand.
            var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });

            // Scrittura atomica: file temporaneo + rename
            var tmp = CrashPath + ".tmp";
            try
            {
                File.WriteAllText(tmp, json);
                // Moving with overwrite replaces the old report in one step, so a reader never
                // sees a half-written crash_pending.json.
                File.Move(tmp, CrashPath, overwrite: true);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // After the temp file is removed, the error is rethrown so the outer catch records
                // it.
                throw;
            }
        }
        catch (Exception saveEx)
        {
            // Non puo' rilanciare - il salvataggio crash non deve crashare il processo chiamante
            try { AppLogger.Silent("CrashReporter.Salva crash_pending", saveEx); } catch { }
        }
    }

    // ─── legge e rimuove il report se esiste ─────────────────────
    // Ritorna il JSON grezzo del file crash_pending.json, o null se non c'e' crash in attesa.
    // Cancella il file dopo averlo letto.
    public static string? ConsumaCrashPendente()
    {
        try
        {
            // Returns null both when no report exists and when reading fails, so callers cannot
            // tell the two apart.
            if (!File.Exists(CrashPath)) return null;
            var json = File.ReadAllText(CrashPath);
            // Deleted right after reading; if the delete throws, the catch returns null and the
            // file stays for the next run.
            File.Delete(CrashPath);
            return json;
        }
        catch (Exception ex)
        {
            AppLogger.Silent("CrashReporter.Leggi crash_pending", ex);
            return null;
        }
    }

    public static bool HaCrashPendente() => File.Exists(CrashPath);

    // ─── upload del crash log pendente (se presente) ───────────────
    // Chiamata in background all'avvio: non blocca il boot.
    public static async Task UploadCrashPendenteAsync(string crashLogUrl)
    {
        try
        {
            // Unlike ConsumaCrashPendente, the file is only read here, and it is deleted only once
            // the server's answer is known.
            if (!HaCrashPendente()) return;
            string json;
            try { json = File.ReadAllText(CrashPath); }
            catch { return; } // file inaccessibile, riprova al prossimo avvio
            // An empty or whitespace file carries nothing to send and is removed so it is not
            // retried on every run.
            if (string.IsNullOrWhiteSpace(json))
            {
                PulisciCrashPending();
                return;
            }

            using var http = new HttpClient();
            // The 15-second timeout bounds this background task; a timeout throws, the catch below
            // logs it, and the file is kept for the next start.
            http.Timeout = TimeSpan.FromSeconds(15);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(crashLogUrl, content).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode)
            {
                AppLogger.Info($"CrashReporter: crash_pending.json inviato ({(int)resp.StatusCode})");
                PulisciCrashPending();
            }
            else
            {
                var code = (int)resp.StatusCode;
                // Only 4xx codes delete the file; any other failure, such as 503, keeps it for a
                // later run.
                if (code >= 400 && code < 500)
                {
                    // 4xx = payload respinto, ritentare non serve: file rimosso per non loopare.
                    AppLogger.Warn($"CrashReporter: crash_pending.json rifiutato ({code}) - file rimosso per evitare loop");
                    PulisciCrashPending();
                }
                else
                {
                    AppLogger.Warn($"CrashReporter: crash_pending.json rifiutato ({code}), riprova al prossimo avvio");
                }
            }
        }
        catch (Exception ex)
        {
            // Network failures and timeouts end here with the file left in place, so the upload is
            // retried on the next start.
            AppLogger.Silent("CrashReporter.UploadCrashPendente", ex);
        }
    }

    // ─── Invio MANUALE al supporto con descrizione cliente ───────
    // Costruisce il report (log, machine_id, licenza, diagnostica) con la
    // descrizione del cliente e lo invia al servizio di supporto.
    public static async Task<EsitoInvio> InviaSupportoManualeAsync(string crashLogUrl, string descrizioneCliente)
    {
        // Building and sending are split so a caller can keep the JSON and pass it to
        // SalvaRichiestaSupportoNonInviata if sending fails.
        var json = await CreaRichiestaSupportoAsync(descrizioneCliente);
        return await InviaRichiestaSupportoAsync(crashLogUrl, json);
    }

    public static async Task<string> CreaRichiestaSupportoAsync(string descrizioneCliente)
    {
        var descrizione = descrizioneCliente ?? "";
        var report = CostruisciReport();
        report["sorgente"]            = "UserClickAiuto";
        report["fatal"]               = false;
        report["exception_type"]      = "UserClickAiuto";
        // exception_message holds at most the first 1000 characters, while descrizione_cliente
        // below keeps the full text.
        report["exception_message"]   = descrizione.Length <= 1000 ? descrizione : descrizione.Substring(0, 1000);
        report["exception_detail"]    = "";
        report["timestamp"]           = DateTime.UtcNow.ToString("o");
        report["log_until"]           = LeggiCoda(50000);
        report["log_photobooth"]      = LeggiCoda("photobooth.log", 20000);
        report["log_operational"]     = LeggiCoda("operational.log", 8000);
        report["richiesta_supporto"]  = true; // marker: report volontario del cliente, non crash
        report["descrizione_cliente"] = descrizione;

        try
        {
            // If diagnostics fail, hardware_inventory is simply left out and the request is still
            // sent.
            report["hardware_inventory"] = await RaccogliDiagnosticaAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Silent("CrashReporter.RaccogliDiagnostica", ex);
        }

        // Unlike Cattura, serialized without indentation, because this payload is only posted or
        // parked, never read by hand.
        return JsonSerializer.Serialize(report);
    }

    public static async Task<EsitoInvio> InviaRichiestaSupportoAsync(string crashLogUrl, string json)
    {
        // Starts with Ok false, HttpStatus 0 and empty Dettaglio; HttpStatus stays 0 whenever no
        // response arrived.
        var esito = new EsitoInvio();

        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(15);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(crashLogUrl, content).ConfigureAwait(false);

            // The status is stored before the success check so callers can tell a 4xx rejection
            // from a 5xx failure.
            esito.HttpStatus = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                esito.Ok = true;
                AppLogger.Info("Richiesta supporto inviata da utente");
            }
            else
            {
                string body;
                try { body = await resp.Content.ReadAsStringAsync(); }
                catch { body = ""; }
                // The response body is cut to 200 characters and goes only to the log; the caller
                // sees just "HTTP <code>".
                if (body.Length > 200) body = body.Substring(0, 200);
                esito.Dettaglio = $"HTTP {esito.HttpStatus}";
                AppLogger.Warn($"Richiesta supporto: rifiutata da worker ({esito.HttpStatus}): {body}");
            }
        }
        catch (TaskCanceledException)
        {
            // An HttpClient timeout surfaces as TaskCanceledException, which is why it is caught
            // before the generic handler.
            esito.Dettaglio = "Timeout connessione";
            AppLogger.Warn("Richiesta supporto: timeout connessione (15s)");
        }
        catch (HttpRequestException ex)
        {
            esito.Dettaglio = "Rete non raggiungibile";
            AppLogger.Warn($"Richiesta supporto: HttpRequestException - {ex.Message}");
        }
        catch (Exception ex)
        {
            esito.Dettaglio = "Errore tecnico";
            AppLogger.Silent("CrashReporter.InviaSupportoManuale", ex);
        }

        return esito;
    }

    // Quando l'invio diretto fallisce salva la richiesta in supporto_in_attesa.json
    // (re-invio al prossimo avvio) e scrive sul Desktop un file .txt leggibile.
    public static string SalvaRichiestaSupportoNonInviata(string json)
    {
        try
        {
            // A failure here is only logged, so the Desktop copy below is still attempted.
            AppPaths.ScriviAtomico(SupportoInAttesaPath, json);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Supporto manuale: salvataggio supporto_in_attesa.json fallito: " + ex.Message);
        }

        // The name uses local time to the second; two failed sends in the same second write to the
        // same file, and the second overwrites the first.
        var nomeBase = $"Richiesta_Supporto_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        var nomeFile = nomeBase + ".txt";
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var path = Path.Combine(desktop, nomeFile);
            File.WriteAllText(path, json);
            AppLogger.Info($"Supporto manuale: invio fallito - file salvato su Desktop: {nomeFile}");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Supporto manuale: fallback Desktop fallito: " + ex.Message);
        }
        // Returns only the file name, not the full path, even when the Desktop write failed.
        return nomeFile;
    }

    // Rimuove la richiesta di supporto locale in attesa.
    // Non tocca crash_pending.json: resta il report tecnico separato.
    public static void TogliRichiestaSupportoInAttesa()
    {
        try { if (File.Exists(SupportoInAttesaPath)) File.Delete(SupportoInAttesaPath); } catch { }
    }

    // - Re-invio richiesta supporto pendente all'avvio
    // Se supporto_in_attesa.json esiste lo re-invia in background.
    // Successo o 4xx -> cancella il file. Altrimenti riprova al prossimo avvio.
    public static async Task InviaRichiestaSupportoInAttesaAsync(string crashLogUrl)
    {
        // Flag atomico anti-overlap: se un invio e' gia' in corso, skip silenzioso.
        if (!File.Exists(SupportoInAttesaPath)) return;
        // The file check comes before the flag so that, with nothing queued, the flag is never
        // taken.
        if (Interlocked.Exchange(ref _invioInAttesaInCorso, 1) == 1) return;

        try
        {
            var json = File.ReadAllText(SupportoInAttesaPath);
            var esito = await InviaRichiestaSupportoAsync(crashLogUrl, json).ConfigureAwait(false);
            // Success or 4xx deletes the queued file; a 5xx or a network failure (HttpStatus 0)
            // keeps it for the next start.
            if (esito.Ok || (esito.HttpStatus >= 400 && esito.HttpStatus < 500))
            {
                // 4xx = payload respinto, ritentare non servirebbe.
                File.Delete(SupportoInAttesaPath);
                AppLogger.Info($"Richiesta supporto in attesa: re-inviata ({(esito.Ok ? "OK" : "rifiutata " + esito.HttpStatus)})");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Silent("CrashReporter.InviaSupportoInAttesa", ex);
        }
        finally
        {
            // Reset in finally so that a read error or send failure does not block later attempts.
            Interlocked.Exchange(ref _invioInAttesaInCorso, 0);
        }
    }

    // Schema comune del report per crash automatici e richieste di supporto.
    private static Dictionary<string, object?> CostruisciReport() => new(StringComparer.Ordinal)
    {
        ["app_version"]        = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?",
        ["os_version"]         = Environment.OSVersion.VersionString,
        ["dotnet"]             = Environment.Version.ToString(),
        ["machine_name"]       = LeggiSafe(() => Environment.MachineName),
        ["user_name"]          = LeggiSafe(() => Environment.UserName),
        ["machine_id"]         = AppConfig.MachineId        ?? "",
        ["license"]            = AppConfig.LicenzaKey        ?? "",
        ["is_trial"]           = AppConfig.IsTrial,
        ["ultima_azione"]      = UltimaAzione,
        ["uptime_seconds"]     = (int)(Environment.TickCount64 / 1000),
        ["ram_working_set_mb"] = (int)(Process.GetCurrentProcess().WorkingSet64 / 1048576),
        ["ui_language"]        = LeggiSafe(() => System.Globalization.CultureInfo.CurrentUICulture.Name)
    };

    /// <summary>
    /// Failures are swallowed because this runs only after the upload outcome is settled and must
    /// not turn it into an error.
    /// </summary>
    private static void PulisciCrashPending()
    {
        try { if (File.Exists(CrashPath)) File.Delete(CrashPath); } catch { }
    }

    // ─── diagnostica per la richiesta di supporto ────────────────
    internal static async Task<Dictionary<string, object?>> RaccogliDiagnosticaAsync()
    {
        // Each section below has its own try, so one failing probe adds a *_error key with its
        // message and the rest still fill the dictionary.
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);

        // Schermo: letto sul thread UI
        try
        {
            // WPF objects must be read on their own thread, so LeggiSchermo runs through the
            // dispatcher; with no Application the entry is null.
            dict["screen"] = System.Windows.Application.Current?.Dispatcher.Invoke<object>(LeggiSchermo);
        }
        catch (Exception ex)
        {
            dict["screen_error"] = ex.Message;
        }

        // Dispositivi di acquisizione video
        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().ConfigureAwait(false);
            var list = new List<object?>();
            foreach (var device in devices)
            {
                var id = device.Id ?? "";
                list.Add(new Dictionary<string, object?>
                {
                    ["name"]        = device.Name ?? "",
                    ["id"]          = id.Length <= 60 ? id : id.Substring(0, 60) + "...",
                    ["enabled"]     = device.IsEnabled
                });
            }
            dict["devices"] = list;
        }
        catch (Exception ex)
        {
            dict["devices_error"] = ex.Message;
        }

        // Preferenze camera / scatto
        try
        {
            dict["preferences"] = new Dictionary<string, object?>
            {
                ["live_backend"]         = AppConfig.LiveBackendPref,
                ["live_risoluzione"]     = AppConfig.LiveRisoluzionePref,
                ["live_fps"]             = AppConfig.LiveFpsPref,
                ["live_fourcc"]          = AppConfig.LiveFourCcPref,
                ["live_camera_path"]     = AppConfig.LiveCameraPathPref,
                ["mirror_live"]          = AppConfig.MirrorLive,
                ["powerline_hz"]         = AppConfig.PowerlineHz,
                ["burst_frames"]         = AppConfig.BurstFrames,
                ["flash_screen"]         = AppConfig.FlashScreenAbilitato,
                ["flash_speed"]          = AppConfig.FlashSpeed,
                ["cam_cache_nome"]       = AppConfig.CamCacheNome,
                ["cam_cache_backend"]    = AppConfig.CamCacheBackend,
                ["cam_cache_width"]      = AppConfig.CamCacheWidth,
                ["cam_cache_height"]     = AppConfig.CamCacheHeight,
                ["cam_cache_fourcc"]     = AppConfig.CamCacheFourCc,
                ["max_effetti_per_foto"] = AppConfig.MaxEffettiPerFoto,
                ["max_stampe_per_foto"]  = AppConfig.MaxStampePerFoto
            };
        }
        catch (Exception ex)
        {
            dict["preferences_error"] = ex.Message;
        }

        // Stampanti installate e predefinita
        try
        {
            using var srv = new System.Printing.LocalPrintServer();
            var stampanti = new List<string>();
            foreach (var q in srv.GetPrintQueues())
                stampanti.Add(q.Name);
            dict["printers"] = stampanti;
            try
            {
                dict["default_printer"] = System.Printing.LocalPrintServer.GetDefaultPrintQueue()?.Name ?? "";
            }
            catch
            {
                dict["default_printer"] = "";
            }
        }
        catch (Exception ex)
        {
            dict["printers_error"] = ex.Message;
        }

        // Disco dell'applicazione
        try
        {
            // The drive is the root of the application's folder; if no root can be taken, "C:\" is
            // used.
            var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory) ?? "C:\\");
            dict["disk"] = new Dictionary<string, object?>
            {
                ["drive"]    = drive.Name,
                ["freeGb"]   = Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024 * 1024), 2),
                ["totalGb"]  = Math.Round(drive.TotalSize        / (1024.0 * 1024 * 1024), 2),
                ["format"]   = drive.DriveFormat
            };
        }
        catch (Exception ex)
        {
            dict["disk_error"] = ex.Message;
        }

        // CPU: primo campione, processi principali, secondo campione
        try
        {
            var sampler = new CpuSampler();
            // The first instance sample only sets a baseline; its results are discarded.
            sampler.Campiona(out _, out _);
            var topProcessi = await Task.Run(() => CpuSampler.Campiona(5, 500)).ConfigureAwait(false);
            // The static sampling runs on the thread pool between the two instance samples, so the
            // second sample covers the time spent there. If it returns false, no cpu entry and no
            // error entry are added.
            if (sampler.Campiona(out var percentualeProcesso, out var percentuale))
            {
                dict["cpu"] = new Dictionary<string, object?>
                {
                    ["percentuale"]          = percentuale,
                    ["percentuale_processo"] = percentualeProcesso,
                    ["core"]                 = Environment.ProcessorCount,
                    ["top_processi"]         = topProcessi
                };
            }
        }
        catch (Exception ex)
        {
            dict["cpu_error"] = ex.Message;
        }

        return dict;
    }

    private static object LeggiSchermo()
    {
        // PresentationSource supplies the device transform used for the DPI factors below.
        var source = PresentationSource.FromVisual(System.Windows.Application.Current?.MainWindow);
        var screen = new Dictionary<string, object?>
        {
            ["width"]  = (int)SystemParameters.PrimaryScreenWidth,
            ["height"] = (int)SystemParameters.PrimaryScreenHeight
        };
        // M11 and M22 are the horizontal and vertical scale from device-independent units to
        // pixels; 1 is used when no source is available.
        screen["dpi_scale_x"] = source?.CompositionTarget?.TransformToDevice.M11 ?? 1d;
        screen["dpi_scale_y"] = source?.CompositionTarget?.TransformToDevice.M22 ?? 1d;
        return screen;
    }

    // ─── helpers ─────────────────────────────────────────────────
    private static string LeggiCoda(int bytesFromEnd) => LeggiCoda("photobooth.log", bytesFromEnd);

    private static string LeggiCoda(string log, int bytesFromEnd)
    {
        try
        {
            var path = AppPaths.Combine(log);
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite lets the logger keep the file open for writing while its tail is
            // read.
            using var fs     = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var length       = fs.Length;
            // Example: a 120,000-byte log with bytesFromEnd 50000 starts at 70,000; a file shorter
            // than the limit is read whole from 0. The first line returned may be partial.
            var start        = Math.Max(0, length - bytesFromEnd);
            fs.Seek(start, SeekOrigin.Begin);
            using var reader = new System.IO.StreamReader(fs);
            return reader.ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Turns an exception or a null result into "" so a single failing lookup cannot abort the
    /// whole report.
    /// </summary>
    private static string LeggiSafe(Func<string> f)
    {
        try { return f() ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Result of one support-request send: Ok only on a 2xx, HttpStatus 0 when no response arrived,
    /// and Dettaglio set only on failure.
    /// </summary>
    public class EsitoInvio
    {
        public bool   Ok         { get; set; }
        public int    HttpStatus { get; set; }
        public string Dettaglio  { get; set; } = "";
    }
}
