using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using Photobooth.Models;
using Photobooth.Services;
using Printing = System.Drawing.Printing;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfBrushes = System.Windows.Media.Brushes;

namespace Photobooth
{
    public partial class MainWindow
    {
        private void StartCamWatchdog()
        {
            // The timer runs on the dispatcher, so each tick runs on the UI thread alongside the
            // page state it reads.
            _camWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _camWatchdog.Tick += CamWatchdog_Tick;
            _camWatchdog.Start();
        }

        /// <summary>
        /// Watchdog: verifica ogni 5s che la camera sia ancora funzionante.
        /// Segnali di "camera morta":
        ///  1. Backend non piu' aperto/streaming
        ///  2. Nessun frame nuovo da oltre 4 secondi (WinRT)
        ///  3. Frame nero o identico tra tick consecutivi
        /// Dopo 3 fail consecutivi forza CloseAndReopenCamera().
        /// </summary>
        private void CamWatchdog_Tick(object? s, EventArgs e)
        {
            // Salta durante lo scatto o l'elaborazione AI.
            if (_session.IsCapturing || _aiInCorso) return;
            // Salta se non siamo nella pagina Scatto o se la pagina Idle e' visibile.
            if (PageScatto.Visibility != Visibility.Visible) return;
            if (PageIdle.Visibility == Visibility.Visible) return;

            bool backendAperto = _useWinRtCamera ? _camWinRt.IsOpen : _cam.IsOpen;
            if (!backendAperto)
            {
                // Riapertura rimasta pendente con backend chiuso: dopo 3 tick un ricovero profondo.
                if (_cameraReopenPending && !_cameraChiudendo)
                {
                    // This counter advances only while the backend is closed and a reopen is still
                    // pending and not being closed. After 3 ticks (about 15 s) a full recovery is
                    // started.
                    _watchdogRetryTick++;
                    if (_watchdogRetryTick >= 3)
                    {
                        _watchdogRetryTick = 0;
                        AppLogger.Warn("WATCHDOG: backend chiuso, riavvio albero rimasto pendente — ricovero profondo");
                        CloseAndReopenCamera();
                    }
                }
                return;
            }
            // Backend aperto (riapertura eventualmente riuscita): tutto azzerato
            _cameraReopenPending = false;
            _watchdogRetryTick = 0;
            bool streaming = _useWinRtCamera ? _camWinRt.IsStreaming : _cam.IsStreaming;
            if (!_useWinRtCamera && streaming && _cam.StreamInStallo)
            {
                AppLogger.Warn("WATCHDOG: stream non avviato (CanRead=false, isRunning=false) — camera morta");
                streaming = false;
            }

            if (_useWinRtCamera && streaming && _camWinRt.MsDaUltimoFrame > 4000)
            {
                AppLogger.Warn($"WATCHDOG: WinRT nessun frame da {_camWinRt.MsDaUltimoFrame}ms — camera morta");
                streaming = false;
            }

            if (!streaming)
            {
                _watchdogFailCount++;
                _watchdogFrozenCount = 0;
                _watchdogLastFrameHash = null;
                AppLogger.Warn($"WATCHDOG: camera non in streaming (fail {_watchdogFailCount}/3)");
                if (_watchdogFailCount >= 3)
                {
                    // Oltre MaxPackNormali tentativi prosegue solo ogni 3° tick.
                    if (_watchdogFailCount > MaxPackNormali && (_watchdogFailCount % 3) != 0) return;
                    AppLogger.Warn("WATCHDOG: fatale, avvio recupero camera");
                    CloseAndReopenCamera();
                }
                else
                {
                    // The first two failures only try to restore the frame, without closing the
                    // device.
                    ForceImmediateFrameRestore();
                }
                return;
            }

            // Backend dice "streaming" — controlla che il frame sia DIVERSO dall'ultimo tick.
            var frame = _useWinRtCamera ? _camWinRt.UltimoFrame : _cam.UltimoFrame;
            if (frame != null && frame.Length != 0)
            {
                byte hashCorrente = CalcolaHashFrame(frame);

                // A mean luminance below 8 is taken as a black frame. Three such ticks in a row (about 15 s)
                // trigger a restart.
                bool nero = CalcolaLumMedia(frame) < 8;
                bool congelato = _watchdogLastFrameHash != null &&
                                 Math.Abs(hashCorrente - _watchdogLastFrameHash[0]) <= 1;

                if (nero)
                {
                    _watchdogFrozenCount++;
                    AppLogger.Warn($"WATCHDOG: frame quasi-nero (lum=={hashCorrente}), streaming {_watchdogFrozenCount}/3 — avvio recupero");
                    if (_watchdogFrozenCount >= 3)
                    {
                        AppLogger.Warn("WATCHDOG: frame nero (lum==0) per 3 tick consecutivi — camera non invia dati");
                        CloseAndReopenCamera();
                        return;
                    }
                }
                else if (congelato)
                {
                    _watchdogFrozenCount++;
                    if (_watchdogFrozenCount % 2 == 0)
                        AppLogger.Info($"WATCHDOG: frame costante (lum={hashCorrente}) streaming {_watchdogFrozenCount}/24 — update in corso?");
                    if (_watchdogFrozenCount >= 24)
                    {
                        AppLogger.Warn("WATCHDOG: frame identico per 24 tick consecutivi (~120s) — camera non aggiorna il frame cached");
                        CloseAndReopenCamera();
                        return;
                    }
                }
                else
                {
                    _watchdogFrozenCount = 0;
                }
                _watchdogLastFrameHash = new[] { hashCorrente };
            }
            // Reaching this point means the stream is alive, so the not-streaming counter is reset
            // even when no frame was available.
            _watchdogFailCount = 0;
        }

