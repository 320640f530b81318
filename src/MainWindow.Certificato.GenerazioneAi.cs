/*
 * Runs one AI certificate generation for the current shot, and starts external programs with a
 * time limit. EseguiGenerazioneAI first checks that a certificate is ready, that the original file
 * exists, that the machine is online, and that trial or credit allowance remains. It then deducts
 * a credit and turns the displayed photo into PNG off-thread. It asks AIProcessor for the texts,
 * composes the certificate on the original shot, writes the file and updates session and per-event
 * state before handing off to the UI. With soloPartyId set, failures are stored in _certUltimoMsg
 * and _certRiprovabile instead of being shown. WRunAsync starts an executable, waits up to 90 s,
 * and returns exit-code success with the error-stream text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Runtime;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using OpenCvSharp;
using Photobooth.Services;
using QRCoder;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Printing;
using System.Runtime.InteropServices.WindowsRuntime;


namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        // -------------------------------------------------------------------------
        // METODI — AI
        // -------------------------------------------------------------------------

        private async Task<bool> EseguiGenerazioneAI(string ts, bool soloPartyId = false)
        {
            // Party iPad: azzera il messaggio residuo di un'eventuale corsa
            // precedente, così un tap a vuoto non mostra mai il motivo vecchio
            _certUltimoMsg = null;
            // The reset happens before the guards, so every early return leaves no stale reason
            // behind.
            _certRiprovabile = false;

            // Party iPad: senza un certificato pronto non si genera nulla
            Certificato? cert = _certificato;
            // A missing or not-ready certificate returns false without any overlay or stored
            // message.
            if (cert == null || !cert.Pronto)
                return false;

            if (!File.Exists(_session.PathOriginale))
            {
                MostraOverlayErrore(Traduci(apa.bgt.aFL()));
                return false;
            }

            // NOGO online: la generazione richiede la rete
            if (!_internet.IsOnline) { MostraOverlayErrore(Traduci(apa.bgt.aFe())); return false; }

            // Trial AI esaurita
            if (_isTrial && _trialAiRemaining <= 0) { MostraTrialEsaurito(); return false; }

            // Trial sessions are limited by _trialAiRemaining above, so only non-trial sessions
            // check credits.
            if (!_isTrial)
            {
                // A negative credit total means it has not been loaded yet; AggiornaCreditiAsync is awaited to fetch
                // it, and if it stays negative the credit check below is skipped.
                if (_creditiTotali < 0) await AggiornaCreditiAsync();
                if (_creditiTotali >= 0 && _creditiTotali < CreditiCostoScheda)
                { MostraCreditiEsauriti(); return false; }
            }

            // The finally block resets _aiInCorso on every path out of the try.
            _aiInCorso = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool aiOk = false;   // true ⇒ finale renderizzato, nessuna telemetria di fallimento
            try
            {
                // An early return here still reaches the finally, which calls
                // ImpostaCreditoPendente(true, ...) because aiOk is still false.
                bool aiOnline = await ScalaCreditoAsync(apa.bgt.Jx()); if (!aiOnline) return false;
                AvviaAttesaAISuOriginale();

                // Any earlier token source is cancelled and disposed before a new one with a 45 s
                // timeout is made. Its token is shared by the conversion, the text request and the
                // composition.
                _aiCts?.Cancel();
                _aiCts?.Dispose();
                _aiCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                var ct = _aiCts.Token;

                // Lavoro CPU-bound off-thread: la foto mostrata si legge qui, sul thread della finestra.
                var fotoMostrata = ImgFinale.Source;
                // Passing ct to Task.Run only stops the conversion from starting if the token is
                // already cancelled; a conversion that has started is not interrupted.
                string? img = await Task.Run(() => imgToPng(fotoMostrata), ct);

                var testi = await AIProcessor.Instance.ScriviTesti(img!, cert, _lingua, _certTitoliRecenti, ct);
                if (testi == null)
                {
                    // If the null result came from cancellation, this throws so the cancellation
                    // handler runs instead of the error-code mapping.
                    ct.ThrowIfCancellationRequested();
                    // Codes that match no branch get the same message as the last explicit branch.
                    string msg = AIProcessor.UltimoErrorCode switch
                    {
                        var c when c == apa.bgt.ahW() || c == apa.bgt.aHe() => Traduci(apa.bgt.aHI()),
                        var c when c == apa.bgt.aHF() => Traduci(apa.bgt.aHi()),
                        var c when c == apa.bgt.HI() => Traduci(apa.bgt.WH()),
                        var c when c == apa.bgt.aHf() => Traduci(apa.bgt.aHJ()),
                        var c when c == apa.bgt.aHH() => Traduci(apa.bgt.agx()),
                        var c when c == apa.bgt.ahw() => Traduci(apa.bgt.ahx()),
                        var c when c == apa.bgt.ahX() => Traduci(apa.bgt.aFr()),
                        _ => Traduci(apa.bgt.aFr())
                    };
                    RegistraTelemetriaAI(apa.bgt.ahY(), apa.bgt.ahy(), false, (int)sw.ElapsedMilliseconds, apa.bgt.ahZ());
                    NascondiElaborazioneAI();
                    if (soloPartyId)
                    {
                        _certUltimoMsg = msg;
                        string? codice = AIProcessor.UltimoErrorCode;
                        // Four error codes make the failure non-retriable; any other code, or no
                        // code, leaves it retriable.
                        _certRiprovabile = !(codice == apa.bgt.HI() || codice == apa.bgt.aHH()
                            || codice == apa.bgt.ahw() || codice == apa.bgt.ahX());
                        return false;
                    }
                    MostraOverlayErrore(msg); NascondiOverlayAI();
                    return false;
                }

                // This is checked again after the texts arrive, so a timeout that has already
                // fired stops the method before composition.
                ct.ThrowIfCancellationRequested();

                // Il certificato si compone sullo scatto originale, con i testi appena scritti e il
                // logo dell'anteprima al suo posto.
                cert.Foto = _session.PathOriginale; cert.Testi = testi;
                // The logo position is stored as [X, Y, Width] of the preview area, without
                // height; when LogoCertificato returns nothing, LogoScatto is null.
                cert.LogoScatto = LogoCertificato(cert) is { } lg ? (PercorsoLogo(cert)!, [lg.area.X, lg.area.Y, lg.area.Width]) : null;
                byte[] composta = await Task.Run(() => cert.Compone(ts), ct);
                // The name joins a prefix, ts, a separator, the current time in a fixed format and
                // a suffix, then resolves to an absolute path.
                string pathOut = Path.GetFullPath(Path.Combine(_session.CartellaOut, apa.bgt.@as() + ts + apa.bgt.sM() + DateTime.Now.ToString(apa.bgt.ar()) + apa.bgt.B()));

                // The write runs synchronously on the window thread.
                Dispatcher.Invoke(() =>
                {
                    File.WriteAllBytes(pathOut, composta);
                });

                // From here on the session and the window point at the new composed file.
                _session.PathFinale = pathOut;
                _pathFinaleBase = pathOut;
                _insetEnabled = false;
                _candidataUsata = true;
                // The title is stored only when the key exists with non-blank text; modalita is
                // also used in the log line even when null.
                if (testi.TryGetValue(apa.bgt.ET(), out string? modalita) && !string.IsNullOrWhiteSpace(modalita))
                    MemorizzaTitoloCertificato(modalita);
                // Contatore effetti per evento
                _ = _effettiEvento.TryGetValue(apa.bgt.ahy(), out int cEv);
                // A missing key reads as 0, so the first effect of an event stores 1; a stored 2
                // becomes 3.
                _effettiEvento[apa.bgt.ahy()] = cEv + 1;
                // A failure to save is ignored, so the in-memory counter can run ahead of the
                // file.
                try { ScriviFileAtomico(EffettiEventoFile, JsonSerializer.Serialize(_effettiEvento)); } catch { }
                _session.EffettiApplicati++;

                AppLogger.Info(apa.bgt.ahz() + sw.ElapsedMilliseconds + apa.bgt.aIA() + modalita + apa.bgt.OH());
                RegistraTelemetriaAI(apa.bgt.ahY(), apa.bgt.ahy(), true, (int)sw.ElapsedMilliseconds, apa.bgt.ahZ());
                // Once this is set, the finally block no longer calls ImpostaCreditoPendente.
                aiOk = true;

                NascondiOverlayAI();

                // Opening screen 4 waits for FotoUscitaVisibile and is marshalled back to the
                // dispatcher, but it is not awaited, so true is returned at once.
                Dispatcher.Invoke(() => { FinalizzaGenerazione(); _ = FotoUscitaVisibile().ContinueWith(_ => Dispatcher.Invoke(ApriContenutoSchermata4)); });

                return true;
            }
            catch (OperationCanceledException)
            {
                // This also covers the 45 s timeout. In party mode _certUltimoMsg stays null,
                // because the reset at the top is the last assignment on this path.
                RegistraTelemetriaAI(apa.bgt.ahY(), apa.bgt.ahy(), false, (int)sw.ElapsedMilliseconds, apa.bgt.ahZ()); NascondiElaborazioneAI(); if (!soloPartyId) NascondiOverlayAI(); return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and reported with one generic translated message,
                // retriable in party mode.
                AppLogger.Error(apa.bgt.aIa(), ex);
                NascondiElaborazioneAI();
                if (soloPartyId)
                {
                    _certUltimoMsg = Traduci(apa.bgt.fa());
                    _certRiprovabile = true;
                    return false;
                }
                MostraOverlayErrore(Traduci(apa.bgt.fa())); NascondiOverlayAI();
                return false;
            }
            finally { if (aiOk == false) ImpostaCreditoPendente(true, apa.bgt.Jx()); _aiInCorso = false; }
        }

        // -------------------------------------------------------------------------
        // METODI — STAMPA
        // -------------------------------------------------------------------------

        private async Task<(bool Ok, string? Err)> WRunAsync(string exe, string[] args)
        {
            // Argomenti via ArgumentList: quoting delegato al framework (percorsi con spazi/accenti)
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardError  = true,
                RedirectStandardOutput = true   // drena stdout
            };
            // Each argument is added on its own so the framework quotes paths with spaces.
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            try
            {
                // A start failure raises an exception, which the catch below turns into (false,
                // message).
                using var p = Process.Start(psi)!;
                // Both streams are read before the wait starts, so the child never blocks on a
                // full pipe.
                Task<string> errTask = p.StandardError.ReadToEndAsync();
                _ = p.StandardOutput.ReadToEndAsync();     // scarta; resta da drenare fino a EOF
                Task exitTask = p.WaitForExitAsync();      // niente WaitForExit sincrono bloccante
                // Watchdog: un processo bloccato viene terminato dopo 90 s
                if (await Task.WhenAny(exitTask, Task.Delay(90_000)) != exitTask)
                {
                    // Errors from Kill are ignored, and a fixed code is returned instead of
                    // stderr.
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return (false, apa.bgt.ahW());
                }
                // Only exit code 0 counts as success; the stderr text is returned whether it
                // succeeded or not.
                bool ok   = p.ExitCode == 0;
                string err =  await errTask;
                return (ok, err);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

    }
}
