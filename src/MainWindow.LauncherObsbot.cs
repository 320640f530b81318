/*
 * Launches the OBSBOT Center app, finds and focuses external windows through Win32 calls, reopens
 * the camera, and waits for Canon photos. Launching tries the given paths first, then searches the
 * Program Files folders, and reports the app as missing on the UI thread if neither works. Camera
 * reopening runs on the UI thread when it finishes. Success clears the pending flag and the
 * watchdog counters, and failure sets _cameraReopenPending so a later check tries again.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Photobooth.Services;
using SD = System.Drawing;

namespace Photobooth;

public partial class MainWindow : Window
{
    #region OBSBOT Center (launcher dedicato Brio)

    /// <summary>
    /// Avvia l'app ufficiale OBSBOT Center: prova prima i percorsi noti, poi cerca l'eseguibile
    /// nelle cartelle di installazione. Se non lo trova lo segnala all'utente.
    /// </summary>
    private void AvviaOBSBOTLauncher(string[] obsbotPaths)
    {
        foreach (var trovato in obsbotPaths)
        {
            // The first path that exists ends the method even if starting it throws, so later
            // paths and the folder search are not tried.
            if (!File.Exists(trovato)) continue;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = trovato, UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(trovato) ?? "" });
                AppLogger.Info($"OBSBOT helper avviato: {trovato}");
                MostraToast("OBSBOT Center avviato", 10000);
            }
            catch (Exception ex) { AppLogger.Warn($"Avvio OBSBOT helper fallito: {ex.Message}"); }
            return;
        }

        foreach (var radice in new[] { @"C:\Program Files", @"C:\Program Files (x86)" })
        {
            if (!Directory.Exists(radice)) continue;
            DirectoryInfo[] cartelle;
            try
            {
                // Only top-level folders whose names start with OBSBOT are searched, and their
                // executables are then listed through all subfolders.
                cartelle = new DirectoryInfo(radice).GetDirectories("OBSBOT*", SearchOption.TopDirectoryOnly);
            }
            catch { continue; }

            foreach (var cartella in cartelle)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(cartella.FullName, "*.exe", SearchOption.AllDirectories);
                }
                catch { continue; }

                // Executables rejected by EseguibileOBSBOT are dropped, and the one with the
                // highest priority is launched.
                var candidati = files.Where(EseguibileOBSBOT).OrderByDescending(PrioritaEseguibileOBSBOT).ToArray();
                if (candidati.Length == 0) continue;
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = candidati[0], UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(candidati[0]) ?? "" });
                    AppLogger.Info($"OBSBOT Center trovato e avviato: {candidati[0]}");
                    MostraToast("OBSBOT Center avviato", 10000);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Avvio OBSBOT Center fallito: {ex.Message}");
                    // A failed start moves on to the next OBSBOT folder rather than giving up.
                    continue;
                }
                return;
            }
        }

        AppLogger.Warn("OBSBOT: helper non trovato — uso gia' avviato da utente/check_obsbot.");
        // SegnalaOBSBOTMancante is run on the UI thread through the Dispatcher.
        Dispatcher.Invoke(SegnalaOBSBOTMancante);
    }

    #endregion

    #region Finestre esterne

    /// <summary>Attende che compaia una finestra il cui titolo contiene <paramref name="titoloKeyword"/>
    /// (controllo ogni 300 ms) e la porta in primo piano.</summary>
    private static async Task PortaInPrimoPianoAsync(string titoloKeyword, int delayMs)
    {
        try
        {
            int atteso = 0;
            // The wait comes before each check, so the first check is at 300 ms. With delayMs 1000
            // there are checks at 300, 600, 900 and 1200 ms, and with zero or less there are none.
            while (atteso < delayMs)
            {
                await Task.Delay(300);
                atteso += 300;
                var hwnd = TrovaFinestra(titoloKeyword);
                if (hwnd != IntPtr.Zero)
                {
                    // Three calls are made in a row to raise the window, restore it and give it
                    // focus.
                    NativeMethods.SwitchToThisWindow(hwnd, true);
                    NativeMethods.ShowWindow(hwnd, 9);
                    NativeMethods.SetForegroundWindow(hwnd);
                    AppLogger.Info($"Finestra \"{titoloKeyword}\" portata in primo piano dopo {atteso} ms.");
                    return;
                }
            }
            AppLogger.Warn($"Finestra \"{titoloKeyword}\" non comparsa entro {delayMs} ms.");
        }
        catch (Exception ex) { AppLogger.Silent("Primo piano finestra esterna", ex); }
    }

    /// <summary>Prima finestra visibile il cui titolo contiene la parola chiave (senza distinguere maiuscole).</summary>
    private static nint TrovaFinestra(string keyword)
    {
        nint found = IntPtr.Zero;
        NativeMethods.EnumWindows((hWnd, _) =>
        {
            // Returning true from the EnumWindows callback continues the enumeration, and
            // returning false stops it at the first match.
            if (!NativeMethods.IsWindowVisible(hWnd)) return true;
            var titolo = new StringBuilder(512);
            // Titles are read into a 512-character buffer, so matching only sees that much of a
            // longer title.
            NativeMethods.GetWindowText(hWnd, titolo, titolo.Capacity);
            var testo = titolo.ToString();
            // Windows with an empty or blank title are skipped, and matching ignores case.
            if (!string.IsNullOrWhiteSpace(testo) && testo.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                found = hWnd;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    #endregion

    #region Camera

    private void ChiudiCameraSuEvento(object? sender, EventArgs e)
    {
        try
        {
            // Any exception from closing is swallowed so the event that triggers this handler
            // cannot fail.
            ChiudiCamera();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The camera-type flags come from the current settings, unlike RiapriCameraAsync, which reuses
    /// the flags of the last opened camera.
    /// </summary>
    private bool ApriCamera(int cameraIdx, (int, int)? risManuale, string camName)
        => _cam.Open(cameraIdx, _useBrioCamera, _usePocket3Camera, _useInsta360Camera, risManuale, camName);

    private void EsitoRiaperturaCamera(bool ok)
    {
        if (ok)
        {
            AvviaAnteprima();
            _cameraReopenPending = false;
            _watchdogFailCount = 0;
            _watchdogFrozenCount = 0;
            // The watchdog state is reset so the new stream is not judged on frames or failures
            // from before the reopen.
            _watchdogLastFrameHash = null;
            AppLogger.Info("Camera riaperta.");
            return;
        }
        _cameraReopenPending = true;
        AppLogger.Warn("Riapertura camera fallita: nuovo tentativo al prossimo controllo.");
    }

    /// <summary>Dopo 800 ms riapre l'ultima camera usata con la risoluzione della sessione.</summary>
    private async Task RiapriCameraAsync((int, int)? risSessione)
    {
        await Task.Delay(800);
        bool ok = false;
        try
        {
            // It reuses the last index and type flags with an empty camera name; an exception
            // counts as a failed open.
            ok = _cam.Open(_cam.LastIndex, _cam.IsBrio, _cam.IsPocket3, _cam.IsInsta360, risSessione, "");
        }
        catch (Exception ex) { AppLogger.Warn($"Riapertura camera: {ex.Message}"); }

        // The result is applied on the UI thread, in the same way as EsitoRiaperturaCamera.
        await Dispatcher.InvokeAsync(() =>
        {
            if (ok)
            {
                AvviaAnteprima();
                _cameraReopenPending = false;
                _watchdogFailCount = 0;
                _watchdogFrozenCount = 0;
                _watchdogLastFrameHash = null;
                AppLogger.Info("Camera riaperta dopo il cambio di risoluzione.");
                return;
            }
            _cameraReopenPending = true;
            AppLogger.Warn($"Camera {_cam.LastIndex} non riaperta: nuovo tentativo al prossimo controllo.");
        });
    }

    #endregion

    #region Canon

    /// <summary>Attende il prossimo file scattato dalla Canon; l'azione restituita chiude l'attesa senza foto.</summary>
    private (Task<string?> Foto, Action Annulla) AttendiFotoCanon()
    {
        var tcs = new TaskCompletionSource<string?>();
        // The handler is declared first so the lambda can refer to itself and unsubscribe.
        Action<string>? handler = null;
        handler = path =>
        {
            // The handler unsubscribes itself on the first photo, so each call waits for exactly
            // one file.
            _canonSdk.PhotoReady -= handler;
            tcs.TrySetResult(path);
        };
        _canonSdk.PhotoReady += handler;
        // Cancelling completes the task with null; because TrySetResult is used, a photo that
        // arrives after cancelling, or a cancel after a photo, is ignored.
        return (tcs.Task, () => tcs.TrySetResult(null));
    }

    #endregion
}
