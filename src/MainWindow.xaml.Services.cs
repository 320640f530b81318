/*
 * Runs the shooting page's live preview and the camera-settings overlay of the main window.
 * Preview frames reach the SchermoVideo image in one of three ways: from the WinRT webcam wrapper
 * through its FrameReady event, from the OpenCV streamer in _cam, or from the Sony/Canon SDK
 * services. A per-render counter then turns the frame-arrival flag into an fps badge. Each
 * settings button writes its Tag into AppConfig and then calls AggiornaImpostazioniCamera, which
 * repaints every toggle from AppConfig rather than from the clicked button. While the overlay is
 * open, the resolution combo is moved into it, so opening and closing must come in pairs. The file
 * also sets up the Canon SDK, scores frame sharpness and loads the certificate data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Starts the preview for the pose in _session.PosaCorrente, using that pose's hole as the
        /// crop. The index is clamped to the last hole: with 3 holes and PosaCorrente 5, idx is 2.
        /// With no holes, idx is -1 and crop stays the default empty Rect.
        /// </summary>
        private void AvviaAnteprima()
        {
            // SDK sources have no webcam stream to start. Sony only needs a live-view kick, and
            // Canon frames arrive through CanonSdk_FrameReady.
            if (_session.UsaSonyComeFonte) { _sonySdk?.RequestLiveViewKick(); return; }
            if (_session.UsaCanonComeFonte) { return; } // anteprima Canon via SDK (come Sony)
            int idx = _session.Holes.Count > 0 ? Math.Min(_session.PosaCorrente, _session.Holes.Count - 1) : -1;
            OpenCvSharp.Rect crop = idx >= 0 ? _session.Holes[idx] : default;

            if (_useWinRtCamera)
            {
                if (idx >= 0) _camWinRt.SetCropHint(crop);
                // Removing the handler before adding it keeps repeated calls from attaching
                // HandleWinRtFrame more than once, which would otherwise handle each frame several
                // times.
                _camWinRt.FrameReady -= HandleWinRtFrame;
                _camWinRt.FrameReady += HandleWinRtFrame;
            }
            else
            {
                // The crop is passed even when it is the default, which happens when there are no
                // holes.
                _cam.StartStreaming(crop, false);
            }
        }

        /// <summary>
        /// Counterpart of AvviaAnteprima. On the WinRT path only the frame handler is detached
        /// here.
        /// </summary>
        private void FermaAnteprima()
        {
            if (_useWinRtCamera)
            {
                _camWinRt.FrameReady -= HandleWinRtFrame;
            }
            else
            {
                _cam.StopStreaming();
            }
        }

        /// <summary>
        /// Shows a WinRT frame only while the shooting page is visible, and skips the assignment
        /// when the image already shows this bitmap. The frame is always flagged for the fps
        /// counter, even when it is not shown.
        /// </summary>
        private void HandleWinRtFrame(WriteableBitmap? bmp)
        {
            if (PageScatto.Visibility == Visibility.Visible && SchermoVideo.Source != bmp)
                SchermoVideo.Source = bmp;
            _fpsPending = true;
        }

        /// <summary>
        /// The early return keeps the handler from being added twice to the static
        /// CompositionTarget.Rendering event, or removed when it was never added.
        /// </summary>
        private void ConfiguraContatoreFps(bool abilita)
        {
            if (abilita == _contatoreFpsAttivo) return;
            _contatoreFpsAttivo = abilita;
            if (abilita)
                CompositionTarget.Rendering += CompositionTarget_Rendering;
            else
                CompositionTarget.Rendering -= CompositionTarget_Rendering;
        }

        /// <summary>
        /// Runs on every WPF render pass. It counts at most one webcam frame per pass, so the
        /// figure is the number of frames displayed, capped by the render rate: several frames
        /// arriving between two passes count as one.
        /// </summary>
        private void CompositionTarget_Rendering(object? sender, EventArgs e)
        {
            if (_fpsPending)
            {
                _fpsRenderedCount++;
                _fpsPending = false;
            }
            DateTime ora = DateTime.Now;
            // Publishes once per second. Until a full second has passed since _fpsLastTime, the
            // method only accumulates.
            if ((ora - _fpsLastTime).TotalSeconds < 1d) return;
            int fps = _fpsRenderedCount;
            _fpsRenderedCount = 0;
            _fpsLastTime = ora;
            if (BdrFps != null)
            {
                // The badge shows only on the shooting page and never for Sony or Canon sources,
                // whose frames do not set _fpsPending.
                BdrFps.Visibility = PageScatto.Visibility == Visibility.Visible
                                    && !_session.UsaSonyComeFonte && !_session.UsaCanonComeFonte
                    ? Visibility.Visible : Visibility.Collapsed;
                TxtFps.Text = $"{fps}{DataShooting.SuffissoFps}";
                // Three bands: 30 fps gets the high colour, 20 the medium one and 10 the low one.
                // Exactly 25 and exactly 15 fall into the higher band.
                string colore = fps >= 25 ? DataShooting.ColoreFpsAlto
                              : fps >= 15 ? DataShooting.ColoreFpsMedio
                                          : DataShooting.ColoreFpsBasso;
                TxtFps.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colore));
            }
        }

        /// <summary>
        /// The next pose index equals the number of poses already captured: with 2 done,
        /// PosaCorrente becomes 2 and the label shows 3 of NumPose.
        /// </summary>
        private void PreparaProssimaPosa()
        {
            int fatte = _session.PoseMats.Count;
            _session.PosaCorrente = fatte;
            TxtStatoPosaLive.Text = string.Format(this.T(DataShooting.StatoPosaLiveFmt), fatte + 1, _session.NumPose);
            TxtStatoPosaLive.Visibility = Visibility.Visible;
            AggiornaStatoPose();
            // PosaCorrente must be set before this call, because AvviaAnteprima reads it to choose
            // the crop hole.
            AvviaAnteprima();
            IniziaScatto(PageScatto);
        }

        // Nitidezza: varianza del Laplaciano sulla zona centrale del frame ridotto.
        private static double CalcolaNitidezza(Mat src)
        {
            // Higher results mean more edge energy in the centre, so a sharper frame. Because of
            // the BGR2GRAY conversion, the input is expected to be a 3-channel BGR Mat.
            using var ridotta = new Mat();
            int larghezzaMax = 256;
            if (src.Width > larghezzaMax)
            {
                // Integer arithmetic keeps the aspect ratio: 1920x1080 becomes 256x144. Frames 256
                // pixels wide or narrower are copied as they are.
                int altezza = src.Height * larghezzaMax / src.Width;
                Cv2.Resize(src, ridotta, new OpenCvSharp.Size(larghezzaMax, altezza), 0d, 0d, InterpolationFlags.Area);
            }
            else
            {
                src.CopyTo(ridotta);
            }
            // Takes the central half in each dimension. For 256x144 this gives w=128, h=72 and an
            // offset of x=64, y=36.
            int w = ridotta.Width / 2;
            int h = ridotta.Height / 2;
            int x = (ridotta.Width - w) / 2;
            int y = (ridotta.Height - h) / 2;
            // The Rect constructor makes a view into ridotta rather than a copy, so ridotta must
            // outlive centro. The using order here ensures that.
            using var centro = new Mat(ridotta, new OpenCvSharp.Rect(x, y, w, h));
            using var grigio = new Mat();
            Cv2.CvtColor(centro, grigio, ColorConversionCodes.BGR2GRAY);
            using var laplaciano = new Mat();
            Cv2.Laplacian(grigio, laplaciano, MatType.CV_64F);
            Cv2.MeanStdDev(laplaciano, out _, out var deviazione);
            // The variance is the squared standard deviation of the Laplacian response.
            return deviazione.Val0 * deviazione.Val0;
        }

        /// <summary>
        /// Each burst button's Tag carries its frame count. A non-numeric Tag changes nothing.
        /// </summary>
        private void BtnBurst_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tag) return;
            if (!int.TryParse(tag, out int frames)) return;
            AppConfig.BurstFrames = frames;
            AggiornaPulsantiBurst();
        }

        /// <summary>
        /// Only counts 1, 3 and 5 have buttons. Any other stored value leaves all three off, and
        /// each button may be absent.
        /// </summary>
        private void AggiornaPulsantiBurst()
        {
            int frames = AppConfig.BurstFrames;
            if (BtnBurst1 != null) ImpostaToggle(BtnBurst1, frames == 1);
            if (BtnBurst3 != null) ImpostaToggle(BtnBurst3, frames == 3);
            if (BtnBurst5 != null) ImpostaToggle(BtnBurst5, frames == 5);
        }

        /// <summary>
        /// Paints a button as on or off using colour strings from DataShooting. In the on state the
        /// border reuses the background colour.
        /// </summary>
        private static void ImpostaToggle(Button btn, bool attivo)
        {
            btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                attivo ? DataShooting.ToggleSfondoOn : DataShooting.ToggleSfondoOff));
            btn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                attivo ? DataShooting.ToggleTestoOn : DataShooting.ToggleTestoOff));
            btn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                attivo ? DataShooting.ToggleSfondoOn : DataShooting.ToggleBordoOff));
        }

        /// <summary>
        /// Pushes translated text into every overlay label and button. It runs each time the
        /// overlay opens, so text follows the current language.
        /// </summary>
        private void LocalizzaImpostazioniCamera()
        {
            TxtImpCamTitolo.Text = this.T(DataShooting.ImpCamTitolo);
            TxtImpCamRisLabel.Text = this.T(DataShooting.ImpCamRisLabel);
            TxtImpCamRisDesc.Text = this.T(DataShooting.ImpCamRisDesc);
            TxtImpCamMirrorLabel.Text = this.T(DataShooting.ImpCamMirrorLabel);
            TxtImpCamMirrorDesc.Text = this.T(DataShooting.ImpCamMirrorDesc);
            BtnMirrorOn.Content = this.T(DataShooting.ImpCamMirrorOn);
            BtnMirrorOff.Content = this.T(DataShooting.ImpCamMirrorOff);
            TxtBurstMini.Text = this.T(DataShooting.ImpCamBurstMini);
            TxtImpCamFlashLabel.Text = this.T(DataShooting.ImpCamFlashLabel);
            TxtImpCamFlashDesc.Text = this.T(DataShooting.ImpCamFlashDesc);
            TxtImpCamFlashSpeedLabel.Text = this.T(DataShooting.ImpCamFlashSpeedLabel);
            BtnFlashSpeedAuto.Content = this.T(DataShooting.ImpCamAuto);
            BtnFlashSpeedLento.Content = this.T(DataShooting.ImpCamFlashLento);
            BtnFlashSpeedNormale.Content = this.T(DataShooting.ImpCamFlashNormale);
            BtnFlashSpeedVeloce.Content = this.T(DataShooting.ImpCamFlashVeloce);
            TxtBsDurLabel.Text = this.T(DataShooting.ImpCamBsDurLabel);
            TxtBsDurDesc.Text = this.T(DataShooting.ImpCamBsDurDesc);
            TxtBsDurMini.Text = this.T(DataShooting.ImpCamBsDurMini);
            TxtImpCamSecAvanzate.Text = this.T(DataShooting.ImpCamSecAvanzate);
            TxtImpCamSecAvanzateSub.Text = this.T(DataShooting.ImpCamSecAvanzateSub);
            TxtImpCamPathLabel.Text = this.T(DataShooting.ImpCamPathLabel);
            TxtImpCamBackendLabel.Text = this.T(DataShooting.ImpCamBackendLabel);
            TxtImpCamFmtLabel.Text = this.T(DataShooting.ImpCamFmtLabel);
            TxtImpCamFpsLabel.Text = this.T(DataShooting.ImpCamFpsLabel);
            TxtImpCamVirtLabel.Text = this.T(DataShooting.ImpCamVirtLabel);
            TxtImpCamVirtDesc.Text = this.T(DataShooting.ImpCamVirtDesc);
            TxtImpCamWinSettLabel.Text = this.T(DataShooting.ImpCamWinSettLabel);
            TxtImpCamWinSettDesc.Text = this.T(DataShooting.ImpCamWinSettDesc);
            BtnImpCamWinSettings.Content = this.T(DataShooting.ImpCamWinSettButton);
            BtnImpCamX.ToolTip = this.T(DataShooting.ImpCamChiudiTooltip);
            string on = this.T(DataShooting.ImpCamOn);
            string off = this.T(DataShooting.ImpCamOff);
            string auto = this.T(DataShooting.ImpCamAuto);
            // The shared on, off and auto strings are fetched once and assigned to several
            // buttons. The first button of each option group is the auto choice.
            BtnFlashOn.Content = BtnVirtOn.Content = on;
            BtnFlashOff.Content = BtnVirtOff.Content = off;
            BtnFps1.Content = BtnPath1.Content = BtnBackend1.Content = BtnFmt1.Content = auto;
            if (TxtInquadraLabel != null)
                TxtInquadraLabel.Text = this.T(DataShooting.ImpCamInquadraLabel);
            if (TxtInquadraPadTitolo != null)
                TxtInquadraPadTitolo.Text = this.T(DataShooting.ImpCamInquadraPadTitolo);
            LocalizzaPadInquadratura();
        }

        private void BtnImpostazioniCamera_Click(object sender, RoutedEventArgs e)
        {
            // La combo risoluzione viene spostata dentro l'overlay finché resta aperto.
            if (CmbRisoluzione.Parent is Panel parent)
            {
                // The original parent and child index are saved so ChiudiImpostazioniCamera can
                // put the combo back in the same place.
                _cmbRisOriginalParent = parent;
                _cmbRisOriginalIndex = parent.Children.IndexOf(CmbRisoluzione);
                parent.Children.Remove(CmbRisoluzione);
                CmbRisoluzione.Visibility = Visibility.Visible;
                CmbRisoluzione.Height = 51d;
                CmbRisoluzione.LayoutTransform = new ScaleTransform(1.45, 1.45);
                BdrCmbRisHost.Child = CmbRisoluzione;
                // Refreshes the combo's content after it has been moved into the overlay host.
                AggiornaComboRisoluzione();
            }
            LocalizzaImpostazioniCamera();
            AggiornaImpostazioniCamera();
            OverlayImpostazioniCamera.Visibility = Visibility.Visible;
        }

        private void BtnChiudiImpCam_Click(object sender, RoutedEventArgs e)
        {
            ChiudiImpostazioniCamera();
        }

        /// <summary>
        /// Restores the combo only if it is still hosted in the overlay, so calling this twice is
        /// harmless.
        /// </summary>
        private void ChiudiImpostazioniCamera()
        {
            if (CmbRisoluzione != null && BdrCmbRisHost?.Child == CmbRisoluzione)
            {
                BdrCmbRisHost.Child = null;
                if (_cmbRisOriginalParent != null && _cmbRisOriginalIndex >= 0)
                {
                    // Clamped in case the parent lost children in the meantime: a saved index of 4
                    // with 3 children inserts at 3, the end.
                    int posizione = Math.Min(_cmbRisOriginalIndex, _cmbRisOriginalParent.Children.Count);
                    _cmbRisOriginalParent.Children.Insert(posizione, CmbRisoluzione);
                }
                // The combo was forced visible while in the overlay, so it is collapsed again on
                // its original panel.
                CmbRisoluzione.Visibility = Visibility.Collapsed;
            }
            OverlayImpostazioniCamera.Visibility = Visibility.Collapsed;
        }

        private void PannelloImpCam_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks mouse-downs inside the settings panel as handled, so they do not bubble up to
            // ancestor elements such as the overlay.
            e.Handled = true;
        }

        private void BtnFps_Click(object sender, RoutedEventArgs e)
        {
            // Like the other setting buttons, this stores the Tag unchanged. The repaint below
            // then reflects whatever AppConfig now holds.
            if (sender is Button btn && btn.Tag is string tag)
                AppConfig.LiveFpsPref = tag;
            AggiornaImpostazioniCamera();
        }

        private void BtnBackend_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
                AppConfig.LiveBackendPref = tag;
            AggiornaImpostazioniCamera();
        }

        private void BtnFmt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
                AppConfig.LiveFourCcPref = tag;
            // Together with the new FourCC preference, any subtype forced on the WinRT wrapper is
            // cleared.
            _camWinRt.SottotipoForzato = null;
            AggiornaImpostazioniCamera();
        }

        private void BtnPath_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
                AppConfig.LiveCameraPathPref = tag;
            // A path change is recorded with its reason before the live camera is restarted. The
            // toggles are repainted afterwards.
            AnnotaCambioCamera(DataShooting.MotivoCambioPercorso);
            RiavviaCameraLive();
            AggiornaImpostazioniCamera();
        }

        private void BtnMirror_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                AppConfig.MirrorLive = tag == DataShooting.TagOn;
                ApplicaMirror();
            }
            AggiornaImpostazioniCamera();
        }

        /// <summary>
        /// Failures opening the Windows settings are logged and shown as a notice, so the overlay
        /// does not throw.
        /// </summary>
        private void BtnImpCamWinSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApriImpostazioniWindows_Click(sender, e);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(DataShooting.ErrImpostazioniWindowsLog + ex.Message);
                MostraAvviso(this.T(DataShooting.ErrImpostazioniWindows), null);
            }
        }

        private void BtnFlash_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tag) return;
            AppConfig.FlashScreenAbilitato = tag == DataShooting.TagOn;
            AggiornaImpostazioniCamera();
        }

        private void BtnFlashSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tag) return;
            AppConfig.FlashSpeed = tag;
            AggiornaImpostazioniCamera();
        }

        private void BtnBsDur_Click(object sender, RoutedEventArgs e)
        {
            // The duration Tag must parse as milliseconds. Otherwise nothing is stored.
            if (sender is not Button btn || btn.Tag is not string tag || !int.TryParse(tag, out int durataMs)) return;
            AppConfig.BestShotDurataMs = durataMs;
            AggiornaImpostazioniCamera();
        }

        private void BtnVirt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string tag) return;
            bool mostra = tag == DataShooting.TagOn;
            // When the value has not changed, the method only repaints; it skips recording a
            // change and reloading the camera list.
            if (AppConfig.MostraVirtualCameras == mostra)
            {
                AggiornaImpostazioniCamera();
                return;
            }
            AppConfig.MostraVirtualCameras = mostra;
            AggiornaImpostazioniCamera();
            AnnotaCambioCamera(DataShooting.MotivoCambioVirtuali);
            RicaricaElencoCamere();
        }

        private void ApplicaMirror()
        {
            if (SchermoVideoFlip == null) return;
            // Mirroring is a horizontal flip, ScaleX -1, on the preview's transform. The frames
            // themselves are not changed.
            SchermoVideoFlip.ScaleX = AppConfig.MirrorLive ? -1 : 1;
        }

        /// <summary>
        /// Repaints every overlay toggle from AppConfig and the current session. Each group has one
        /// button lit for the stored value.
        /// </summary>
        private void AggiornaImpostazioniCamera()
        {
            string fps = AppConfig.LiveFpsPref;
            ImpostaToggle(BtnFps1, fps == DataShooting.OpzioneAuto);
            ImpostaToggle(BtnFps2, fps == DataShooting.OpzioneFps2);
            ImpostaToggle(BtnFps3, fps == DataShooting.OpzioneFps3);
            string backend = AppConfig.LiveBackendPref;
            ImpostaToggle(BtnBackend1, backend == DataShooting.OpzioneAuto);
            ImpostaToggle(BtnBackend2, backend == DataShooting.OpzioneBackend2);
            ImpostaToggle(BtnBackend3, backend == DataShooting.OpzioneBackend3);
            string fourCc = AppConfig.LiveFourCcPref;
            ImpostaToggle(BtnFmt1, fourCc == DataShooting.OpzioneAuto);
            ImpostaToggle(BtnFmt2, fourCc == DataShooting.OpzioneFmt2);
            ImpostaToggle(BtnFmt3, fourCc == DataShooting.OpzioneFmt3);
            string percorso = AppConfig.LiveCameraPathPref;
            ImpostaToggle(BtnPath1, percorso == DataShooting.OpzioneAuto);
            ImpostaToggle(BtnPath2, percorso == DataShooting.OpzionePath2);
            ImpostaToggle(BtnPath3, percorso == DataShooting.OpzionePath3);
            // When the path preference is OpzionePath2, the backend and format rows are disabled
            // and dimmed to 0.35 opacity.
            bool backendLibero = percorso != DataShooting.OpzionePath2;
            RowImpCamBackend.IsEnabled = RowImpCamFmt.IsEnabled = backendLibero;
            RowImpCamBackend.Opacity = RowImpCamFmt.Opacity = backendLibero ? 1d : 0.35;

            bool mirror = AppConfig.MirrorLive;
            ImpostaToggle(BtnMirrorOff, !mirror);
            ImpostaToggle(BtnMirrorOn, mirror);
            bool virtuali = AppConfig.MostraVirtualCameras;
            ImpostaToggle(BtnVirtOff, !virtuali);
            ImpostaToggle(BtnVirtOn, virtuali);
            bool flash = AppConfig.FlashScreenAbilitato;
            ImpostaToggle(BtnFlashOff, !flash);
            ImpostaToggle(BtnFlashOn, flash);
            string velocita = AppConfig.FlashSpeed;
            ImpostaToggle(BtnFlashSpeedAuto, velocita == DataShooting.OpzioneAuto);
            ImpostaToggle(BtnFlashSpeedLento, velocita == DataShooting.OpzioneFlashLento);
            ImpostaToggle(BtnFlashSpeedNormale, velocita == DataShooting.OpzioneFlashNormale);
            ImpostaToggle(BtnFlashSpeedVeloce, velocita == DataShooting.OpzioneFlashVeloce);
            // The flash speed options are usable only while screen flash is on.
            PnlFlashAttesa.IsEnabled = flash;
            PnlFlashAttesa.Opacity = flash ? 1d : 0.35;
            int durataMs = AppConfig.BestShotDurataMs;
            // Only 1000, 1500 and 2000 ms have buttons. Any other duration leaves all three off.
            ImpostaToggle(BtnBsDur1, durataMs == 1000);
            ImpostaToggle(BtnBsDur15, durataMs == 1500);
            ImpostaToggle(BtnBsDur2, durataMs == 2000);
            AggiornaPulsantiBurst();

            // Con fotocamera via SDK le sezioni della webcam non si applicano.
            bool fonteSdk = _session.UsaSonyComeFonte || _session.UsaCanonComeFonte;
            CamTesRis.IsEnabled = CamTesBurst.IsEnabled = CamTesFlash.IsEnabled
                = CamTesTecnico.IsEnabled = CamTesColori.IsEnabled = !fonteSdk;

            int idx = IndiceCameraSelezionata();
            string nome;
            // When the selected index is outside _camereWinRt, the name comes from the combo's
            // item text with DataShooting.PatternNomeCamera removed.
            if (idx < 0 || idx >= _camereWinRt.Count)
            {
                string grezzo = CmbFotocamere?.SelectedItem?.ToString() ?? DataShooting.TestoNeutro;
                nome = Regex.Replace(grezzo, DataShooting.PatternNomeCamera, DataShooting.TestoNeutro).Trim();
            }
            else
            {
                nome = _camereWinRt[idx].Nome;
            }
            // A blank name produces no prefix, so only the source label is shown.
            string prefisso = !string.IsNullOrWhiteSpace(nome)
                ? nome + DataShooting.SeparatoreNomeCamera
                : DataShooting.TestoNeutro;
            TxtImpCamCameraNome.Text = prefisso + this.T(fonteSdk ? DataShooting.ImpCamFonteSdk : DataShooting.ImpCamFonteWebcam);
        }

        /// <summary>
        /// Every Canon error is logged. The user notice is suppressed while _canonConnecting is
        /// set.
        /// </summary>
        private void CanonSdk_Errore(string messaggio)
        {
            AppLogger.Warn(DataShooting.PrefissoErroreCanon + messaggio);
            if (_canonConnecting) return;
            MostraAvviso(messaggio, null);
        }

        /// <summary>
        /// Creates the Canon service once and subscribes its four events. Later calls return early,
        /// so the handlers are never attached twice.
        /// </summary>
        private void InizializzaCanonSdk()
        {
            if (_canonSdk != null) return;
            _canonSdk = new CanonSdkService(Dispatcher);
            _canonSdk.FrameReady += CanonSdk_FrameReady;
            _canonSdk.ExposureChanged += CanonSdk_ExposureChanged;
            _canonSdk.Errore += CanonSdk_Errore;
            _canonSdk.PhotoReady += CanonSdk_PhotoReady;
        }

        private void CanonSdk_PhotoReady(string path)
        {
            // Canon photos are handled only when Canon is the source, the shooting page is visible
            // and no capture is running. They go through the same routine used for Sony shots.
            if (!_session.UsaCanonComeFonte) return;
            bool paginaVisibile = PageScatto?.Visibility == Visibility.Visible;
            if (paginaVisibile && !_session.IsCapturing)
                AggiungiScattoFisicoSony(path, false);
        }

        private void CanonSdk_FrameReady(BitmapSource frame)
        {
            if (PageScatto.Visibility != Visibility.Visible) return;
            if (!_session.UsaCanonComeFonte) return;
            // The unrotated frame is kept in _ultimoFrameLive. The rotation below affects only
            // what is displayed.
            _ultimoFrameLive = frame;
            int gradi = _session.RotazioneScattoGradi;
            if (gradi != 0)
            {
                var ruotato = new TransformedBitmap(frame, new RotateTransform(gradi));
                // Freezing makes the transformed bitmap immutable before it becomes the image
                // source.
                ruotato.Freeze();
                frame = ruotato;
            }
            if (SchermoVideo.Source != frame)
                SchermoVideo.Source = frame;
        }

        private void CanonSdk_ExposureChanged(CanonSdkService.CanonExposure esposizione)
        {
            // Each exposure field is written only if its text block exists.
            if (TxtExpoIso != null) TxtExpoIso.Text = esposizione.Iso;
            if (TxtExpoShutter != null) TxtExpoShutter.Text = esposizione.Shutter;
            if (TxtExpoAperture != null) TxtExpoAperture.Text = esposizione.Aperture;
            if (TxtExpoEv != null) TxtExpoEv.Text = esposizione.Ev;
            if (TxtExpoWb != null) TxtExpoWb.Text = esposizione.Wb;
        }

        /// <summary>
        /// Stopping the Canon live view is a no-op without a service. Errors are logged silently,
        /// not shown.
        /// </summary>
        private void FermaLiveViewCanon()
        {
            if (_canonSdk == null) return;
            try
            {
                _canonSdk.StopLiveView();
            }
            catch (Exception ex) { AppLogger.Silent(DataShooting.LogStopLiveViewCanon, ex); }
        }

        private void CaricaCertificato()
        {
            _certificato = Certificato.Carica();
            var cert = _certificato;
            // Only a certificate that has a party graphic but no name colour is prepared and
            // restyled. Both values are compared against DataShooting.TestoNeutro.
            if (cert != null && cert.FestaGrafica != DataShooting.TestoNeutro && cert.ColoreNome == DataShooting.TestoNeutro)
            {
                PreparaCertificato(cert);
                if (cert.AdattaAlleFrasi)
                    cert.StileDaGrafica();
                // The certificate is saved only if the preparation produced a text area or a name
                // colour.
                if (cert.AreaScritte != null || cert.ColoreNome != DataShooting.TestoNeutro)
                    cert.Salva();
            }
            CaricaTitoliRecentiCert();
            CaricaFrasiRecentiCert();
            AggiornaUiCertificato();
        }

        /// <summary>
        /// The list is cleared first, then refilled with at most the last 60 non-blank lines of the
        /// file. A missing file leaves it empty, and a read error is logged silently, possibly
        /// leaving the list empty.
        /// </summary>
        private void CaricaTitoliRecentiCert()
        {
            try
            {
                _certTitoliRecenti.Clear();
                if (File.Exists(TitoliRecentiCertFile))
                {
                    _certTitoliRecenti.AddRange(File.ReadAllLines(TitoliRecentiCertFile)
                        .Where(riga => !string.IsNullOrWhiteSpace(riga))
                        .TakeLast(60));
                }
            }
            catch (Exception ex) { AppLogger.Silent(DataShooting.LogTitoliRecentiCert, ex); }
        }
    }
}
