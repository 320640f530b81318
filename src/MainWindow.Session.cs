/*
 * Handles the choice of a shooting mode. It clears the previous state and waits for any camera
 * pre-open still running, then opens a live source and moves to the shooting page. When the
 * session flags Sony or Canon as the source, that camera is connected and the method returns
 * early. Otherwise the selected device is opened by one of four routes, tried in order: reuse the
 * pre-opened OpenCV camera, reuse the pre-opened WinRT camera, open WinRT fresh, or open OpenCV in
 * the background with a 25-second limit. The shared fields _preOpenCameraTask, _preOpenWinRtTask
 * and their camera names are consumed and cleared along the way, and _useWinRtCamera records
 * whether _camWinRt or _cam feeds the preview afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Photobooth.Services;
using apa;

namespace Photobooth;

// -----------------------------------------------------------------------------
// MainWindow.Session
// Selezione modalitą e apertura della fotocamera per lo scatto.
// -----------------------------------------------------------------------------
public partial class MainWindow : Window
{
    /// <summary>
    /// An async void UI handler: every continuation after an await resumes on the dispatcher
    /// thread, and no caller observes exceptions that escape it.
    /// </summary>
    private async void BtnSelezionaModo_Click(SessionState.Modalita modo)
    {
        ResetStatoGlobale();
        ResetCacheGlobali();
        ChiudiOverlayAperti();

        // Se la pre-apertura in WarmUp č ancora in corso, attendi che finisca.
        bool attesaPreApertura = (_preOpenCameraTask != null && !_preOpenCameraTask.IsCompleted)
                                 || (_preOpenWinRtTask != null && !_preOpenWinRtTask.IsCompleted);
        // Finishing the pre-open tasks here means the IsOpen checks further down see a settled
        // camera. A fault is only logged at this point; the same task is awaited again below,
        // where its exception is rethrown and caught again.
        if (attesaPreApertura)
        {
            AppLogger.Info(bgt.aIB());
            // The overlay is toggled inside an empty catch, so a UI failure cannot interrupt the
            // camera flow.
            try { OverlayRiapriCamera.Visibility = Visibility.Visible; } catch { }
            try
            {
                if (_preOpenCameraTask != null) await _preOpenCameraTask;
                if (_preOpenWinRtTask != null) await _preOpenWinRtTask;
            }
            catch (Exception ex) { AppLogger.Silent(bgt.aIb(), ex); }
            try { OverlayRiapriCamera.Visibility = Visibility.Collapsed; } catch { }
        }
        ResetStatoScatto();

        // In strip mode only the Trad choice continues. Other choices return here, after the
        // resets and the pre-open wait have already run.
        if (_session.IsStripMode && modo != SessionState.Modalita.Trad) return;

        ImpostaModo(modo);

        _session.NomeEvento  = TxtNomeEvento.Text;
        // The output folder is derived from the event name as currently typed, so it is fixed at
        // the moment the mode is chosen.
        _session.CartellaOut = EventStore.AssicuraCartellaEvento(_session.NomeEvento);
        _session.ModelloIA   = bgt.aBy();

        ResetRegolazioni();
        AggiornaUiScatto();
        if (SchermoVideoZoom is not null) { SchermoVideoZoom.ScaleX = 1.0; SchermoVideoZoom.ScaleY = 1.0; }
        if (LblZoomValScatto is not null) LblZoomValScatto.Text = bgt.aIC();
        AvviaTimerSessione();

        // The five-minute credit timer is created only on the first call and reused on later
        // calls. Each call also starts one immediate refresh on the thread pool without awaiting
        // it.
        if (_refreshCreditiTimer == null)
        {
            _refreshCreditiTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _refreshCreditiTimer.Tick += async (_, _) => await AggiornaCreditiAsync();
            _refreshCreditiTimer.Start();
        }
        _ = Task.Run(() => AggiornaCreditiAsync());

        // Detection has a fixed priority because && short-circuits. Once Brio matches,
        // RilevaPocket3 and RilevaInsta360 are never called. For example, with both Brio and
        // Pocket3 attached, only _useBrioCamera is true.
        _useBrioCamera     = RilevaBrio();
        _usePocket3Camera  = !_useBrioCamera && RilevaPocket3();
        _useInsta360Camera = !_useBrioCamera && !_usePocket3Camera && RilevaInsta360();

        PnlInsta360Controls.Visibility   = _useInsta360Camera ? Visibility.Visible : Visibility.Collapsed;
        if (PnlInquadraturaToggle is not null) PnlInquadraturaToggle.Visibility = Visibility.Collapsed;
        if (PnlInquadraturaPad    is not null) PnlInquadraturaPad.Visibility    = Visibility.Collapsed;
        AggiornaControlliCamera();
        AppLogger.Info(bgt.aIc() + _useBrioCamera + bgt.ws() + _usePocket3Camera + bgt.wT() + _useInsta360Camera);

        // Import Sony: usa il video live invece di attendere il file finale.
        if (_session.UsaSonyComeFonte)
        {
            try { OverlayRiapriCamera.Visibility = Visibility.Visible; } catch { }
            bool okRSP;
            // This try/finally has no catch. The overlay is hidden, but an exception from
            // ConnettiLiveViewSonyAsync still leaves the method, so okRSP is read only after a
            // normal return.
            try { okRSP = await ConnettiLiveViewSonyAsync(); }
            finally
            {
                // L'overlay č un'animazione puramente di attesa: va spento in
                // ogni caso (successo, fallimento o eccezione) per non lasciare
                // la pagina di scatto coperta.
                try { OverlayRiapriCamera.Visibility = Visibility.Collapsed; } catch { }
            }
            if (!okRSP)
            {
                // Sony non connessa
                ImpostaStatoCamera(bgt.aID(), bgt.Qs());
                MostraAvviso(Traduci(bgt.aId()));
                return;
            }
            ImpostaStatoCamera(bgt.aIE(), bgt.Qs());
            AppLogger.Info(bgt.aIe() + modo);
            AvviaLiveSony();
            // The strip branch restarts the pose sequence and forces ModoAttuale to Trad. It shows
            // the counter as pose 1 of NumPose and opens PageScatto directly instead of going
            // through VaiAModo. The same block is repeated for Canon and at the end of the method.
            if (_session.IsStripMode)
            {
                _session.ResetPerNuovoScatto();
                ResetPoseStrip();
                _session.ModoAttuale = SessionState.Modalita.Trad;
                TxtStatoPosaLive.Text = string.Format(Traduci(bgt.aE()), 1, _session.NumPose);
                TxtStatoPosaLive.Visibility = Visibility.Visible;
                PreparaLiveStrip(); MostraPagina(PageScatto);
            }
            else { TxtStatoPosaLive.Visibility = Visibility.Collapsed; VaiAModo(modo); }
            return;
        }
        // Import Canon: usa il video live se connessa.
        if (_session.UsaCanonComeFonte)
        {
            try { OverlayRiapriCamera.Visibility = Visibility.Visible; } catch { }
            bool okCanon;
            // Same pattern as Sony: the overlay is always hidden, but no live start call follows,
            // only the status update and navigation.
            try { okCanon = await CanonConnectAsync(); }
            finally
            {
                try { OverlayRiapriCamera.Visibility = Visibility.Collapsed; } catch { }
            }
            if (!okCanon)
            {
                ImpostaStatoCamera(bgt.aID(), bgt.QT());
                MostraAvviso(Traduci(bgt.aIF()));
                return;
            }
            ImpostaStatoCamera(bgt.aIE(), bgt.QT());
            AppLogger.Info(bgt.aIf() + modo);
            if (_session.IsStripMode)
            {
                _session.ResetPerNuovoScatto();
                ResetPoseStrip();
                _session.ModoAttuale = SessionState.Modalita.Trad;
                TxtStatoPosaLive.Text = string.Format(Traduci(bgt.aE()), 1, _session.NumPose);
                TxtStatoPosaLive.Visibility = Visibility.Visible;
                PreparaLiveStrip(); MostraPagina(PageScatto);
            }
            else { TxtStatoPosaLive.Visibility = Visibility.Collapsed; VaiAModo(modo); }
            return;
        }

        // 1. Intercetta selezione (Backend API unificata per WinRT o OpenCV)
        int cameraIdx = CmbFotocamere.SelectedIndex;
        // cameraIdx starts as the combo position. If the item text matches the bgt.CP() pattern
        // and group 1 parses as an int, that number replaces the position, so the value can fall
        // outside the _camereWinRt range. Every later use checks the range before indexing.
        var camSelStr = CmbFotocamere.SelectedItem?.ToString() ?? bgt.J();
        var mSel = System.Text.RegularExpressions.Regex.Match(camSelStr, bgt.CP());
        if (mSel.Success && int.TryParse(mSel.Groups[1].Value, out var parsedSel))
            cameraIdx = parsedSel;
        AppLogger.Info(bgt.aIG() + cameraIdx + bgt.aIg() + camSelStr + bgt.nR());

        // A manual format is taken only when the selected item is a ComboBoxItem whose Tag is a
        // FormatoCamera. In every other case it stays null, meaning the backend chooses.
        FormatoCamera? fmtManuale = null;
        if (CmbRisoluzione.SelectedItem is System.Windows.Controls.ComboBoxItem cbi &&
            cbi.Tag is FormatoCamera fmtScelto)
            fmtManuale = fmtScelto;
        AppLogger.Info(bgt.aIH() + (fmtManuale?.Etichetta ?? bgt.j()));

        // 2. Backend detection
        var livePath = AppConfig.LiveCameraPathPref;
        // With the default preference and an Insta360, a DirectShow match found by device name
        // switches livePath to the bgt.n() value. That value disables useWinRt below and sends the
        // open to OpenCV. The index itself is only logged, and a failed lookup leaves livePath
        // unchanged.
        if (livePath == bgt.j() && _useInsta360Camera)
        {
            // Insta360: deduci il canale DirectShow dal nome del dispositivo.
            var nomeInsta = cameraIdx >= 0 && cameraIdx < _camereWinRt.Count
                ? _camereWinRt[cameraIdx].Nome
                : bgt.J();
            var dshowIdx = string.IsNullOrEmpty(nomeInsta)
                ? -1
                : CameraService.GetOpenCvIndexPerNome(nomeInsta, isDShow: true);
            if (dshowIdx >= 0)
            {
                livePath = bgt.n();
                AppLogger.Info(bgt.aIh() + nomeInsta + bgt.aII() + dshowIdx + bgt.aIi());
            }
            else
            {
                AppLogger.Warn(bgt.aIJ() + nomeInsta + bgt.aIj() + CameraService.DShowDeviceCount + bgt.Yb() + CameraService.MsmfDeviceCount + bgt.aIK());
            }
        }

        // useWinRt is false for Pocket3, for the bgt.n() path, or when cameraIdx is outside the
        // WinRT list.
        bool useWinRt = livePath != bgt.n() && cameraIdx >= 0 && cameraIdx < _camereWinRt.Count
                        && !_usePocket3Camera;
        bool winRtOpened = false;

        // Formato target richiesto (0×0 = lascia decidere).
        string        winRtNome = cameraIdx >= 0 && cameraIdx < _camereWinRt.Count
                                  ? _camereWinRt[cameraIdx].Nome : bgt.J();
        // A size of 0×0 means no manual format was chosen.
        int           reqW      = fmtManuale is null ? 0 : (int)fmtManuale.Larghezza;
        int           reqH      = fmtManuale is null ? 0 : (int)fmtManuale.Altezza;

        // OpenCV reuse requires the OpenCV path and the same device name as the pre-open.
        if (_preOpenCameraTask != null && livePath == bgt.n() && winRtNome == _preOpenCamName)
        {
            // OpenCV era pre-aperta in WarmUp: aspetta che finisca e verifica
            // che il formato sia quello richiesto ed il device sia davvero
            // aperto (LarghezzaConfigurata / IsOpen); altrimenti chiudila.
            bool preOk = false;
            try { preOk = await _preOpenCameraTask; } catch (Exception wEx) {
                AppLogger.Warn(bgt.aIk() + wEx.Message);
            }
            int curW  = _cam.LarghezzaConfigurata;
            int curH  = _cam.AltezzaConfigurata;
            // Because && binds tighter than ||, this reads as (0×0 requested) or (open with
            // matching size). For example, a request for 1920×1080 against a configured 1280×720
            // fails the check, so the camera is closed and reopened by the fallback.
            bool sizeOk = reqW == 0 && reqH == 0 || (_cam.IsOpen && curW == reqW && curH == reqH);
            if (preOk && _cam.IsOpen && sizeOk)
            {
                _useWinRtCamera = false;
                winRtOpened = true;
                AppLogger.Info(bgt.aIL() + curW + bgt.aW() + curH + bgt.aIl());
            }
            else
            {
                AppLogger.Info(bgt.aIM() + preOk + bgt.aIm() + reqW + bgt.aW() + reqH + bgt.aIN() + curW + bgt.aW() + curH + bgt.DY());
                if (_cam.IsOpen) _cam.Close();
            }
            // The task and its name are cleared on both outcomes, so a later mode selection never
            // reuses this pre-open.
            _preOpenCameraTask = null;
            _preOpenCamName    = bgt.J();
        }
        else if (_preOpenCameraTask != null)
        {
            AppLogger.Info(bgt.aIn() + livePath + bgt.aIO() + winRtNome + bgt.aIo() + _preOpenCamName + bgt.aGD());
            // The pre-open was for another path or device. The UI thread blocks for up to 2000 ms
            // waiting on it, any exception is swallowed, and whatever it opened is closed.
            try { _preOpenCameraTask.Wait(2000); } catch { }
            if (_cam.IsOpen) _cam.Close();
            _preOpenCameraTask = null;
            _preOpenCamName    = bgt.J();
        }

        // Stesso schema per la pre-apertura WinRT in WarmUp
        if (!winRtOpened && _preOpenWinRtTask != null && livePath != bgt.n() && winRtNome == _preOpenWinRtCamName)
        {
            // WinRT era gią pre-aperta: riusala se il formato coincide,
            // altrimenti chiudila.
            bool preOkWinRt = false;
            try { preOkWinRt = await _preOpenWinRtTask; } catch (Exception wEx) {
                AppLogger.Warn(bgt.aIP() + wEx.Message);
            }
            bool sizeOkWinRt = fmtManuale == null ||
                (preOkWinRt && _camWinRt.IsOpen && _camWinRt.FormatoCorrente is not null
                 && reqW == (int)_camWinRt.FormatoCorrente.Larghezza
                 && reqH == (int)_camWinRt.FormatoCorrente.Altezza);
            if (preOkWinRt && _camWinRt.IsOpen && sizeOkWinRt &&
                cameraIdx >= 0 && cameraIdx < _camereWinRt.Count)
            {
                // Removing the handler before adding it keeps HandleWinRtFrame subscribed exactly
                // once, even if it was already attached.
                _camWinRt.FrameReady -= HandleWinRtFrame;
                _camWinRt.FrameReady += HandleWinRtFrame;
                _camWinRt.ImpostaBaselineDecimazione(1);
                _useWinRtCamera = true;
                _cameraCorrente = _camereWinRt[cameraIdx];
                winRtOpened = true;
                AppLogger.Info(bgt.aIp() + _camWinRt.FormatoCorrente?.Etichetta + bgt.aIl());
            }
            else
            {
                AppLogger.Info(bgt.aIQ() + preOkWinRt + bgt.aIm() + reqW + bgt.aW() + reqH + bgt.aIN() + _camWinRt.FormatoCorrente?.Etichetta + bgt.DY());
                if (_camWinRt.IsOpen) await _camWinRt.CloseAsync();
            }
            // Cleared on both outcomes, mirroring the OpenCV pre-open handling above.
            _preOpenWinRtTask    = null;
            _preOpenWinRtCamName = bgt.J();
        }
        else if (_preOpenWinRtTask != null)
        {
            AppLogger.Info(bgt.aIq() + livePath + bgt.aIO() + winRtNome + bgt.aIo() + _preOpenWinRtCamName + bgt.aGD());
            try { _preOpenWinRtTask.Wait(2000); } catch { }
            if (_camWinRt.IsOpen) await _camWinRt.CloseAsync();
            _preOpenWinRtTask    = null;
            _preOpenWinRtCamName = bgt.J();
        }

        // A fresh WinRT open. On failure the frame handler is detached and the method falls
        // through to the OpenCV fallback.
        if (!winRtOpened && useWinRt)
        {
            var targetInfo = _camereWinRt[cameraIdx];
            AppLogger.Info(bgt.aIR() + targetInfo.Nome + bgt.aIr() + livePath + bgt.DY());

            _camWinRt.FrameReady -= HandleWinRtFrame;
            _camWinRt.FrameReady += HandleWinRtFrame;
            _camWinRt.ImpostaBaselineDecimazione(1);

            winRtOpened = await _camWinRt.OpenAsync(targetInfo, fmtManuale);
            if (winRtOpened)
            {
                _useWinRtCamera = true;
                _cameraCorrente = targetInfo;
                AppLogger.Info(bgt.aIS() + _camWinRt.FormatoCorrente?.Etichetta);
            }
            else
            {
                _camWinRt.FrameReady -= HandleWinRtFrame;
                AppLogger.Warn(bgt.aIs());
            }
        }
        else if (!winRtOpened && livePath == bgt.n())
        {
            AppLogger.Info(bgt.aIT());
        }

        // 3. FALLBACK (OpenCV se WinRT ancora non va)
        if (!winRtOpened)
        {
            // From here winRtOpened means that any backend opened. _useWinRtCamera is set to false
            // so zoom and preview target _cam.
            _useWinRtCamera = false;
            var risManuale = fmtManuale is null ? ((int,int)?)null : ((int)fmtManuale.Larghezza, (int)fmtManuale.Altezza);
            string camName = cameraIdx >= 0 && cameraIdx < _camereWinRt.Count ? _camereWinRt[cameraIdx].Nome : bgt.J();
            // ApriLive runs on the thread pool so the UI stays responsive. WaitAsync raises
            // TimeoutException after 25 s while the background open keeps running and its result
            // is ignored. Only TimeoutException is caught here.
            try
            {
                // Apertura in background per non congelare la UI.
                winRtOpened = await Task.Run(() => 
                    CameraService.ApriLive(
                        _cam, 
                        _useBrioCamera, 
                        _usePocket3Camera, 
                        _useInsta360Camera, 
                        cameraIdx,
                        delayMs: CameraService.OpenWarmupDelayMs,
                        targetResolution: risManuale, 
                        cameraName: camName
                    )).WaitAsync(TimeSpan.FromSeconds(25)).ConfigureAwait(true);
            }
            catch (TimeoutException)
            {
                AppLogger.Warn(bgt.aIt());
                winRtOpened = false;
            }
            AppLogger.Info(bgt.aIU() + winRtOpened);
        }

        // 4. FINE DEGLI ASCOLTI E FALLIMENTO UI
        UpdateCameraStatusUi();
        if (!winRtOpened)
        {
            // Diagnostica del motivo: distingue "nessuna fotocamera" da
            // "accesso bloccato dalle impostazioni privacy di Windows".
            bool accessDenied = false;
            // If the privacy check itself throws, accessDenied stays false and the generic "not
            // connected" message is shown instead.
            try { accessDenied = await WinRtCameraService.IsCameraAccessDeniedAsync(); }
            catch (Exception dex) { AppLogger.Silent(bgt.aIu(), dex); }

            if (accessDenied)
            {
                AppLogger.Warn(bgt.aIV());
                ImpostaStatoCamera(bgt.aeB(), bgt.J());
                MostraAvviso(Traduci(bgt.aEZ()));
                try
                {
                    // The dialog and the shell launch share one try, so an exception from the
                    // dialog skips the launch. UseShellExecute lets the shell resolve the
                    // bgt.aeE() target.
                    System.Windows.MessageBox.Show(
                        Traduci(bgt.aeD()),
                        Traduci(bgt.aed()),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(bgt.aeE()) { UseShellExecute = true });
                }
                catch (Exception sex) { AppLogger.Silent(bgt.aIv(), sex); }
                return;
            }
            else
            {
                ImpostaStatoCamera(bgt.aID(), CmbFotocamere?.SelectedItem?.ToString() ?? bgt.J());
                MostraAvviso(Traduci(bgt.aIW()));
                return;
            }
        }
        else
        {
            // On success the status shows the selected combo text, or bgt.J() when there is no
            // selection.
            ImpostaStatoCamera(bgt.aIE(), CmbFotocamere?.SelectedItem?.ToString() ?? bgt.J());
        }

        // 5. Ripristino UI e navigazione
        if (LblZoomValScatto is not null) LblZoomValScatto.Text = bgt.aIC();
        // The zoom is reset on the active backend, matching the 1.0 preview scale set earlier.
        if (_useWinRtCamera) _camWinRt.ZoomReset(); else _cam.ZoomReset();
        // Con la camera aperta si sa se il pad dell'inquadratura la muove.
        AggiornaControlliCamera();

        // The hardware contrast and brightness flags can be true only with WinRT, and only when
        // the device reports support for them. When a flag is true, the stored normalized value is
        // pushed to the camera immediately. On OpenCV both flags are false.
        AppConfig.WbKelvin = 0;
        AppConfig.ContrastoHardware = _useWinRtCamera ? _camWinRt.SupportsContrast : false;
        if (AppConfig.ContrastoHardware) _camWinRt.SetContrastNorm(AppConfig.ColorContrasto);
        AppConfig.EsposizioneHardware = _useWinRtCamera ? _camWinRt.SupportsBrightness : false;
        if (AppConfig.EsposizioneHardware) _camWinRt.SetBrightnessNorm(AppConfig.ColorEsposizione);

        // Colour correction and the preview start only after the backend and hardware flags are
        // settled, and the frame overlay is applied after the preview starts.
        ApplicaCorrezioneCromatica();
        AvviaAnteprima();
        ApplicaOverlayCornice();

        // In Strip parti sempre dalla prima posa.
        if (_session.IsStripMode)
        {
            _session.ResetPerNuovoScatto();
            ResetPoseStrip();
            _session.ModoAttuale  = SessionState.Modalita.Trad;
            TxtStatoPosaLive.Text = string.Format(Traduci(bgt.aE()), 1, _session.NumPose);
            TxtStatoPosaLive.Visibility = Visibility.Visible;
            PreparaLiveStrip();
            MostraPagina(PageScatto);
        }
        else
        {
            TxtStatoPosaLive.Visibility = Visibility.Collapsed;
            VaiAModo(modo);
        }
    }
}
