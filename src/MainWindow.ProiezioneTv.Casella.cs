/*
 * Runs the projection ("proiezione") side of the main window: opening and closing a remote
 * "casella" session, sending photos to it, and keeping the status panel, the option buttons and a
 * scaled TV preview in step with the current state and saved settings. Shared fields such as
 * _proCode, _proPin, _proUrl, _proErrore and _proSchermi hold the session; the UI refresh methods
 * read them, and ChiudiCasellaPro clears them. Logo drags and slider changes save settings, then
 * call PianificaInvioTv, which restarts a 600 ms timer so that rapid edits lead to a single send.
 * Small text files under AppPaths keep a per-code record of entries already sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth
{
public partial class MainWindow
    {
        /// <summary>
        /// Takes the run of 14 to 17 digits between the last underscore and a .png, .jpg or .jpeg
        /// extension, in any letter case. For "x_12345678901234.png" it returns "12345678901234".
        /// Any other name returns "", and callers must handle that. Because the match needs at
        /// least 14 digits, PadLeft never adds zeros here.
        /// </summary>
        private static string Chiave(string file)
        {
            var m = Regex.Match(Path.GetFileName(file), @"_(\d{14,17})\.(png|jpe?g)$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.PadLeft(14, '0') : "";
        }

        /// <summary>
        /// Returns true as soon as a video (.mp4, .mov, .avi or .mkv) named with "videosample_"
        /// plus the key sits in the photo's folder. Without one, a photo still counts outside AI
        /// mode if it was written less than three minutes ago. Any I/O error, including a file with
        /// no folder, gives false.
        /// </summary>
        private bool Completo(string file, string chiave)
        {
            try
            {
                if (Directory.EnumerateFiles(Path.GetDirectoryName(file) ?? "", "*videosample_" + chiave + "*").Any(f =>
                        f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase)))
                    return true;
                return _session.ModoAttuale != SessionState.Modalita.AI &&
                       DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMinutes(3);
            }
            catch { return false; }
        }

        /// <summary>
        /// Sends a photo only if a session code is set and the file name has a guest id in
        /// _proChiavi. The entry is removed first, so a second call for the same name does nothing.
        /// The network call is not awaited and only logs a failure.
        /// </summary>
        private void InviaFotoDalrevel(string file)
        {
            var nome = Path.GetFileName(file);
            if (_proCode == "" || !_proChiavi.TryGetValue(nome, out var guestId)) return;
            _proChiavi.Remove(nome);
            // Increments the sent count. ProUltimaFoto moves forward only when the first 14 key
            // digits parse as yyyyMMddHHmmss and give a later time; an empty key leaves it
            // unchanged.
            Services.EventStore.AggiornaMeta(_proCartella, m =>
            {
                m.ProInviate++;
                var chiave = Chiave(nome);
                if (chiave.Length >= 14 && DateTime.TryParseExact(chiave[..14], "yyyyMMddHHmmss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d) && d > m.ProUltimaFoto)
                    m.ProUltimaFoto = d;
            });
            ProxyLicenzaAsync("pro-media", new Dictionary<string, object?>
            {
                ["license_key"] = _chiaveLicenza, ["code"] = _proCode, ["guest_id"] = guestId
            }, 15).ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully || t.Result == null)
                    AppLogger.Warn("DALREVEL invio non riuscito: " + nome);
            });
        }

        /// <summary>
        /// Stops the timer and turns projection off even when there is no session. Code and folder
        /// are copied before the fields are cleared, so the stored metadata and the close request
        /// still get the old values.
        /// </summary>
        private void ChiudiCasellaPro()
        {
            try { _proTimer?.Stop(); } catch { }
            var code = _proCode;
            var cartella = _proCartella;
            // chiudere l'app conta come chiudere la casella: niente sessioni orfane
            // nella lista delle code.
            if (ProiezioneAttiva)
                ProiezioneAttiva = false;
            if (code == "") return;
            _proCode = _proPin = _proUrl = _proCartella = "";
            if (cartella != "") Services.EventStore.AggiornaMeta(cartella, m =>
            {
                m.ProiezioneCode = ""; m.ProiezionePin = ""; m.ProUrl = null;
            });
            try
            {
                // Blocks the calling thread for up to three seconds waiting for the close request.
                // A timeout or exception is ignored, so closing always finishes and logs.
                ProxyLicenzaAsync("pro-close", new Dictionary<string, object?>
                {
                    ["license_key"] = _chiaveLicenza, ["code"] = code
                }, 3).Wait(TimeSpan.FromSeconds(3));
            }
            catch { }
            AppLogger.Info("DALREVEL casella " + code + " chiusa");
        }

        /// <summary>
        /// Chooses the translated screen-count text: separate keys for 0 and 1, and "pro.schermi_n"
        /// formatted with the count for anything else, for example 3.
        /// </summary>
        private string SchermiProiezione()
        {
            string testo;
            switch (_proSchermi)
            {
                case 0:
                    testo = Traduci("pro.schermi_0");
                    break;
                case 1:
                    testo = Traduci("pro.schermi_1");
                    break;
                default:
                    testo = string.Format(Traduci("pro.schermi_n"), _proSchermi);
                    break;
            }
            return testo;
        }

        // ---------------- proiezione FotoGuest (pro) ----------------

        private void Ape_Link(object s, RoutedEventArgs e)
        {
            // The checkbox is the source of truth here. When it is switched off, the page stays as
            // it is and termination runs unawaited; when it is on, the timer starts and the
            // preview refreshes before the page is shown.
            ProiezioneAttiva = ChkProiezione.IsChecked == true;
            AppLogger.Info("DALREVEL proiezione " + (ProiezioneAttiva ? "on" : "off") + " (interruttore di pagina)");
            AggiornaCartellinoProiezione();
            if (!ProiezioneAttiva)
            {
                _ = _TerminaProiezioneAsync();
                return;
            }
            AvviaTimerProiezione();
            AggiornaAnteprimaTv();
            PageProiezione.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the same page as Ape_Link without changing ProiezioneAttiva or starting anything.
        /// </summary>
        private void Ape_Preview(object s, RoutedEventArgs e)
        {
            AggiornaCartellinoProiezione();
            AggiornaAnteprimaTv();
            PageProiezione.Visibility = Visibility.Visible;
        }

        private void Ape_Close(object s, RoutedEventArgs e)
            => PageProiezione.Visibility = Visibility.Collapsed;

        private void ApriCasellaBrowser(object s, RoutedEventArgs e)
        {
            // Does nothing when there is no session URL. UseShellExecute hands the URL to the
            // system's default handler, and a launch failure is only logged.
            if (_proUrl == "") return;
            ApriSchedeConsentite();
            try
            {
                Process.Start(new ProcessStartInfo { FileName = _proUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("apri casella: " + ex.Message);
            }
        }

        /// <summary>
        /// The null check skips the work while the XAML controls do not exist yet. When projection
        /// is off, the status is reset and all three action buttons are disabled.
        /// </summary>
        private void AggiornaCartellinoProiezione()
        {
            if (PnlProiezioneStato == null) return;
            var attiva = ProiezioneAttiva;
            PnlProiezioneStato.Visibility = attiva ? Visibility.Visible : Visibility.Collapsed;
            AggiornaPulsanteProiezione();
            Sync_Opzioni();
            if (!attiva)
            {
                TxtProiezioneStato.Text = Traduci("pro.stato_spenta");
                TxtProiezioneSchermi.Text = "";
                BtnProiezioneApri.IsEnabled = BtnProiezioneCopia.IsEnabled = BtnProiezioneTermina.IsEnabled = false;
                return;
            }
            string stato;
            // The status follows a priority order: an error message, then "starting" or "offline"
            // while no code exists, then the active text with the sent count and queue size, plus
            // an offline note when the connection is down.
            if (_proErrore != "")
                stato = string.Format(Traduci("pro.errore"), _proErrore);
            else if (_proCode == "")
                stato = _internet.IsOnline ? Traduci("pro.avvio") : Traduci("pro.offline");
            else
                stato = string.Format(Traduci("pro.stato_attiva"), _proInviate.Count, _proInCoda)
                    + (_internet.IsOnline ? "" : " — " + Traduci("pro.offline"));
            TxtProiezioneStato.Text = stato;
            TxtProiezioneSchermi.Text = _proCode != "" ? SchermiProiezione() : "";
            // The PIN is split only when it has exactly 6 characters, so "123456" shows as "123
            // 456"; any other length shows nothing.
            TxtProiezionePin.Text = _proPin.Length == 6 ? _proPin[..3] + " " + _proPin[3..] : "";
            TxtProiezioneLink.Text = _proUrl;
            // The buttons depend on having a real code, not just the switch. A checked switch
            // without a code keeps them disabled and clears the QR image.
            var attivaReale = _proCode != "";
            BtnProiezioneApri.IsEnabled = BtnProiezioneCopia.IsEnabled = BtnProiezioneTermina.IsEnabled = attivaReale;
            if (!attivaReale && ImgProiezioneQr != null)
                ImgProiezioneQr.Source = null;
        }

        /// <summary>
        /// "Pronta" needs both the switch on and a 6-character PIN. Until then the label shows the
        /// error if there is one, otherwise "Avvio…". The QR refresh at the end is started without
        /// awaiting it.
        /// </summary>
        private void AggiornaPulsanteProiezione()
        {
            if (TxtBtnProiezione == null) return;
            var attiva = ProiezioneAttiva;
            TxtBtnProiezione.Text = "SCHERMO DALREVEL";
            ChkProiezione.IsChecked = attiva;
            var pronta = attiva && _proPin.Length == 6;
            TxtBtnProiezioneStato.Text = !attiva ? "Spento"
                : pronta ? SchermiProiezione()
                : _proErrore != "" ? $"Errore: {_proErrore}"
                : "Avvio…";
            TxtProiezioneCodice.Text = pronta ? _proPin[..3] + " " + _proPin[3..] : "";
            PnlProiezioneCodice.Visibility = pronta ? Visibility.Visible : Visibility.Collapsed;
            TxtBtnProiezioneStato.Foreground = (Brush)FindResource(attiva ? "Verde" : "Secondario");
            BrdProiezioneIcona.Background = (Brush)FindResource(attiva ? "Verde" : "RigaBG");
            AggiornaCartellinoSchermi();
            _ = AggiornaQrCartellinoAsync();
        }

        /// <summary>
        /// The screen badge appears only when projection is on and a session code exists. One
        /// colour is used when at least one screen is connected, the amber 255,179,0 when none are.
        /// </summary>
        private void AggiornaCartellinoSchermi()
        {
            if (BrdProiezioneSchermi == null) return;
            var attiva = ProiezioneAttiva && _proCode != "";
            BrdProiezioneSchermi.Visibility = attiva ? Visibility.Visible : Visibility.Collapsed;
            if (!attiva) return;
            var colore = new SolidColorBrush(_proSchermi > 0
                ? Color.FromRgb(167, 123, GracePeriodOre)
                : Color.FromRgb(255, 179, 0));
            IcoProiezioneSchermi.Foreground = colore;
            TxtProiezioneSchermiBadge.Foreground = colore;
            TxtProiezioneSchermiBadge.Text = _proSchermi.ToString();
        }

        /// <summary>
        /// Each option panel's Tag names a setting key. A button is highlighted when its own Tag
        /// equals that setting's stored value, so buttons with no Tag or a different value stay
        /// plain.
        /// </summary>
        private void Sync_Opzioni()
        {
            if (PnlOptNuova == null) return;
            foreach (var g in new Panel[] { PnlOptEffetto, PnlOptNuova, PnlOptSlide, PnlOptModo, PnlOptQuali, PnlOptMarchioOn, PnlOptPrimaDopo, PnlOptVideo, PnlOptRicarica, PnlOptQrDim, PnlOptQrPos })
            {
                var chi = g.Tag as string ?? "";
                // In "Cat" mode the QR size option is shown as "0" (no QR), whatever value is stored.
                var valore = chi == "AG_proRicarica" ? LeggiImpostazione("AG_proModo") == "Cat" ? "0" : LeggiImpostazione(chi)
                    : LeggiImpostazione(chi);
                foreach (var b in g.Children.OfType<Button>())
                {
                    var sel = b.Tag as string == valore;
                    b.Background = (Brush)FindResource(sel ? "Verde" : "RigaBG");
                    b.BorderBrush = (Brush)FindResource(sel ? "Verde" : "Bordo");
                    b.Foreground = sel ? Brushes.White : (Brush)FindResource("FG");
                }
            }
        }

        /// <summary>
        /// Parses with the invariant culture so "7.5" reads the same on any system locale. Empty or
        /// non-numeric text returns the given default.
        /// </summary>
        private static double ParseDouble(string testo, double predefinito)
        {
            if (!double.TryParse(testo, NumberStyles.Float, CultureInfo.InvariantCulture, out var valore))
                return predefinito;
            return valore;
        }

        /// <summary>
        /// Returns the stored logo percentages as "X,Y", for example "100,100", when the brand
        /// setting is anything but "Cat"; otherwise "0".
        /// </summary>
        private string PosizioneLogoPro()
        {
            if (LeggiImpostazione("AG_proMarchio") != "Cat")
                return LeggiImpostazione("AG_proLogoX") + "," + LeggiImpostazione("AG_proLogoY");
            return "0";
        }

        // ---------------- anteprima dello schermo TV ----------------

        private void AggiornaAnteprimaTv()
        {
            // _proTvCaricando is true while the slider is set from the stored value.
            // SldProLogo_ValueChanged checks it, so loading does not trigger a save and another
            // refresh.
            if (CnvProTv == null) return;
            _proTvCaricando = true;
            // The logo size is a percentage of the TV height, 7 by default, kept between 3 and 30.
            var dimLogo = Math.Clamp(ParseDouble(LeggiImpostazione("AG_proLogoDim"), 7), 3, 30);
            SldProLogo.Value = dimLogo;
            _proTvCaricando = false;
            string? foto = null;
            try
            {
                // Uses the newest .jpg in the projection folder. If the folder is missing, empty
                // or unreadable, it falls back to the last photo taken, and with neither the
                // preview image is cleared.
                var cartella = CartellaProiezione();
                if (cartella != "" && Directory.Exists(cartella))
                    foto = new DirectoryInfo(cartella).GetFiles("*.jpg")
                        .OrderByDescending(f => f.LastWriteTime)
                        .FirstOrDefault()?.FullName;
            }
            catch { }
            if (foto == null)
                foto = UltimaFotoScattata();
            var anteprima = foto == null ? null : BitmapHelper.CaricaThumbnail(foto, 700);
            ImgProTvFoto.Source = anteprima;
            ImgProTvSfondo.Source = anteprima;
            ImageSource? logo = ImgLogoPreview?.Source ?? ImgLogoStandbyPreview?.Source ?? ImgLogoAI.Source;
            var marchio = LeggiImpostazione("AG_proMarchio") != "Cat";
            const double margine = 6.640000000000001;
            // With a TV height of 200 and size 7, the logo box is 14 high. Its width follows the
            // bitmap's aspect ratio; when there is no bitmap it is estimated from the name text,
            // using at least three characters.
            var altLogo = ProTvH * dimLogo / 100;
            ImgProTvLogo.Source = logo;
            ImgProTvLogo.Visibility = logo != null ? Visibility.Visible : Visibility.Collapsed;
            TxtProTvNome.Visibility = logo == null ? Visibility.Visible : Visibility.Collapsed;
            TxtProTvNome.Text = _adNome;
            TxtProTvNome.FontSize = Math.Max(6, altLogo * 0.36);
            var largLogo = logo is BitmapSource bmp && bmp.PixelHeight > 0
                ? altLogo * bmp.PixelWidth / bmp.PixelHeight
                : Math.Max(altLogo, TxtProTvNome.FontSize * Math.Max(3, _adNome.Length) * 0.62);
            BrdProTvLogo.Width = largLogo;
            BrdProTvLogo.Height = altLogo;
            BrdProTvLogo.Visibility = marchio ? Visibility.Visible : Visibility.Collapsed;
            // Stored X/Y are percentages, 100 by default, mapped across the free space inside the
            // margin. X=0 puts the logo at the left margin and X=100 against the right margin.
            // Math.Max(0, …) keeps an oversized logo at the margin.
            var x = Math.Clamp(ParseDouble(LeggiImpostazione("AG_proLogoX"), 100), 0, 100) / 100;
            var y = Math.Clamp(ParseDouble(LeggiImpostazione("AG_proLogoY"), 100), 0, 100) / 100;
            Canvas.SetLeft(BrdProTvLogo, margine + x * Math.Max(0, ProTvW - largLogo - 2 * margine));
            Canvas.SetTop(BrdProTvLogo, margine + y * Math.Max(0, ProTvH - altLogo - 2 * margine));
            SldProLogo.IsEnabled = marchio;
            SldProLogo.Opacity = marchio ? 1 : 0.35;
            // In "Ai" mode the QR shows unless its size is "0" (No QR).
            var qr = LeggiImpostazione("AG_proModo") == "Ai" && LeggiImpostazione("AG_proRicarica") != "0";
            double quota;
            // The QR side is a fraction of the TV height: 0.16 for "P", 0.34 for "G", and 0.24 for
            // anything else, "M" included.
            switch (LeggiImpostazione("AG_proRicarica"))
            {
                case "P": quota = 0.16; break;
                case "G": quota = 0.34; break;
                default: quota = 0.24; break;
            }
            var latoQr = ProTvH * quota;
            const double margineQr = 8.3;
            var posQr = LeggiImpostazione("AG_proQrPos");
            BrdProTvQr.Width = BrdProTvQr.Height = latoQr;
            BrdProTvQr.Visibility = qr ? Visibility.Visible : Visibility.Collapsed;
            // "AD" and "BD" put the QR on the right, "BS" and "BD" put it at the bottom. Any other
            // value, including empty, leaves that side at the margin.
            Canvas.SetLeft(BrdProTvQr, posQr == "AD" || posQr == "BD" ? ProTvW - latoQr - margineQr : margineQr);
            Canvas.SetTop(BrdProTvQr, posQr == "BS" || posQr == "BD" ? ProTvH - latoQr - margineQr : margineQr);
            PnlOptQrPos.IsEnabled = qr;
            PnlOptQrPos.Opacity = qr ? 1 : 0.35;
        }

        private void LogoTv_MouseDown(object s, MouseButtonEventArgs e)
        {
            // Records where inside the logo the press happened, so the logo does not jump under
            // the pointer. Mouse capture keeps move and up events coming even when the pointer
            // leaves the logo.
            _proTvPresa = e.GetPosition(BrdProTvLogo);
            BrdProTvLogo.CaptureMouse();
            e.Handled = true;
        }

        private void LogoTv_MouseMove(object s, MouseEventArgs e)
        {
            // Reverses the placement formula in AggiornaAnteprimaTv and must use the same margin.
            // Math.Max(1, …) avoids dividing by zero when the logo fills the free space. Rounded
            // percentages are written to _proPref only; saving waits until release.
            if (_proTvPresa is not { } presa) return;
            var punto = e.GetPosition(CnvProTv);
            const double margine = 6.640000000000001;
            var larg = BrdProTvLogo.Width;
            var alt = BrdProTvLogo.Height;
            var x = Math.Clamp((punto.X - presa.X - margine) / Math.Max(1, ProTvW - larg - 2 * margine), 0, 1);
            var y = Math.Clamp((punto.Y - presa.Y - margine) / Math.Max(1, ProTvH - alt - 2 * margine), 0, 1);
            _proPref["AG_proLogoX"] = Math.Round(x * 100).ToString(CultureInfo.InvariantCulture);
            _proPref["AG_proLogoY"] = Math.Round(y * 100).ToString(CultureInfo.InvariantCulture);
            Canvas.SetLeft(BrdProTvLogo, margine + x * Math.Max(0, ProTvW - larg - 2 * margine));
            Canvas.SetTop(BrdProTvLogo, margine + y * Math.Max(0, ProTvH - alt - 2 * margine));
        }

        private void LogoTv_MouseUp(object s, MouseButtonEventArgs e)
        {
            // Saves the values read back through LeggiImpostazione after the drag, then schedules
            // a single send instead of one per move.
            if (!_proTvPresa.HasValue) return;
            _proTvPresa = null;
            BrdProTvLogo.ReleaseMouseCapture();
            SalvaImpostazione("AG_proLogoX", LeggiImpostazione("AG_proLogoX"));
            SalvaImpostazione("AG_proLogoY", LeggiImpostazione("AG_proLogoY"));
            PianificaInvioTv();
        }

        private void SldProLogo_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips the save and resend while the slider is being loaded or the window is not
            // loaded yet; the value is saved as a whole number.
            if (_proTvCaricando || !IsLoaded) return;
            SalvaImpostazione("AG_proLogoDim", Math.Round(SldProLogo.Value).ToString(CultureInfo.InvariantCulture));
            AggiornaAnteprimaTv();
            PianificaInvioTv();
        }

        /// <summary>
        /// Sets every label and button on the projection page from translation keys; call it again
        /// after a language change.
        /// </summary>
        private void TraduciProiezione()
        {
            LblProiezioneTitolo.Text = Traduci("pro.titolo").ToUpperInvariant();
            LblProiezioneChk.Text = Traduci("pro.chk");
            TxtProSezCollega.Text = Traduci("pro.sez_collega");
            LblProiezioneCasella.Text = Traduci("pro.casella");
            LblProiezionePin.Text = Traduci("pro.pin");
            BtnProiezioneApri.Content = Traduci("pro.apri");
            BtnProiezioneCopia.Content = Traduci("pro.copia");
            BtnProiezioneTermina.Content = Traduci("pro.termina");
            LblProiezioneAvviso.Text = Traduci("pro.avviso");
            TxtProSezFoto.Text = Traduci("pro.sez_foto");
            LblOptModo.Text = Traduci("pro.opt_modo");
            BtnOptModoAi.Content = Traduci("pro.opt_modo_ai");
            BtnOptModoTutte.Content = Traduci("pro.opt_modo_tutte");
            LblOptQuali.Text = Traduci("pro.opt_quali");
            BtnOptQualiTutte.Content = Traduci("pro.opt_quali_tutte");
            BtnOptQualiNuove.Content = Traduci("pro.opt_quali_nuove");
            LblOptVideo.Text = Traduci("pro.opt_video");
            BtnOptVideoSi.Content = Traduci("pro.opt_video_si");
            BtnOptVideoNo.Content = Traduci("pro.opt_video_no");
            TxtProSezTempi.Text = Traduci("pro.sez_tempi");
            LblOptEffetto.Text = Traduci("pro.opt_effetto");
            BtnOptEffDissolvenza.Content = Traduci("pro.eff_dissolvenza");
            BtnOptEffZoom.Content = Traduci("pro.eff_zoom");
            BtnOptEffScorrimento.Content = Traduci("pro.eff_scorrimento");
            LblOptNuova.Text = Traduci("pro.opt_nuova");
            LblOptSlide.Text = Traduci("pro.opt_slide");
            TxtProSezEffetto.Text = Traduci("pro.sez_effetto");
            TxtProSezEffettoDesc.Text = Traduci("pro.sez_effetto_desc");
            TxtPdAffTit.Text = Traduci("pro.pd_aff_tit");
            TxtPdAffDesc.Text = Traduci("pro.pd_aff_desc");
            TxtPdPostoTit.Text = Traduci("pro.pd_posto_tit");
            TxtPdPostoDesc.Text = Traduci("pro.pd_posto_desc");
            LblOptQrPos.Text = Traduci("pro.opt_qr_pos");
            TxtProSezLogo.Text = Traduci("pro.sez_logo");
            TxtProSezLogoDesc.Text = Traduci("pro.sez_logo_desc");
            LblOptMarchio.Text = Traduci("pro.opt_marchio");
            BtnOptMarchioNo.Content = Traduci("no");
            BtnOptMarchioSi.Content = Traduci("si");
            LblProLogoGrandezza.Text = Traduci("pro.logo_grandezza");
            LblOptQr.Text = Traduci("pro.opt_qr");
            BtnOptQrNo.Content = Traduci("pro.qr_no");
            BtnOptQrP.Content = Traduci("pro.qr_p");
            BtnOptQrM.Content = Traduci("pro.qr_m");
            BtnOptQrG.Content = Traduci("pro.qr_g");
            LblOptRicarica.Text = Traduci("pro.opt_ricarica");
            BtnOptRic0.Content = Traduci("pro.ric_0");
            LblOptQrHint.Text = Traduci("pro.opt_qr_hint");
        }

        /// <summary>
        /// The timer is created and its handler attached only once. Restarting it on every call
        /// means the tick fires 600 ms after the last call, so a burst of edits leads to one send.
        /// </summary>
        private void PianificaInvioTv()
        {
            if (_proTvInvio == null)
            {
                _proTvInvio = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                _proTvInvio.Tick += ProTvInvio_Tick;
            }
            _proTvInvio.Stop();
            _proTvInvio.Start();
        }

        // ---------------- registri locali per casella ----------------

        private static string PercorsoRegistro(string prefisso, string codice)
            => AppPaths.Combine(string.Concat(prefisso,
                string.Concat(codice.Select(c => char.IsLetterOrDigit(c) ? c : '_')), ".txt"));

        /// <summary>
        /// Returns the trimmed file text, or null when the file does not exist or cannot be read.
        /// </summary>
        private static string? LeggiRegistro(string codice)
        {
            try
            {
                var percorso = PercorsoRegistro("pro_code_", codice);
                return File.Exists(percorso) ? File.ReadAllText(percorso).Trim() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Trims the lines, drops blank ones and removes duplicates. A missing or unreadable file
        /// gives an empty set, never null.
        /// </summary>
        private static HashSet<string> LeggiElenco(string codice)
        {
            try
            {
                var percorso = PercorsoRegistro("pro_inviate_", codice);
                return File.Exists(percorso)
                    ? File.ReadAllLines(percorso).Select(r => r.Trim()).Where(r => r != "").ToHashSet()
                    : new HashSet<string>();
            }
            catch { return new HashSet<string>(); }
        }

        /// <summary>
        /// Reads, merges and rewrites the whole file, so entries already there are not duplicated.
        /// Line order follows the set and may change, and a write failure is logged quietly.
        /// </summary>
        private static void AggiungiAElenco(string codice, IEnumerable<string> voci)
        {
            try
            {
                var elenco = LeggiElenco(codice);
                elenco.UnionWith(voci);
                File.WriteAllLines(PercorsoRegistro("pro_inviate_", codice), elenco);
            }
            catch (Exception ex) { AppLogger.Silent("registro casella", ex); }
        }
    }
}
