/*
 * Handles touch gestures on the effects grid and the pack selector, and drives the
 * transformation-video preview shown over the final photo. The touch handlers keep per-gesture
 * flags that are set on down, updated on move and cleared on up, so a horizontal swipe pages the
 * favourites and any drag stops the touch from acting as a tap. The video methods share
 * _ultimoVideoLocale, _ultimoVideoUrlR2 and the MediaVideoTrasformazione player.
 * RipristinaVideoEsistente finds a saved video and loads it hidden,
 * MostraVideoTrasformazioneDopoFinale plays it, AlternaFotoVideo toggles it and AzzeraStatoVideo
 * clears it. InserisciUrlVideoNelQr adds the video URL to the photo's QR link as a v= parameter,
 * and DisegnaEtichetta stamps a shaded text label onto an OpenCV frame.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow
{
    private void AIEffettiGrid_PreviewTouchDown(object s, System.Windows.Input.TouchEventArgs e)
    {
        // Records where each touch starts and clears both flags, so the move and up handlers
        // measure each gesture from a clean state.
        _effettiTouchStart = e.GetTouchPoint(AIEffettiGrid).Position;
        _effettiTouchSwiped = false;
        _effettiTouchMoved = false;
    }

    private void AIEffettiGrid_PreviewTouchMove(object s, System.Windows.Input.TouchEventArgs e)
    {
        // Once a swipe has fired, the rest of the same drag is swallowed, so one gesture turns
        // only one page.
        if (_effettiTouchSwiped) { e.Handled = true; return; }
        var p = e.GetTouchPoint(AIEffettiGrid).Position;
        double dx = p.X - _effettiTouchStart.X;
        double dy = Math.Abs(p.Y - _effettiTouchStart.Y);
        // Dopo un tap la lista scorrevole riceve l'evento: se il movimento
        // supera la soglia è uno scroll, non più un candidato tap.
        if (!_effettiTouchMoved && (Math.Abs(dx) > EffettiTapTolleranza || dy > EffettiTapTolleranza))
            _effettiTouchMoved = true;
        // A swipe needs horizontal travel beyond EffettiSwipeMinX that also exceeds the vertical
        // travel times EffettiSwipeRatio, so a mostly vertical drag stays a list scroll.
        if (Math.Abs(dx) > EffettiSwipeMinX && Math.Abs(dx) > dy * EffettiSwipeRatio)
        {
            _effettiTouchSwiped = true;
            // Dragging left (dx negative) runs the right-arrow handler to show the next page, and
            // dragging right runs the left-arrow handler.
            if (dx < 0) Preferiti_FrecciaDx_Click(s, new RoutedEventArgs()); else Preferiti_FrecciaSx_Click(s, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void AIEffettiGrid_PreviewTouchUp(object s, System.Windows.Input.TouchEventArgs e)
    {
        // Il tocco appartiene a uno swipe o a uno scroll della lista: non è
        // un tap e non deve scegliere nessun effetto.
        if (_effettiTouchSwiped || _effettiTouchMoved) e.Handled = true;
        // The flags are reset on every touch up, whether or not the event was handled, so the next
        // touch starts clean.
        _effettiTouchSwiped = false;
        _effettiTouchMoved = false;
    }

    private void PackSelectorScroll_PreviewTouchDown(object s, System.Windows.Input.TouchEventArgs e)
    {
        _packTouchStartX = e.GetTouchPoint(PackSelectorScroll).Position.X;
        _packTouchLastX = _packTouchStartX;
        _packTouchScrolling = false;
    }

    private void PackSelectorScroll_PreviewTouchMove(object s, System.Windows.Input.TouchEventArgs e)
    {
        var p = e.GetTouchPoint(PackSelectorScroll).Position;
        // Movement of 8 px or less counts as a tap, so the touch still passes through and can
        // select the pack under the finger.
        if (!_packTouchScrolling && Math.Abs(p.X - _packTouchStartX) > 8)
            _packTouchScrolling = true;
        if (_packTouchScrolling)
        {
            // The offset moves opposite to the finger so the content follows it: a finger moving
            // 20 px right lowers HorizontalOffset by 20.
            PackSelectorScroll.ScrollToHorizontalOffset(PackSelectorScroll.HorizontalOffset - (p.X - _packTouchLastX));
            e.Handled = true;
        }
        // The last X is updated on every move, even before scrolling starts, so the first scroll
        // step uses only the travel since the previous event and not the whole 8 px dead zone.
        _packTouchLastX = p.X;
    }

    private void PackSelectorScroll_PreviewTouchUp(object s, System.Windows.Input.TouchEventArgs e)
    {
        // The up event is swallowed only after a drag, so that scrolling does not also select a
        // pack.
        if (_packTouchScrolling) e.Handled = true;
        _packTouchScrolling = false;
    }

    /// <summary>
    /// Counts the .jpg files in the MovieMaker folder next to the final photo whose names contain
    /// the original's base name without "raw_", e.g. raw_1234.jpg gives the pattern *1234*.jpg. If
    /// PathFinale has no directory, CartellaOut is used, and any error returns 0.
    /// </summary>
    private int ContaFileCorrelatiFoto()
    {
        try
        {
            string nominePulito = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace("raw_", "");
            string cartellaStrip = Path.Combine(Path.GetDirectoryName(_session.PathFinale) ?? _session.CartellaOut, "MovieMaker");
            return Directory.Exists(cartellaStrip)
                ? Directory.GetFiles(cartellaStrip, "*" + nominePulito + "*.jpg").Length
                : 0;
        }
        catch { return 0; }
    }

    private void MediaVideoTrasformazione_IsVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
    {
        // Hides the final image while the video is visible, so the two are never shown on top of
        // each other.
        if (ImgFinale != null)
            ImgFinale.Opacity = MediaVideoTrasformazione.IsVisible ? 0 : 1;
    }

    private void MostraVideoTrasformazioneDopoFinale()
    {
        if (StripQrVideo != null) StripQrVideo.Visibility = Visibility.Collapsed;

        // Avvia il video di trasformazione se il file locale esiste.
        try
        {
            // The video is played only when the stored local path is set and the file is on disk.
            // Otherwise only the badge below is updated.
            if (!string.IsNullOrWhiteSpace(_ultimoVideoLocale) && File.Exists(_ultimoVideoLocale))
            {
                MediaVideoTrasformazione.Stop();
                MediaVideoTrasformazione.Source = new Uri(Path.GetFullPath(_ultimoVideoLocale));
                MediaVideoTrasformazione.Visibility = Visibility.Visible;
                MediaVideoTrasformazione.Play();
            }
        }
        catch (Exception ex) { AppLogger.Silent("Video montaggio (mostra dopo finale)", ex); }

        // Badge video visibile
        if (BadgeVideoIndicatore != null) BadgeVideoIndicatore.Visibility = Visibility.Visible;
        if (TxtBadgeVideo != null) TxtBadgeVideo.Text = apa.bgt.tT();
    }

    private void AnteprimaFinale_MouseUp(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        AlternaFotoVideo();
        e.Handled = true;
    }

    private void AnteprimaFinale_TouchUp(object s, System.Windows.Input.TouchEventArgs e)
    {
        AlternaFotoVideo();
        e.Handled = true;
    }

    private void AlternaFotoVideo()
    {
        // The toggle does nothing until a video Source has been loaded, for example by
        // RipristinaVideoEsistente or MostraVideoTrasformazioneDopoFinale.
        if (MediaVideoTrasformazione?.Source == null) return;

        // Filtro anti-doppio evento touch+click
        if ((DateTime.UtcNow - _ultimoCambioFotoVideo).TotalMilliseconds < 500) return;
        // The timestamp is updated only when a toggle goes ahead, so the 500 ms window counts from
        // the last accepted toggle.
        _ultimoCambioFotoVideo = DateTime.UtcNow;

        bool mostraVideo = MediaVideoTrasformazione.Visibility != Visibility.Visible;

        try
        {
            if (mostraVideo)
            {
                MediaVideoTrasformazione.Visibility = Visibility.Visible;
                // Showing the video always rewinds it to the start. Hiding it only pauses it.
                MediaVideoTrasformazione.Position = TimeSpan.Zero;
                MediaVideoTrasformazione.Play();
            }
            else
            {
                MediaVideoTrasformazione.Pause();
                MediaVideoTrasformazione.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex) { AppLogger.Silent("Toggle foto/video", ex); }

        if (TxtBadgeVideo != null)
            TxtBadgeVideo.Text = mostraVideo ? apa.bgt.tT() : apa.bgt.tU();
    }

    private void MediaVideoTrasformazione_MediaEnded(object s, RoutedEventArgs e)
    {
        // Loops the preview by rewinding and replaying it each time it ends. Errors here are
        // ignored.
        try
        {
            MediaVideoTrasformazione.Stop();
            MediaVideoTrasformazione.Position = TimeSpan.Zero;
            MediaVideoTrasformazione.Play();
        }
        catch { }
    }

    private void MediaVideoTrasformazione_MediaFailed(object s, ExceptionRoutedEventArgs e)
    {
        AppLogger.Silent("Errore riproduzione video anteprima", e.ErrorException);
        // Clearing Source makes the null-Source guard in AlternaFotoVideo block any further
        // toggling after a failure.
        try { MediaVideoTrasformazione.Stop(); MediaVideoTrasformazione.Source = null; } catch { }
        MediaVideoTrasformazione.Visibility = Visibility.Collapsed;
        if (TxtBadgeVideo != null) TxtBadgeVideo.Text = Loc("mvt_error");
    }

    private void AggiornaPulsanteCreaVideo()
    {
        if (BtnCreaVideo == null) return;

        // The create-video button shows only when the final photo exists and its name contains
        // "__print_" or "single_", the original photo exists, and the session is not in strip
        // mode. For example, a final photo named x__print_01 in a non-strip session with its
        // original on disk makes it visible.
        bool haPathOriginale = !string.IsNullOrEmpty(_session?.PathOriginale)
                               && File.Exists(_session.PathOriginale);

        bool haFotoFinale = !string.IsNullOrEmpty(_session?.PathFinale)
                               && File.Exists(_session.PathFinale);

        bool isStrip = _session?.IsStripMode ?? false;

        // Mostra quando una foto (anche singola) è disponibile in locale e la
        // sessione non è in modalità strip.
        bool showCreaVideo = false;
        if (haFotoFinale)
        {
            var nome = Path.GetFileNameWithoutExtension(_session.PathFinale);
            showCreaVideo = nome.Contains("__print_") || nome.Contains("single_");
        }
        showCreaVideo = showCreaVideo && haPathOriginale && !isStrip;

        BtnCreaVideo.Visibility = showCreaVideo ? Visibility.Visible : Visibility.Collapsed;
        AggiornaStatoPulsanteCreaVideo();

        // When the AI badge applies to the current photo, the button is moved by
        // SpostaBtnCreaVideo and its grid row is collapsed below, even though its Visibility stays
        // Visible.
        bool badgeAiAttivo = showCreaVideo && VideoAiPerFotoCorrente;
        SpostaBtnCreaVideo(badgeAiAttivo);

        // The subtitle is refreshed only while no local video is known, so the text set by
        // RipristinaVideoEsistente is not overwritten.
        if (TxtBtnCreaVideoSub != null && string.IsNullOrEmpty(_ultimoVideoLocale))
        {
            TxtBtnCreaVideoSub.Text = SottotitoloBtnCreaVideo();
        }

        showCreaVideo = showCreaVideo && !badgeAiAttivo;

        if (RowBtnCreaVideo != null)
            RowBtnCreaVideo.Height = showCreaVideo ? new GridLength(1.3, GridUnitType.Star) : new GridLength(0);

        AggiornaFooterPageSaveSolaLettura();
    }

    /// <summary>
    /// Builds the _qrDB key under which a video's URL is stored: "vf_" followed by the video's full
    /// path.
    /// </summary>
    private static string RitagliCafPerStorie(string pathCaf)
        => "vf_" + Path.GetFullPath(pathCaf);

    private void InserisciUrlVideoNelQr(string urlVideo, string? pathFoto = null)
    {
        try
        {
            // The QR entry is looked up by the given photo path, or else by the full path of the
            // current photo. Only an existing, non-empty entry that does not already contain the
            // encoded URL is changed, so repeated calls never add a second v=.
            string pathChiave = pathFoto ?? Path.GetFullPath(FotoAttuale());

            string encodedUrl = Uri.EscapeDataString(urlVideo);

            // Rimpiazza il QR corrente SOLO se non è già con il video
            if (_qrDB.TryGetValue(pathChiave, out string? urlCorrente) &&
                !string.IsNullOrEmpty(urlCorrente) &&
                !urlCorrente.Contains(encodedUrl))
            {
                string raw = urlCorrente;

                // Pulisci eventuali doppi /v/ ereditati dalle sessioni precedenti
                raw = System.Text.RegularExpressions.Regex.Replace(raw, @"(?<!\.app)/v/", "/");

                // Splicing sicuro: non inserire ? su un URL primario con &&
                if (!raw.Contains('?') && raw.Contains('&'))
                {
                    // Converti il primo & in ? per creare un URL pulito
                    int idx = raw.IndexOf('&');
                    raw = raw.Substring(0, idx) + "?" + raw.Substring(idx + 1);
                }

                string separatore = raw.Contains('?') ? "&" : "?";
                string baseNuovaUrl = raw + separatore + "v=" + encodedUrl;

                _qrDB[pathChiave] = baseNuovaUrl;

                // The session's URL is replaced only when it matched the old entry, and the QR
                // animation restarts only when the QR is on screen.
                if (_session.UrlQR == urlCorrente)
                {
                    _session.UrlQR = baseNuovaUrl;
                    if (QrContainer.Visibility == Visibility.Visible) AvviaAnimazioneQR(baseNuovaUrl);
                }
            }

            // Runs whether or not the entry was changed, as long as nothing above threw.
            SincronizzaQrVideoFileCollegati();
        }
        catch (Exception ex) { AppLogger.Silent("Impossibile inserire URL video nel QR", ex); }
    }

    private void RipristinaVideoEsistente()
    {
        if (string.IsNullOrEmpty(_session?.PathOriginale)) return;

        // The video is looked for in MovieMaker under the gallery folder if one is set, or else
        // under the session output folder.
        string cartellaOut       = !string.IsNullOrEmpty(_galleriaCartella) ? _galleriaCartella : _session.CartellaOut;
        string cartellaMovieMaker = Path.Combine(cartellaOut, "MovieMaker");
        string expectedR2Path    = string.Empty;

        if (!string.IsNullOrEmpty(_session.PathFinale) && _session.PathFinale != _session.PathOriginale)
        {
            // The first candidate comes from the final photo's name with "_print_" removed:
            // a__print_5 becomes a_5, giving VideoViaggio_a_5.mp4.
            string coreName = Path.GetFileNameWithoutExtension(_session.PathFinale).Replace("_print_", "");
            expectedR2Path  = Path.Combine(cartellaMovieMaker, "VideoViaggio_" + coreName + ".mp4");
        }

        // When no separate final photo exists, the candidate is still empty and File.Exists
        // returns false, so the name from the original photo (minus "raw_") is tried instead.
        if (!File.Exists(expectedR2Path))
        {
            string corePath = Path.GetFileNameWithoutExtension(_session.PathOriginale).Replace("raw_", "");
            expectedR2Path  = Path.Combine(cartellaMovieMaker, "VideoViaggio_" + corePath + ".mp4");
        }

        if (!File.Exists(expectedR2Path)) return;

        _ultimoVideoLocale = expectedR2Path;

        string? urlR2;
        // If a URL was recorded under the video's vf_ key, it is spliced into the QR. Otherwise
        // only the local video is restored.
        if (_qrDB.TryGetValue(RitagliCafPerStorie(expectedR2Path), out urlR2) && !string.IsNullOrEmpty(urlR2))
        {
            _ultimoVideoUrlR2 = urlR2;
            InserisciUrlVideoNelQr(urlR2);
        }

        if (TxtBtnCreaVideo != null) TxtBtnCreaVideo.Text = TestoBtnCreaVideo();
        if (TxtBtnCreaVideoSub != null)
            TxtBtnCreaVideoSub.Text = VideoAiPerFotoCorrente ? SottotitoloBtnCreaVideo() : Loc("mvt_hint_make");

        // Tenta la prospezione visiva senza far esplodere la UI se il file è corrotto
        try
        {
            MediaVideoTrasformazione.Stop();
            MediaVideoTrasformazione.Source   = new Uri(Path.GetFullPath(expectedR2Path));
            // The video is loaded but kept collapsed. The user reveals it through
            // AlternaFotoVideo, which needs this non-null Source.
            MediaVideoTrasformazione.Visibility = Visibility.Collapsed;

            if (BadgeVideoIndicatore != null) BadgeVideoIndicatore.Visibility = Visibility.Visible;
            if (TxtBadgeVideo        != null) TxtBadgeVideo.Text               = apa.bgt.tU();
        }
        catch (Exception ex) { AppLogger.Silent("Video trasformazione", ex); }
    }

    private void AzzeraStatoVideo()
    {
        // Ferma e resetta il player video
        try
        {
            MediaVideoTrasformazione?.Stop();
            if (MediaVideoTrasformazione != null) MediaVideoTrasformazione.Source = null;
        }
        catch { }

        // Nasconde il player e il badge
        if (MediaVideoTrasformazione != null)
            MediaVideoTrasformazione.Visibility = Visibility.Collapsed;
        if (BadgeVideoIndicatore != null)
            BadgeVideoIndicatore.Visibility = Visibility.Collapsed;
        if (TxtBadgeVideo != null)
            TxtBadgeVideo.Text = apa.bgt.tU();

        // Clearing the local path lets AggiornaPulsanteCreaVideo refresh the button subtitle
        // again.
        _ultimoVideoLocale = string.Empty;
        _ultimoVideoUrlR2  = string.Empty;

        if (TxtBtnCreaVideo    != null) TxtBtnCreaVideo.Text    = Loc("mvt_save");

        if (TxtBtnCreaVideoSub != null) TxtBtnCreaVideoSub.Text = SottotitoloBtnCreaVideo();

        // Mostro di nuovo il label pulsante e nascondo barra di progresso
        if (StkBtnCreaVideoLabel != null)    StkBtnCreaVideoLabel.Visibility    = Visibility.Visible;
        if (StkBtnCreaVideoProgress != null) StkBtnCreaVideoProgress.Visibility = Visibility.Collapsed;
        if (RectBtnCreaVideoFill != null)    RectBtnCreaVideoFill.Width         = 0;
    }

    /// <summary>
    /// Draws the text in the bottom-right corner of the frame over a 55% black backdrop, scaled to
    /// the frame width. For a 1000 px wide frame, fontScale is max(0.7, 1.4) = 1.4 and thickness is
    /// round(1.7) = 2.
    /// </summary>
    private static void DisegnaEtichetta(OpenCvSharp.Mat frame, string testo)
    {
        double fontScale  = Math.Max(0.7, frame.Width * 0.0014);
        int thickness     = Math.Max(1, (int)Math.Round(frame.Width * 0.0017));
        var textSize      = OpenCvSharp.Cv2.GetTextSize(testo, OpenCvSharp.HersheyFonts.HersheySimplex, fontScale, thickness, out _);
        int padding       = Math.Max(8, (int)(textSize.Height * 0.55));

        var origine       = new OpenCvSharp.Point(frame.Width - textSize.Width - padding * 3, frame.Height - textSize.Height - padding * 2);
        var fine          = new OpenCvSharp.Point(frame.Width - padding, frame.Height - padding);

        // Clamps the origin so that long text or a small frame never places the backdrop rectangle
        // outside the frame.
        if (origine.X < 0) origine.X = 0;
        if (origine.Y < 0) origine.Y = 0;

        // The ROI shares pixels with the frame, so AddWeighted writing into roi darkens that
        // corner of the frame in place.
        using var roi     = new OpenCvSharp.Mat(frame, new OpenCvSharp.Rect(origine.X, origine.Y, fine.X - origine.X, fine.Y - origine.Y));
        using var overlay = new OpenCvSharp.Mat(roi.Size(), roi.Type(), new OpenCvSharp.Scalar(0, 0, 0));
        OpenCvSharp.Cv2.AddWeighted(overlay, 0.55, roi, 0.45, 0, roi);

        var posizione = new OpenCvSharp.Point(origine.X + padding, fine.Y - padding);
        // Draws a black copy one pixel lower-right and one stroke thicker as a shadow, then the
        // white text on top of it.
        OpenCvSharp.Cv2.PutText(frame, testo, new OpenCvSharp.Point(posizione.X + 1, posizione.Y + 1),
            OpenCvSharp.HersheyFonts.HersheySimplex, fontScale, new OpenCvSharp.Scalar(0, 0, 0), thickness + 1, OpenCvSharp.LineTypes.AntiAlias);
        OpenCvSharp.Cv2.PutText(frame, testo, posizione,
            OpenCvSharp.HersheyFonts.HersheySimplex, fontScale, new OpenCvSharp.Scalar(255, 255, 255), thickness, OpenCvSharp.LineTypes.AntiAlias);
    }

}