        /// <summary>
        /// Calcola un hash del frame combinando luminanza media e varianza media.
        /// Il passo di campionamento si adatta alla dimensione (~1024 campioni).
        /// </summary>
        private static byte CalcolaHashFrame(byte[] frame)
        {
            if (frame.Length == 0) return 0;
            int passo = Math.Max(1, frame.Length / 1024);
            byte lumMedia = CalcolaLumMedia(frame);

            long varianza = 0;
            // The deviation pass samples every fourth point of the mean pass, about 256 samples.
            int step = passo * 4;
            int nv = 0;
            for (int i = 0; i < frame.Length; i += step)
            {
                varianza += Math.Abs(frame[i] - lumMedia);
                nv++;
            }
            byte varMedia = nv > 0 ? (byte)Math.Min(255, varianza / nv) : (byte)0;

            // The mean is XORed with twice the deviation, keeping only the low byte. The result is
            // a coarse fingerprint, not a true luminance.
            return (byte)(lumMedia ^ (varMedia << 1));
        }

        /// <summary>La luminosita' media del frame, che non deve essere vuoto.</summary>
        private static byte CalcolaLumMedia(byte[] frame)
        {
            // Roughly 1024 evenly spaced bytes are sampled for the mean. Example: 4,000,000 bytes
            // gives a step of 3906.
            int passo = Math.Max(1, frame.Length / 1024);
            long somma = 0;
            int n = 0;
            for (int i = 0; i < frame.Length; i += passo)
            {
                somma += frame[i];
                n++;
            }
            return (byte)(somma / n);
        }

        private void CloseAndReopenCamera()
        {
            if (_useWinRtCamera)
            {
                // Il recupero WinRT e' affidato al guardiano del reattore.
                if (_cameraChiudendo) return;
                _cameraChiudendo = true;
                // The frame handler is detached before recovery so that frames from the failing
                // device are no longer processed.
                _camWinRt.FrameReady -= HandleWinRtFrame;
                _ = Task.Run(RestartWinRtCameraAsync);
                return;
            }
            (int, int)? risSessione = (_cam.LarghezzaConfigurata > 0 && _cam.AltezzaConfigurata > 0)
                ? (_cam.LarghezzaConfigurata, _cam.AltezzaConfigurata)
                : null;
            BloccaFocusPerCattura();
            _cam.Close();
            _ = Task.Run(async () =>
            {
                // The restart waits RestartDelayMs after closing before reopening, giving the
                // device time to be released.
                await Task.Delay(CameraConstants.RestartDelayMs);
                AppLogger.Info("WATCHDOG: riavvio shim");
                await CameraMesheController.RestartForResolutionAsync(risSessione, forceReselect: true, reason: "watchdog");
                ApplicaFocusDopoAbort(path: "posteOpen[watch]");
            });
        }
    }
}
