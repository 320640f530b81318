using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Photobooth.Services
{
    /// <summary>
    /// Watchdog per "crash silenziosi" — i casi in cui l'app viene terminata
    /// senza passare da alcun handler di eccezione.
    ///
    /// APPROCCIO: HEARTBEAT SU FILE
    ///  1. All'avvio l'app scrive un "ultimo ping" (unix-timestamp UTC) sul file
    ///     heartbeat e avvia un Timer che lo aggiorna ogni 30s.
    ///  2. All'avvio successivo legge il heartbeat precedente: se esiste, ha al
    ///     massimo StaleAfterMinutes di eta' e non c'e' un crash gia' in attesa
    ///     (CrashReporter.HaCrashInAttesa / presenza di crash.txt), l'app e' stata
    ///     terminata mentre girava e il crash viene segnalato tramite CrashReporter.
    ///  3. In chiusura pulita (Stoppa) il file heartbeat viene cancellato e il Timer fermato.
    /// </summary>
    public static class SilentCrashWatchdog
    {
        /// <summary>
        /// The path is resolved once, when the class is first used, and is shared by the check, the
        /// ping and the shutdown.
        /// </summary>
        private static readonly string HeartbeatPath = AppPaths.Combine(Costanti.FILE_HEARTBEAT_SILENT_CR);
        private static Timer? _heartbeatTimer;
        private static int _started;
        /// <summary>
        /// Un heartbeat piu' vecchio di questa soglia all'avvio successivo non viene
        /// segnalato come crash silenzioso.
        /// </summary>
        private const int StaleAfterMinutes = 5;

        /// <summary>
        /// Da chiamare all'avvio, prima di Avvia(). Controlla se un heartbeat precedente
        /// e' rimasto senza essere cancellato da una chiusura pulita e, se recente,
        /// segnala il crash silenzioso.
        /// </summary>
        public static void RilevaCrashSilenzioso()
        {
            try
            {
                if (!File.Exists(HeartbeatPath)) return;

                var contenuto = File.ReadAllText(HeartbeatPath).Trim();
                // The file is deleted before parsing, so an unreadable or stale heartbeat is
                // handled only once and not again on every later start.
                File.Delete(HeartbeatPath);

                if (!long.TryParse(contenuto, out var unixTs))
                {
                    // Contenuto illeggibile: registro e non segnalo.
                    AppLogger.Warn($"🛡 Crash silenzioso: heartbeat illeggibile ({contenuto[..Math.Min(40, contenuto.Length)]}...) — forzo invio");
                    return;
                }

                // Example: a last ping 120 s before start gives eta = 2.0 min, which is at most 5
                // and so goes on to be reported. A ping 10 min old returns early.
                var ultimoPing = DateTimeOffset.FromUnixTimeSeconds(unixTs).UtcDateTime;
                var eta = DateTime.UtcNow - ultimoPing;

                if (eta.TotalMinutes > StaleAfterMinutes)
                {
                    AppLogger.Info($"🛡 Watchdog: ultimo ping {eta.TotalMinutes:F1} min fa — sessione precedente via chiusura normale, nessun crash silenzioso");
                    return;
                }

                // Se il crash e' gia' stato preso in carico (crash.txt o crash in attesa)
                // non invio una seconda segnalazione.
                if (CrashReporter.HaCrashInAttesa ||
                    File.Exists(AppPaths.Combine(Costanti.NOME_CRASH_TXT)))
                {
                    AppLogger.Info($"🛡 Watchdog: heartbeat vecchio ma crash specifico gia' preso in carico (crash.txt) — nessuna seconda mail");
                    return;
                }

                AppLogger.Warn($"🛡 CRASH SILENZIOSO RILEVATO: heartbeat di {eta.TotalSeconds:F0}s fa, " +
                               $"nessuna chiusura pulita e nessun crash.txt in sospeso — app probabilmente " +
                               $"terminata da Gestione Attivita'/spegnimento forzato durante l'esecuzione");
                var crash = new Exception($"Crash silenzioso rilevato: l'applicazione e' stata terminata " +
                                          $"senza chiusura pulita dopo un ultimo heartbeat alle {ultimoPing:O} " +
                                          $"({eta.TotalSeconds:0}s fa) e senza alcun crash.txt con eccezione " +
                                          $"non gestita. Cause tipiche: Process.Kill da Gestione Attivita' a " +
                                          $"metà scatto, spegnimento forzato " +
                                          $"con tasto corrente, disconnessione rete, o antivirus che interrompe " +
                                          $"il processo.");
                // UltimaAzione is set before Cattura so the report carries this context as the
                // last recorded action.
                CrashReporter.UltimaAzione = "watchdog:crash silenzioso (punto d'avvio successivo)";
                CrashReporter.Cattura(crash, "Avvio applicazione (watchdog)", true);
            }
            catch (Exception ex)
            {
                // Un errore nel check non deve mai bloccare l'avvio.
                try { AppLogger.Silent("RilevaCrashSilenzioso: eccezione durante check heartbeat", ex); } catch { }
            }
        }

        /// <summary>
        /// Scrive subito il primo ping e avvia un Timer che aggiorna il file heartbeat
        /// ogni 30s. Idempotente (una seconda chiamata non avvia un secondo Timer).
        /// </summary>
        public static void Avvia()
        {
            // The exchange makes this idempotent even if Avvia is called concurrently. Only the
            // first caller sees 0 and starts the Timer.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            // The first ping is written synchronously so a kill in the first 30 s still leaves a
            // recent heartbeat for the next start.
            TimerPingHeartbeat(null);                      // ping iniziale SUBITO (sincrono)
            // The Timer runs on the thread pool. The static field keeps it referenced so it is not
            // collected while pinging.
            _heartbeatTimer = new Timer(TimerPingHeartbeat, null,
                                        TimeSpan.FromSeconds(30),
                                        TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Da chiamare in chiusura pulita: ferma il Timer di ping e cancella il file
        /// heartbeat, cosi' il prossimo avvio non lo interpreta come crash silenzioso.
        /// </summary>
        public static void Stoppa()
        {
            try
            {
                // Disposing first stops further scheduled pings from recreating the file after it
                // is deleted below.
                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;
                if (File.Exists(HeartbeatPath)) File.Delete(HeartbeatPath);
            }
            catch (Exception ex) { try { AppLogger.Silent("SilentCrashWatchdog.Stoppa: eccezione", ex); } catch { } }
        }

        /// <summary>
        /// Callback del Timer: scrive sul file heartbeat l'istante UTC corrente come unix-timestamp.
        /// </summary>
        private static void TimerPingHeartbeat(object? _)
        {
            try
            {
                var secondi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The timestamp is whole seconds since the Unix epoch, e.g. "1700000000", which is
                // the format long.TryParse expects on the next start.
                File.WriteAllText(HeartbeatPath, secondi.ToString());
            }
            catch
            {
                // Un ping mancato non e' critico: riprova al ciclo successivo.
            }
        }
    }
}
