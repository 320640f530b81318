/*
 * Drives the capture screen's live-view controls: digital zoom and exposure steps, plus a colour
 * panel with tint, temperature, saturation and contrast sliders, white balance in kelvin, two
 * memory slots and effect preset thumbnails. Values live in AppConfig. Slider and button handlers
 * write them there and push contrast, brightness or white balance to the WinRT device only when
 * that backend is in use and the matching hardware flag or capability holds. Slider changes,
 * resets and memory recalls refresh the labels and call AggiornaColoreWb, which highlights the
 * panel's open button while a colour filter or live effect is active. Slider events do nothing
 * until InitColoreSliders has run, as BtnApriColore_Click does.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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
        // ── Zoom digitale durante live view ──────────────────────────────────────
        private void BtnZoomAvanti_Click(object sender, RoutedEventArgs e)
        {
            // Sony and Canon sources zoom only the preview transform in 0.1 steps, while the WinRT
            // and other backends zoom the device itself and show its own factor.
            if (_session.UsaSonyComeFonte || _session.UsaCanonComeFonte)
                CambiaZoomDigitaleScatto(0.1);
            else if (_useWinRtCamera) { _camWinRt.ZoomAumenta(); if (LblZoomValScatto != null) LblZoomValScatto.Text = $"{_camWinRt.ZoomFactor:0.0}x"; }
            else { _cam.ZoomAumenta(); if (LblZoomValScatto != null) LblZoomValScatto.Text = $"{_cam.ZoomFactor:0.0}x"; }
        }

        private void BtnZoomIndietro_Click(object sender, RoutedEventArgs e)
        {
            if (_session.UsaSonyComeFonte || _session.UsaCanonComeFonte)
                CambiaZoomDigitaleScatto(-0.1);
            else if (_useWinRtCamera) { _camWinRt.ZoomRiduci(); if (LblZoomValScatto != null) LblZoomValScatto.Text = $"{_camWinRt.ZoomFactor:0.0}x"; }
            else { _cam.ZoomRiduci(); if (LblZoomValScatto != null) LblZoomValScatto.Text = $"{_cam.ZoomFactor:0.0}x"; }
        }

        /// <summary>
        /// Scales the preview uniformly within 1.0–3.0; for example, ScaleX 2.95 + 0.1 gives 3.05,
        /// which is clamped to 3.0, and the label shows "3.0x".
        /// </summary>
        private void CambiaZoomDigitaleScatto(double delta)
        {
            if (SchermoVideoZoom == null) return;
            double nuovoScala = SchermoVideoZoom.ScaleX + delta;
            if (nuovoScala < 1.0) nuovoScala = 1.0;
            if (nuovoScala > 3.0) nuovoScala = 3.0;
            SchermoVideoZoom.ScaleX = nuovoScala;
            SchermoVideoZoom.ScaleY = nuovoScala;
            if (LblZoomValScatto != null) LblZoomValScatto.Text = $"{nuovoScala:0.0}x";
        }

        // ── Esposizione digitale durante live view ───────────────────────────────
        private void BtnEspoPiu_Click(object sender, RoutedEventArgs e)
        {
            // Steps by 2 within −50..+50, so 49 becomes 50 rather than 51; the device brightness
            // follows only with hardware exposure on the WinRT backend, otherwise only the stored
            // value changes.
            AppConfig.ColorEsposizione = Math.Min(50, AppConfig.ColorEsposizione + 2);
            if (AppConfig.EsposizioneHardware && _useWinRtCamera) _camWinRt.SetBrightnessNorm(AppConfig.ColorEsposizione);
            AggiornaBarraEspoScatto();
        }

        private void BtnEspoMeno_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.ColorEsposizione = Math.Max(-50, AppConfig.ColorEsposizione - 2);
            if (AppConfig.EsposizioneHardware && _useWinRtCamera) _camWinRt.SetBrightnessNorm(AppConfig.ColorEsposizione);
            AggiornaBarraEspoScatto();
        }

        // ================================================================
        // BARRA EFFETTI + COLORE
        // ================================================================

        private void AggiornaBarraEspoScatto()
        {
            if (LblEspoValScatto == null) return;
            int v = AppConfig.ColorEsposizione;
            // The three-part format gives 4 → "+4", −6 → "-6" and 0 → "0", and a non-zero value
            // switches the text to a highlight brush.
            LblEspoValScatto.Text = v.ToString("+0;-0;0");
            LblEspoValScatto.Foreground = v == 0 ? WpfBrushes.White : new SolidColorBrush(WpfColor.FromRgb(255, 193, 7));
        }

        /// <summary>
        /// Gates ColoreSlider_ValueChanged so slider value changes before initialisation don't
        /// write into AppConfig.
        /// </summary>
        private bool _coloreSlidersInit;

        private void InitColoreSliders()
        {
            if (_coloreSlidersInit) return;
            // The flag is set before the refresh so the slider assignments below already flow
            // through ValueChanged, and it stays set even if the refresh throws, so initialisation
            // is not retried.
            _coloreSlidersInit = true;
            try { RefreshColoreSliders(); }
            catch (Exception ex) { AppLogger.Silent("InitColoreSliders", ex); }
        }

        private void RefreshColoreSliders()
        {
            // Assigning Value raises ValueChanged when the value differs, and WPF coerces it into
            // the slider's Minimum..Maximum, so an out-of-range stored value comes back into
            // AppConfig clamped.
            if (SldColorTint != null) SldColorTint.Value = AppConfig.ColorTint;
            if (SldColorTemp != null) SldColorTemp.Value = AppConfig.ColorTemp;
            if (SldColorSat != null) SldColorSat.Value = AppConfig.ColorSaturazione;
            if (SldColorContr != null) SldColorContr.Value = AppConfig.ColorContrasto;
            AggiornaLabelColore();
            AggiornaColoreWb();
        }

        private void AggiornaLabelColore()
        {
            if (LblColorTint != null) LblColorTint.Text = AppConfig.ColorTint.ToString("+0;-0;0");
            if (LblColorTemp != null) LblColorTemp.Text = AppConfig.ColorTemp.ToString("+0;-0;0");
            if (LblColorSat  != null) LblColorSat.Text  = AppConfig.ColorSaturazione.ToString("+0;-0;0");
            if (LblColorContr != null) LblColorContr.Text = AppConfig.ColorContrasto.ToString("+0;-0;0");
        }

        private void ColoreSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_coloreSlidersInit) return;
            if (sender is not Slider sl) return;
            // Slider values are doubles, so they are rounded to the integer settings; 12.6 is
            // stored as 13.
            int v = (int)Math.Round(e.NewValue);
            switch (sl.Tag as string)
            {
                case "Tint":  AppConfig.ColorTint = v; break;
                case "Temp":  AppConfig.ColorTemp = v; break;
                case "Sat":   AppConfig.ColorSaturazione = v; break;
                case "Contr":
                    AppConfig.ColorContrasto = v;
                    // Only contrast has a hardware counterpart here, sent only with the hardware
                    // contrast option on the WinRT backend.
                    if (AppConfig.ContrastoHardware && _useWinRtCamera) _camWinRt.SetContrastNorm(v);
                    break;
            }
            AggiornaLabelColore();
            AggiornaColoreWb();
        }

        private void ColoreMinus_Click(object sender, RoutedEventArgs e)
        {
            // The Tag has the form "Name:direction", e.g. "Sat:plus" gives +5 and any other
            // direction gives −5; a Tag without exactly one colon is ignored.
            if (sender is not Button b || b.Tag is not string tag) return;
            var parts = tag.Split(':');
            if (parts.Length != 2) return;
            int step = parts[1] == "plus" ? 5 : -5;
            Slider? s = parts[0] switch
            {
                "Tint" => SldColorTint,
                "Temp" => SldColorTemp,
                "Sat"  => SldColorSat,
                "Contr" => SldColorContr,
                _ => null
            };
            if (s == null) return;
            // Moving the slider, not AppConfig, lets ValueChanged store the value, update labels
            // and push hardware contrast; the clamp keeps it inside the slider's range.
            s.Value = Math.Clamp(s.Value + step, s.Minimum, s.Maximum);
        }

        private void BtnColoreReset_Click(object sender, RoutedEventArgs e)
        {
            // Read before WbKelvin is zeroed, because afterwards there is no way to tell whether a
            // manual kelvin value was in force.
            bool wbKelvinMod = AppConfig.WbKelvin > 0;

            AppConfig.ColorTint = 0;
            AppConfig.ColorTemp = 0;
            AppConfig.ColorSaturazione = 0;
            AppConfig.ColorContrasto = 0;
            AppConfig.ColorEsposizione = 0;
            AppConfig.WbKelvin = 0;

            // Auto white balance is sent only when a manual kelvin was set and the device is open
            // and supports WB; otherwise only the stored value is cleared.
            if (_useWinRtCamera && wbKelvinMod && _camWinRt.SupportsWb && _camWinRt.IsOpen)
                _camWinRt.SetWbAuto();

            // Zeroing the sliders goes through ValueChanged, which also sends hardware contrast 0
            // when contrast changes and that option is on.
            RefreshColoreSliders();
            AggiornaWbLabel();
        }

        /// <summary>
        /// Riporta a zero ogni ritocco di colore, rimette il bilanciamento colore su Auto
        /// (anche alla prossima apertura se il dispositivo e' chiuso), azzera contrasto ed
        /// esposizione hardware e torna al preset "Normale".
        /// </summary>
        private void ResetColoreTutto()
        {
            // Captured before the reset for the same reason as in BtnColoreReset_Click: after
            // zeroing, a previous manual kelvin can't be detected.
            bool wbKelvinMod = AppConfig.WbKelvin > 0;

            AppConfig.ResetFiltroColore();
            AppConfig.WbKelvin = 0;

            try
            {
                if (_useWinRtCamera)
                {
                    if (wbKelvinMod)
                    {
                        if (_camWinRt.IsOpen)
                        {
                            if (_camWinRt.SupportsWb) _camWinRt.SetWbAuto();
                        }
                        else
                        {
                            // With the device closed, Auto is queued for the next opening instead
                            // of being lost.
                            _camWinRt.RequestWbAutoOnOpen();
                        }
                    }
                    if (AppConfig.ContrastoHardware) _camWinRt.SetContrastNorm(0);
                    if (AppConfig.EsposizioneHardware) _camWinRt.SetBrightnessNorm(0);
                }

                // Before initialisation the sliders are left alone, but the labels below are still
                // refreshed from AppConfig.
                if (_coloreSlidersInit)
                    RefreshColoreSliders();
                AggiornaLabelColore();
                AggiornaBarraEspoScatto();
                AggiornaWbLabel();

                // Torna al preset "Normale"
                if (BtnEffNone != null)
                    BtnEffNone_Click(BtnEffNone, new RoutedEventArgs());

                // Runs after the preset switch so the open button's highlight reflects the effect
                // being cleared as well; an exception earlier in the block skips it and is only
                // logged.
                AggiornaColoreWb();
            }
            catch (Exception ex)
            {
                AppLogger.Silent("ResetColoreTutto", ex);
            }
        }

        private void BtnColoreMem1_Click(object s, RoutedEventArgs e) => SalvaColoreMem(1);
        private void BtnColoreMem2_Click(object s, RoutedEventArgs e) => SalvaColoreMem(2);

        private void SalvaColoreMem(int slot)
        {
            // Tint, Temp, Sat, Contr, Esp + Wb (tonalita' colore del dispositivo)
            int[] vals = { AppConfig.ColorTint, AppConfig.ColorTemp, AppConfig.ColorSaturazione, AppConfig.ColorContrasto, AppConfig.ColorEsposizione, AppConfig.WbKelvin };
            // Stores six integers in a fixed order; for example, tint 10, temp −5, sat 0, contr
            // 20, exp 4, kelvin 5600 gives "10,-5,0,20,4,5600". Any slot other than 2 goes to
            // memory 1.
            string csv = string.Join(",", vals);
            if (slot == 2) AppConfig.ColorMem2 = csv; else AppConfig.ColorMem1 = csv;
        }

        private void BtnApplicaColoreMem1_Click(object s, RoutedEventArgs e) => ApplicaColoreMem(1);
        private void BtnApplicaColoreMem2_Click(object s, RoutedEventArgs e) => ApplicaColoreMem(2);

        private void ApplicaColoreMem(int slot)
        {
            string? raw = slot == 2 ? AppConfig.ColorMem2 : AppConfig.ColorMem1;
            // A missing memory becomes an empty string, which splits into one field and is
            // rejected by the length check.
            var parts = (raw ?? "").Split(',');
            if (parts.Length < 4) return;

            int I(int i, int def)
            {
                // A field that does not parse as an integer falls back to the given default, so a
                // damaged value resets only that setting to 0.
                return int.TryParse(parts[i], out var v) ? v : def;
            }

            AppConfig.ColorTint = I(0, 0);
            AppConfig.ColorTemp = I(1, 0);
            AppConfig.ColorSaturazione = I(2, 0);
            AppConfig.ColorContrasto = I(3, 0);
            AppConfig.ColorEsposizione = I(4, 0);

            // Wb (tonalita' colore del dispositivo) — assente nelle vecchie memorie da 5 valori: resta invariato
            if (parts.Length >= 6 && int.TryParse(parts[5], out var wb))
            {
                // Negative kelvin values are treated as 0, which means Auto.
                AppConfig.WbKelvin = Math.Max(0, wb);
                // The device is updated only if open with WB support; otherwise the kelvin value
                // is kept in AppConfig only.
                if (_useWinRtCamera && _camWinRt.SupportsWb && _camWinRt.IsOpen)
                {
                    if (AppConfig.WbKelvin > 0) _camWinRt.SetWbKelvin(AppConfig.WbKelvin);
                    else _camWinRt.SetWbAuto();
                }
            }

            // Pushes the recalled values into the sliders, whose ValueChanged handler re-stores
            // them, updates labels and sends hardware contrast.
            RefreshColoreSliders();
            AggiornaWbLabel();
        }

        /// <summary>
        /// The "plus" button moves the kelvin value down by 200 and the "minus" button moves it up.
        /// </summary>
        private void BtnColoreWbPiu_Click(object s, RoutedEventArgs e) => CambiaColoreWb(-1);
        private void BtnColoreWbMeno_Click(object s, RoutedEventArgs e) => CambiaColoreWb(1);

        /// <summary>
        /// Takes 200 K steps within the device range; with range 2800–6500 and a current reading
        /// below 2800, it starts at 4650, so "plus" yields 4450.
        /// </summary>
        private void CambiaColoreWb(int direzione)
        {
            if (!_useWinRtCamera || !_camWinRt.SupportsWb) return;
            var (minW, maxW, _) = _camWinRt.WbRange();
            // An empty or inverted range means manual kelvin can't be set, so nothing changes.
            if (maxW <= minW) return;
            // Passo fisso 200 K
            int corrente = AppConfig.WbKelvin > 0 ? AppConfig.WbKelvin : _camWinRt.WbKelvinCorrente();
            if (corrente < minW) corrente = (minW + maxW) / 2;
            int nuovo = Math.Clamp(corrente + direzione * 200, minW, maxW);
            AppConfig.WbKelvin = nuovo;
            _camWinRt.SetWbKelvin(nuovo);
            AggiornaWbLabel();
        }

        private void BtnColoreWbAuto_Click(object s, RoutedEventArgs e)
        {
            if (!_useWinRtCamera || !_camWinRt.SupportsWb) return;
            _camWinRt.SetWbAuto();
            AppConfig.WbKelvin = 0;
            AggiornaWbLabel();
        }

        private void AggiornaWbLabel()
        {
            // Zero or negative kelvin is shown as "Auto".
            if (LblWbVal != null)
                LblWbVal.Text = AppConfig.WbKelvin <= 0 ? "Auto" : $"{AppConfig.WbKelvin}K";
        }

        // Bilanciamento colore visibile solo se il dispositivo WinRT ha il controllo WB
        private void AggiornaVisibilitaWbColore()
        {
            if (PnlWbColore == null) return;
            // The kelvin panel and the temperature slider panel are mutually exclusive: exactly
            // one is visible.
            bool visibile = _useWinRtCamera && _camWinRt.SupportsWb;
            PnlWbColore.Visibility = visibile ? Visibility.Visible : Visibility.Collapsed;
            // Gradazione colore (Temp): quando il dispositivo ha il selettore colore
            // resta nascosta e si regola dal selettore.
            if (PnlTempColore != null)
                PnlTempColore.Visibility = visibile ? Visibility.Collapsed : Visibility.Visible;
            if (visibile)
                AggiornaWbLabel();
        }

        // Riporta a zero lo slider indicato dal Tag del pulsante
        private void BtnColoreMinus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not string tag) return;
            switch (tag)
            {
                case "Tint": if (SldColorTint != null) SldColorTint.Value = 0; break;
                case "Temp": if (SldColorTemp != null) SldColorTemp.Value = 0; break;
                case "Sat": if (SldColorSat != null) SldColorSat.Value = 0; break;
                case "Contr": if (SldColorContr != null) SldColorContr.Value = 0; break;
            }
        }

        private void BtnApriColore_Click(object sender, RoutedEventArgs e)
        {
            // Order matters: the sliders are loaded and armed before the overlay appears, and
            // thumbnails come from the frame currently on screen.
            InitColoreSliders();
            AggiornaVisibilitaWbColore();
            AggiornaAnteprimeFiltro();
            if (OverlayColore != null) OverlayColore.Visibility = Visibility.Visible;
        }

        private void BtnColoreFatto_Click(object sender, RoutedEventArgs e)
        {
            if (OverlayColore != null) OverlayColore.Visibility = Visibility.Collapsed;
            AggiornaColoreWb();
        }

        // Tocchi sullo scrim al di fuori del contenuto = chiudi; i tocchi all'interno
        // del contenuto sono fermati da OverlayColoreContent_Click (Handled=true)
        private void OverlayColore_Bg_Click(object sender, MouseButtonEventArgs e)
        {
            if (OverlayColore != null) OverlayColore.Visibility = Visibility.Collapsed;
            AggiornaColoreWb();
        }
        /// <summary>
        /// Marking the event handled stops touches on the panel content from reaching the scrim
        /// handler, which would close the overlay.
        /// </summary>
        private void OverlayColoreContent_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

        private void AggiornaColoreWb()
        {
            if (BtnApriColore == null) return;
            // Both backends' effects are checked whichever is in use, so an effect left on either
            // one keeps the button highlighted.
            bool attivo = AppConfig.FiltroColoreAttivo() || _camWinRt.ActiveEffect != LiveEffect.None || _cam.ActiveEffect != LiveEffect.None;
            BtnApriColore.Background = new SolidColorBrush(attivo
                ? WpfColor.FromArgb(0x52, 0xFF, 0x66, 0xCC)
                : WpfColor.FromArgb(0x0D, 0xFF, 0xFF, 0xFF));
            BtnApriColore.BorderBrush = new SolidColorBrush(attivo
                ? WpfColor.FromArgb(0x8C, 0xFF, 0x66, 0xCC)
                : WpfColor.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
            IcoColoreScatto.Foreground = new SolidColorBrush(attivo
                ? WpfColor.FromRgb(0xFF, 0xD6, 0xEF)
                : WpfColor.FromRgb(0xFF, 0x9E, 0xDB));
        }

        // Genera le anteprime dei preset effetto dal frame live corrente
        private void AggiornaAnteprimeFiltro()
        {
            // Thumbnails are built only while the effects panel is visible; with an effect active
            // and thumbnails already present, the existing ones are kept.
            if (PnlEffettiColore.Visibility != Visibility.Visible) return;
            bool filtriAttivi = _cam.ActiveEffect != LiveEffect.None || _camWinRt.ActiveEffect != LiveEffect.None;
            if (filtriAttivi && ImgEffNone.Source != null) return;
            if (SchermoVideo.Source is not BitmapSource bs) return;

            try
            {
                using var mat = OpenCvSharp.WpfExtensions.BitmapSourceConverter.ToMat(bs);
                using var rgb = new OpenCvSharp.Mat();
                // Four-channel frames are converted from BGRA to three-channel BGR; other frames
                // are copied unchanged before resizing.
                if (mat.Channels() == 4)
                    OpenCvSharp.Cv2.CvtColor(mat, rgb, OpenCvSharp.ColorConversionCodes.BGRA2BGR);
                else
                    mat.CopyTo(rgb);

                // Resizes to 160 px wide, keeping the aspect ratio; for example, 1920×1080 becomes
                // 160×90. The Max(1, …) guards avoid a zero width divisor and a zero output
                // height.
                using var piccolo = rgb.Resize(new OpenCvSharp.Size(160, Math.Max(1, 160 * rgb.Rows / Math.Max(1, rgb.Cols))));

                var pairs = new (System.Windows.Controls.Image img, LiveEffect eff)[]
                {
                    (ImgEffNone, LiveEffect.None), (ImgEffBW, LiveEffect.BW),
                    (ImgEffSepia, LiveEffect.Sepia), (ImgEffSoftBW, LiveEffect.SoftBW),
                    (ImgEffHiContrast, LiveEffect.HiContrast), (ImgEffFilmWarm, LiveEffect.FilmWarm),
                    (ImgEffFilmCool, LiveEffect.FilmCool)
                };

                foreach (var (img, eff) in pairs)
                {
                    // Each preset is applied to the same small image, and each result is disposed
                    // after conversion.
                    using var proc = CameraService.ApplyLiveEffect(piccolo, eff);
                    var f = OpenCvSharp.WpfExtensions.BitmapSourceConverter.ToBitmapSource(proc);
                    // Freezing makes the bitmap immutable, so the Image can hold it without
                    // tracking changes.
                    f.Freeze();
                    img.Source = f;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Silent("AnteprimeFiltro", ex);
            }
        }

        // Testi localizzati del pannello Colore
        private void AggiornaTestiPannelloColore()
        {
            if (TxtColoreTitolo != null) TxtColoreTitolo.Text = Traduci("COLORE_TITOLO");
            if (LblColorTintLabel != null) LblColorTintLabel.Text = Traduci("COLORE_TINT");
            if (LblColorTempLabel != null) LblColorTempLabel.Text = Traduci("COLORE_TEMP");
            if (LblColorSatLabel != null) LblColorSatLabel.Text = Traduci("COLORE_SAT");
            if (LblColorContrLabel != null) LblColorContrLabel.Text = Traduci("COLORE_CONTR");
            ImpostaEtichetteEstremi("COLORE_TINT_ESTREMI", LblColorTintSx, LblColorTintDx);
            ImpostaEtichetteEstremi("COLORE_TEMP_ESTREMI", LblColorTempSx, LblColorTempDx);
            ImpostaEtichetteEstremi("COLORE_SAT_ESTREMI", LblColorSatSx, LblColorSatDx);
            ImpostaEtichetteEstremi("COLORE_CONTR_ESTREMI", LblColorContrSx, LblColorContrDx);
            LblWbTitolo.Text = Traduci("COLORE_WB");
            LblRitoccaTitolo.Text = Traduci("COLORE_RITOCCA");
            // The memory label is a format string whose placeholder receives the slot number 1 or
            // 2.
            BtnMemColore1.Content = string.Format(Traduci("COLORE_MEM"), 1);
            BtnMemColore2.Content = string.Format(Traduci("COLORE_MEM"), 2);
            if (BtnColoreReset != null) BtnColoreReset.Content = Traduci("COLORE_RESET");
            if (BtnColoreFatto != null) BtnColoreFatto.Content = Traduci("COLORE_FATTO");
        }
    }
}
