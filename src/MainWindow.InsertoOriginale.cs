/*
 * Manages the final-photo screen and the session setup of a photo booth. It shows a small
 * thumbnail of the original shot as an inset over the composed final image, which the user can
 * drag by mouse or touch. The inset's position is kept as a fraction of the canvas so it can be
 * restored later, and OpenCV burns it into a new image file when the final image is requested. The
 * frame ("cornice") on/off switch either loads a frame into the session, camera crop hint
 * included, or resets the session to one full-format pose. Six background slots can be filled from
 * bundled defaults, a file dialog or a URL download, and their thumbnails are refreshed across two
 * sets of controls.
 */
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using Photobooth.Models;
using Photobooth.Services;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace Photobooth
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>Abilita/disabilita i pulsanti che potrebbero toccare la fotocamera
        /// mentre l'IA e' al lavoro (SetCropHint, StartContinuousCapture...), per
        /// evitare conflitti simultanei sulla camera.</summary>
        private void BloccaInterfacciaIA(bool bloccata)
        {
            // Each control is set to the negation of bloccata, so a lock followed by an unlock
            // leaves every listed control enabled, whatever state it had before the lock.
            GridBottoniScatto.IsEnabled                  = !bloccata;
            if (BtnMagiaIA          != null) BtnMagiaIA.IsEnabled          = !bloccata;
            // Six buttons are looked up by a name prefix plus an index from 1 to 6; any name that
            // doesn't resolve to a Button is skipped by the pattern match.
            for (int i = 1; i <= 6; i++)
                if (FindName($"{A10().Bd()}{i}") is Button btnPos4) btnPos4.IsEnabled = !bloccata;
            if (BtnNuovoScatto      != null) BtnNuovoScatto.IsEnabled      = !bloccata;
            if (BtnQR               != null) BtnQR.IsEnabled               = !bloccata;
            if (BtnPrint            != null) BtnPrint.IsEnabled            = !bloccata;
            if (BtnPrintDouble      != null) BtnPrintDouble.IsEnabled      = !bloccata;
            if (BtnGalleria            != null) BtnGalleria.IsEnabled            = !bloccata;
            if (BtnEliminaFoto      != null) BtnEliminaFoto.IsEnabled      = !bloccata;

            if (BtnApplicaAI        != null) BtnApplicaAI.IsEnabled        = !bloccata;
            if (BtnApplicaAIGalleria    != null) BtnApplicaAIGalleria.IsEnabled    = !bloccata;
            if (BtnRedoLarge        != null) BtnRedoLarge.IsEnabled        = !bloccata;
        }

        private void AggiornaInterfacciaSuUI()
        {
            // Invoke runs AggiornaInterfaccia synchronously on the UI thread and blocks the
            // calling thread until it returns, so background work can refresh the interface
            // through this method.
            Dispatcher.Invoke(new Action(AggiornaInterfaccia));
        }

        /// <summary>
        /// Inserto drag, click-to-move e persistenza posizione relativa.
        /// </summary>
        private bool _insetEnabled = false;
        /// <summary>
        /// Path of the final image without the inset. The toggle and the compositing both require
        /// this file to exist, and ResettaInsetUI sets it back to null.
        /// </summary>
        private string? _pathFinaleBase = null;
        /// <summary>
        /// Mirrors _insetEnabled after every toggle.
        /// </summary>
        private bool _insetSavedEnabled = false;
        /// <summary>
        /// Border thickness in view units. AttivaInserto recomputes it, and ComponiFinaleConInserto
        /// divides it by the scale to get pixels in the image.
        /// </summary>
        private double _insetBordoPx = 6;
        /// <summary>
        /// Inset size in pixels of the final image (not of the view); ComponiFinaleConInserto uses
        /// these values directly as the crop size.
        /// </summary>
        private int _insetThumbW_img = 0;
        private int _insetThumbH_img = 0;

        /// <summary>Accende o spegne l'inserto originale.</summary>
        private void BtnInsetOriginale_Click(object s, RoutedEventArgs e)
        {
            // Returns before the flag is flipped when either file is missing, so the toggle state
            // never changes without a usable base and original.
            if (_pathFinaleBase == null || !File.Exists(_pathFinaleBase)) return;
            if (!File.Exists(_session.PathOriginale)) return;

            _insetEnabled = !_insetEnabled;
            if (_insetEnabled)
            {
                AttivaInserto();
            }
            else
            {
                // The position is saved before hiding, so the next activation puts the inset back
                // where the user left it.
                SalvaPosizione();
                InsetBorder.Visibility = Visibility.Collapsed;
            }
            _insetSavedEnabled = _insetEnabled;
            AggiornaUIInset();
        }

        private void AttivaInserto()
        {
            // Without a bitmap in ImgFinale nothing is laid out and the border keeps its previous
            // visibility.
            if (ImgFinale.Source is not BitmapSource foto) return;

            // Layout dell'immagine nel Viewbox (Stretch=Uniform, centrato)
            double boxW = ContainerFotoFinale.ActualWidth;
            double boxH = ContainerFotoFinale.ActualHeight;
            double imgPxW = foto.PixelWidth;
            double imgPxH = foto.PixelHeight;
            // Uniform fit: for a 1000x600 container and an 1800x1200 image, scale = min(0.556,
            // 0.5) = 0.5, the view is 900x600 and offsetX = 50, offsetY = 0.
            double scale = Math.Min(boxW / imgPxW, boxH / imgPxH);
            double imgViewW = imgPxW * scale;
            double imgViewH = imgPxH * scale;
            double offsetX = (boxW - imgViewW) / 2;
            double offsetY = (boxH - imgViewH) / 2;

            // Thumbnail dell'originale scalata: _insetThumbW_img=0.2, _insetThumbH_img proporzionale
            _insetThumbW_img = (int)(imgPxW * 0.20);
            double thumbWView = _insetThumbW_img * scale;
            var thumb = BitmapHelper.CaricaThumbnail(_session.PathOriginale, (int)thumbWView);
            // The height comes from the thumbnail's own aspect ratio, with 1.5 when no thumbnail
            // loaded; 360 / 1.5 gives 240 px.
            double origRatio = (thumb != null && thumb.PixelHeight > 0)
                ? (double)thumb.PixelWidth / thumb.PixelHeight : 1.5;
            _insetThumbH_img = (int)(_insetThumbW_img / origRatio);
            double thumbHView = _insetThumbH_img * scale;

            // scale * imgPxW is the displayed width, so the border is 0.4% of it but never below
            // 6: for 900 units, 3.6 is raised to 6.
            _insetBordoPx = Math.Max(6, scale * imgPxW * 0.004);

            InsetImage.Width = thumbWView;
            InsetImage.Height = thumbHView;
            InsetImage.Source = thumb;
            InsetBorder.Padding = new Thickness(_insetBordoPx);

            double posX, posY;
            // A saved relative position is used only once the canvas has a size; otherwise the
            // inset defaults to the bottom-right corner of the displayed image.
            if (_insetSavedRelX.HasValue && _insetSavedRelY.HasValue
                && InsetCanvas.ActualWidth > 0 && InsetCanvas.ActualHeight > 0)
            {
                posX = _insetSavedRelX.Value * InsetCanvas.ActualWidth;
                posY = _insetSavedRelY.Value * InsetCanvas.ActualHeight;
            }
            else
            {
                double gapX = scale * imgPxW * 0.012;
                // The gap is 1.2% of the displayed width and is used on both axes: 50 + 900 - 180
                // - 12 - 10.8 = 747.2.
                posX = offsetX + imgViewW - thumbWView - _insetBordoPx * 2 - gapX;
                posY = offsetY + imgViewH - thumbHView - _insetBordoPx * 2 - gapX;
            }
            // Keeps the whole bordered box (thumbnail plus two borders) inside the canvas; if the
            // canvas is smaller than the box, Min goes negative and Max pins the position to 0.
            posX = Math.Max(0, Math.Min(InsetCanvas.ActualWidth - thumbWView - _insetBordoPx * 2, posX));
            posY = Math.Max(0, Math.Min(InsetCanvas.ActualHeight - thumbHView - _insetBordoPx * 2, posY));

            Canvas.SetLeft(InsetBorder, posX);
            Canvas.SetTop(InsetBorder, posY);
            InsetBorder.Visibility = Visibility.Visible;
        }

        private void Border_ManipulationStarting(object? sender, ManipulationStartingEventArgs e)
        {
            // Deltas are reported in InsetCanvas coordinates and only translation is allowed, so
            // the handler can add them straight to Canvas.Left/Top.
            e.ManipulationContainer = InsetCanvas;
            e.Mode = ManipulationModes.Translate;
            e.Handled = true;
        }

        private void InsetBorder_ManipulationDelta(object? sender, ManipulationDeltaEventArgs e)
        {
            // Completing on the first inertial delta stops the inset exactly where the finger
            // lifted.
            if (e.IsInertial) { e.Complete(); return; }   // niente inerzia: posizione immediata
            double newLeft = Canvas.GetLeft(InsetBorder) + e.DeltaManipulation.Translation.X;
            double newTop = Canvas.GetTop(InsetBorder) + e.DeltaManipulation.Translation.Y;
            // Clamps with the rendered size of the border, padding included, so no part of it
            // leaves the canvas.
            newLeft = Math.Max(0, Math.Min(InsetCanvas.ActualWidth - InsetBorder.ActualWidth, newLeft));
            newTop = Math.Max(0, Math.Min(InsetCanvas.ActualHeight - InsetBorder.ActualHeight, newTop));
            Canvas.SetLeft(InsetBorder, newLeft);
            Canvas.SetTop(InsetBorder, newTop);
            e.Handled = true;
        }

        /// <summary>
        /// Drag anchors: the pointer position and the border position when the press started. Each
        /// move is computed from these rather than from the last step, so rounding does not add up
        /// over the drag.
        /// </summary>
        private System.Windows.Point _insetMouseStart;
        private double _insetLeftStart, _insetTopStart;

        private void InsetBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Gestito via manipolazione (tocco)? salta il mouse.
            if (e.StylusDevice != null) return;
            // Presses that come from a stylus or touch device have already returned above, because
            // the manipulation handlers move the inset for those.
            _insetMouseStart = e.GetPosition(InsetCanvas);
            _insetLeftStart = Canvas.GetLeft(InsetBorder);
            _insetTopStart = Canvas.GetTop(InsetBorder);
            // Capture keeps MouseMove arriving when the pointer leaves the border; MouseMove uses
            // IsMouseCaptured as the "drag in progress" flag.
            InsetBorder.CaptureMouse();
            e.Handled = true;
        }

        private void InsetBorder_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!InsetBorder.IsMouseCaptured) return;
            var current = e.GetPosition(InsetCanvas);
            double dx = current.X - _insetMouseStart.X;
            double dy = current.Y - _insetMouseStart.Y;
            double newLeft = _insetLeftStart + dx;
            double newTop = _insetTopStart + dy;
            newLeft = Math.Max(0, Math.Min(InsetCanvas.ActualWidth - InsetBorder.ActualWidth, newLeft));
            newTop = Math.Max(0, Math.Min(InsetCanvas.ActualHeight - InsetBorder.ActualHeight, newTop));
            Canvas.SetLeft(InsetBorder, newLeft);
            Canvas.SetTop(InsetBorder, newTop);
            e.Handled = true;
        }

        private void InsetBorder_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing capture ends the drag for MouseMove, then the final position is stored as
            // a fraction.
            InsetBorder.ReleaseMouseCapture();
            SalvaPosizione();
            e.Handled = true;
        }

        /// <summary>
        /// The end of a touch drag saves the position just like MouseUp does.
        /// </summary>
        private void InsetBorder_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e) { SalvaPosizione(); e.Handled = true; }

        private void SalvaPosizione()
        {
            // Stores the position as a fraction of the canvas size, e.g. left 450 on a 900-wide
            // canvas gives 0.5; nothing is stored while the width is zero or less.
            if (InsetCanvas.ActualWidth <= 0) return;
            _insetSavedRelX = Canvas.GetLeft(InsetBorder) / InsetCanvas.ActualWidth;
            _insetSavedRelY = Canvas.GetTop(InsetBorder) / InsetCanvas.ActualHeight;
        }

        private void AggiornaUIInset()
        {
            // On: one resource brush as background with a white border. Off: a different
            // background, with the "on" brush used as the border.
            TxtInset.Text = _insetEnabled
                ? Traduci(A10().Be())
                : Traduci(A10().BE());
            BtnInsetOriginale.Background = FindResource(_insetEnabled
                ? A10().Bf()
                : A10().BF()) as System.Windows.Media.Brush;
            BtnInsetOriginale.BorderBrush = _insetEnabled
                ? System.Windows.Media.Brushes.White
                : FindResource(A10().Bf()) as System.Windows.Media.Brush;
        }

        /// <summary>
        /// Captures the position only while the inset is visible and laid out, then clears the base
        /// path. The toggle stays inert until _pathFinaleBase is set again.
        /// </summary>
        private void ResettaInsetUI()
        {
            // Preserva la posizione utente dell'inserto prima di nasconderlo.
            if (InsetBorder.Visibility == Visibility.Visible
                && InsetCanvas.ActualWidth > 0)
            {
                _insetSavedRelX = Canvas.GetLeft(InsetBorder) / InsetCanvas.ActualWidth;
                _insetSavedRelY = Canvas.GetTop(InsetBorder) / InsetCanvas.ActualHeight;
            }
            _pathFinaleBase = null;
            _insetEnabled = false;
            InsetBorder.Visibility = Visibility.Collapsed;
            InsetImage.Source = null;
            BtnInsetOriginale.Visibility = Visibility.Collapsed;
        }

        private string ComponiFinaleConInserto()
        {
            // Fallback result used on every early return and on failure.
            string basePath = _session.PathFinale ?? A10().J();

            // Senza inserto attivo (_insetEnabled == false) ritorna la versione SENZA inserto.
            if (!_insetEnabled || _pathFinaleBase == null || !File.Exists(_pathFinaleBase) || !File.Exists(_session.PathOriginale))
                return basePath;

            try
            {
                // Calcola posizione relativa al Viewbox (Stretch=Uniform, centrato)
                var foto = ImgFinale.Source as BitmapSource;
                if (foto == null) return basePath;
                double boxW = ContainerFotoFinale.ActualWidth;
                double boxH = ContainerFotoFinale.ActualHeight;
                double imgPxW = foto.PixelWidth;
                double imgPxH = foto.PixelHeight;
                // Repeats AttivaInserto's layout math, so it assumes the container and image have
                // not changed size since the inset was placed.
                double scale = Math.Min(boxW / imgPxW, boxH / imgPxH);
                double offsetX = (boxW - imgPxW * scale) / 2;
                double offsetY = (boxH - imgPxH * scale) / 2;

                // -> coordinate pixel della foto finale
                double xView = Canvas.GetLeft(InsetBorder) + _insetBordoPx;
                double yView = Canvas.GetTop(InsetBorder) + _insetBordoPx;
                int clipX = (int)((xView - offsetX) / scale);
                int clipY = (int)((yView - offsetY) / scale);
                int cropX = _insetThumbW_img;
                int cropH = _insetThumbH_img;
                // Clamps so the crop rectangle fits the displayed bitmap's pixel size: with width
                // 1800 and crop 360, clipX stays in 0..1440.
                clipX = Math.Max(0, Math.Min((int)imgPxW - cropX, clipX));
                clipY = Math.Max(0, Math.Min((int)imgPxH - cropH, clipY));

                string dir = System.IO.Path.GetDirectoryName(_pathFinaleBase)!;
                // The output name carries clipX and clipY plus the base file name, so each
                // position gets its own file and repeating a position overwrites it.
                string nomeOut = $"{A10().BG()}{clipX}{A10().Bg()}{clipY}{A10().Bg()}" + System.IO.Path.GetFileName(_pathFinaleBase);
                string outPath = System.IO.Path.Combine(dir, nomeOut);

                // Both images are read as 3-channel color, so the resized original has the same
                // type as the region of baseMat it is copied into.
                using var baseMat = Cv2.ImRead(_pathFinaleBase, ImreadModes.Color);
                using var origMat = Cv2.ImRead(_session.PathOriginale, ImreadModes.Color);

                ApplicaInserto(baseMat, origMat, clipX, clipY, cropX, cropH,
                    Math.Max(4, (int)(_insetBordoPx / scale)));

                baseMat.SaveImage(outPath);
                // Any exception from reading, compositing, saving or marking is caught below,
                // logged, and the plain final path is returned instead.
                AiContentMark.MarcaFile(outPath);    // finale con inserto: e' AI
                return outPath;
            }
            catch (Exception ex)
            {
                AppLogger.Warn(A10().BH() + ex.Message);
                return basePath;
            }
        }

        /// <summary>
        /// Rettangolo chiaro che incornicia il ritaglio dell'originale e, dentro,
        /// l'originale stesso.
        /// </summary>
        private static void ApplicaInserto(Mat baseMat, Mat origMat,
            int clipX, int clipY, int w, int h, int bordoPx)
        {
            // A white rectangle extends bordoPx beyond the crop on every side and is clipped to
            // the image: with clipX 1406 and bordo 12, x = 1394 and width = min(384, 406) = 384.
            int bordineX = Math.Max(0, clipX - bordoPx);
            int bordineY = Math.Max(0, clipY - bordoPx);
            int bordineW = Math.Min(w + bordoPx * 2, baseMat.Width - bordineX);
            int bordineH = Math.Min(h + bordoPx * 2, baseMat.Height - bordineY);
            baseMat[new OpenCvSharp.Rect(bordineX, bordineY, bordineW, bordineH)]
                .SetTo(new Scalar(255, 255, 255));

            // Qualunque formato di partenza (landscape, portrait o quadrato):
            // l'originale viene ridotto per entrare nel suo ritaglio.
            int copyW = Math.Min(w, baseMat.Width - clipX);
            int copyH = Math.Min(h, baseMat.Height - clipY);
            // With no room left, only the white rectangle is drawn.
            if (copyW <= 0 || copyH <= 0) return;

            using var resized = new Mat();
            // The original is scaled to exactly copyW x copyH with no aspect fitting; the inset
            // height was derived from the thumbnail ratio, so the two normally match. Area
            // interpolation suits this reduction.
            Cv2.Resize(origMat, resized, new OpenCvSharp.Size(copyW, copyH), 0, 0,
                InterpolationFlags.Area);
            // The Mat built on a Rect of baseMat shares its pixels, so CopyTo writes straight into
            // baseMat, which the caller then saves.
            using var roi = new Mat(baseMat, new OpenCvSharp.Rect(clipX, clipY, copyW, copyH));
            resized.CopyTo(roi);
        }

        // Stato corrente galleria
        private string? _percorsoFoglioCorrente;
        private BitmapImage? _fotoOriginale;

        // Cornice attiva nel SetupOverlay
        private string? _percorsoCorniceSetup;
        /// <summary>
        /// Set to true whenever the user turns the frame on or off with the switch.
        /// </summary>
        private bool _corniceAMano = false;   // il titolare ha spento la cornice a mano
        /// <summary>
        /// ChkCorniceAttiva_Changed returns at once while this is true.
        /// </summary>
        private bool _corniceToggleInCarica = false; // guard: true mentre si ripopola lo switch senza innescare l'evento
        /// <summary>
        /// Frame that was active when the switch was turned off; turning it back on restores it if
        /// the file still exists.
        /// </summary>
        private string? _corniceSpentaPercorso = null; // per riaccenderla davvero

        private string CalcolaCartellaIniziale()
        {
            // 1. Verifica memoria salvata, letta dal file
            try
            {
                // First choice: the folder saved in the memory file, if it still exists. Any read
                // error falls through to the defaults.
                if (File.Exists(UltimaCartellaCorniciFile))
                {
                    string cartellaMemoria = File.ReadAllText(UltimaCartellaCorniciFile).Trim();
                    if (cartellaMemoria != A10().J() && Directory.Exists(cartellaMemoria))
                        return cartellaMemoria;
                }
            }
            catch { /* Prendiamo i percorsi di default */ }

            // 2. Default Immagini
            string dirImmagini = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Second choice: the user's Pictures folder.
            if (Directory.Exists(dirImmagini)) return dirImmagini;

            // 3. Fallback: frames/
            string framesFallback = Path.Combine(AppDir, A10().Bh());
            // Last choice: the frames folder under the app directory.
            return Directory.Exists(framesFallback) ? framesFallback : A10().J();
        }

        /// <summary>Salva la cartella di un percorso di cornice in memoria
        /// persistente cosi' la prossima sessione apre direttamente li'.</summary>
        private static void SalvaCartellaCorniciRecente(string percorsoCornice)
        {
            try
            {
                // Only the directory is saved, and only when one can be taken from the path; write
                // errors are logged and not raised.
                string? dir = Path.GetDirectoryName(percorsoCornice);
                if (!string.IsNullOrEmpty(dir))
                    File.WriteAllText(UltimaCartellaCorniciFile, dir);
            }
            catch (Exception ex)
            {
                AppLogger.Silent(A10().BI(), ex);
                /* best-effort */
            }
        }

        private void ImpostaCorniceInSession(string percorso)
        {
            // Un cambio cornice manuale resetta lo sfondo.
            if (!string.Equals(percorso, Certificato.PercorsoGrafica, StringComparison.OrdinalIgnoreCase))
                ResettaSfondiDaGa();
            // The frame is imported into the frames folder, and the imported path is used for
            // every later step, the session included.
            string percSafe = ImportaInCartella(percorso, A10().Bh());
            ValidaPercorsoCornice(percSafe);

            _session.PercorsoCornice = percSafe;
            CorniceOverlay.Source = BitmapHelper.CaricaSafe(percSafe);
            ApplicaCorniceAlProfilo(percSafe);
            AvvisaPreviewSfondoDaProfilo();   // aggiorna subito lo sfondo del profilo in modello
            LblInfoCornice.Text = Traduci(A10().Bi()) + Path.GetFileName(percSafe);

            // The last frame is remembered on disk only when _certLiveAttivo is false.
            if (!_certLiveAttivo)
                File.WriteAllText(LastFrameFile, percSafe);
            AggiornaSwitchCorniceSetup();

            // Imposta hint cattura per la prima posa
            try
            {
                // The crop hint comes from the first hole, or a default Rect when the session has
                // no holes. It goes to whichever camera _useWinRtCamera selects, and a failure is
                // only logged.
                var primoHole = _session.Holes.Count > 0 ? _session.Holes[0] : default;
                if (_useWinRtCamera) _camWinRt.SetCropHint(primoHole);
                else _cam.SetCropHint(primoHole);
            }
            catch (Exception ex) { AppLogger.Silent(A10().BJ(), ex); }

            AggiornaBloccoTastoFine();
        }

        /// <summary>Aggiorna lo switch nella pagina iniziale: mostrato sempre,
        /// riflette lo stato attuale della cornice.</summary>
        private void AggiornaSwitchCorniceSetup()
        {
            // The guard around IsChecked keeps the Changed handler from treating this refresh as a
            // user action. The switch is checked whenever the session has a frame path.
            if (ChkCorniceAttiva == null) return;
            _corniceToggleInCarica = true;
            ChkCorniceAttiva.IsChecked = !string.IsNullOrEmpty(_session.PercorsoCornice);
            _corniceToggleInCarica = false;
        }

        private void ChkCorniceAttiva_Changed(object sender, RoutedEventArgs e)
        {
            // Ignora chiamate programmatiche (switch ripopolato): accendi/spegni
            // devono riflettere scelte deliberate dell'utente non effetti di AggiornaSwitchCorniceSetup.
            if (_corniceToggleInCarica) return;

            // Turning on prefers the frame saved when the switch was turned off; if that file is
            // gone, the frame picker opens.
            if (ChkCorniceAttiva.IsChecked == true)
            {
                // Riaccendi: prima la cornice spenta con lo switch, altrimenti apri la scelta
                string? prev = _corniceSpentaPercorso;
                if (!string.IsNullOrEmpty(prev) && File.Exists(prev))
                {
                    _corniceAMano = true;
                    ImpostaCorniceInSession(prev);
                }
                else
                {
                    BtnScegliCornice_Click(sender, e);
                    // Re-syncs the switch from the session: if nothing was chosen the path is
                    // still empty, so the switch goes back to unchecked.
                    AggiornaSwitchCorniceSetup();   // nessuna scelta: torna a spenta
                }
            }
            else
            {
                // The current frame is remembered before the session is cleared, so turning the
                // switch back on can restore it.
                _corniceSpentaPercorso = _session.PercorsoCornice;
                _corniceAMano = true;
                SvuotaSfondiAllPatch();     // sfondi solo con cornice: niente fasce non previste
                RimuoviCornicePerSessioneLibera();
            }
        }

        /// <summary>Predispone sessione libera: nessuna cornice, una sola posa
        /// a pieno formato.</summary>
        private void RimuoviCornicePerSessioneLibera()
        {
            // The free session has one 1800x1200 hole covering the whole canvas, a single pose and
            // no strip mode. The frame previews are cleared and the last-frame file is deleted.
            ResettaSfondiDaGa();
            try
            {
                _session.PercorsoCornice = null;
                _session.DimCornice = new OpenCvSharp.Size(1800, 1200);
                _session.Holes.Clear();
                _session.Holes.Add(new OpenCvSharp.Rect(0, 0, 1800, 1200));
                _session.IsStripMode = false;
                _session.NumPose = 1;

                CorniceOverlay.Source = null;
                SetupCornicePreview.Source = null;
                SetupCorniceGrid.Height = 200;
                LblInfoCornice.Text = Traduci(A10().Bj());

                if (File.Exists(LastFrameFile))
                {
                    try { File.Delete(LastFrameFile); } catch { /* best-effort */ }
                }

                try
                {
                    // Points the active camera's crop hint at the full-format hole; a failure is
                    // logged and the reset continues.
                    var freeHole = new OpenCvSharp.Rect(0, 0, 1800, 1200);
                    if (_useWinRtCamera) _camWinRt.SetCropHint(freeHole);
                    else                  _cam.SetCropHint(freeHole);
                }
                catch (Exception ex)
                {
                    AppLogger.Silent(A10().BK(), ex);
                }

                // Re-syncs the switch, which is unchecked now that the frame path is null.
                AggiornaSwitchCorniceSetup();
                AggiornaAnteprimaCornice();

                AppLogger.Info($"{A10().Bk()}{1800}{A10().aW()}{1200}{A10().BL()}");
            }
            catch (Exception ex)
            {
                AppLogger.Warn(A10().Bl() + ex.Message);
            }
        }

        // =========================================================
        //  OVERLAY SFONDI
        // =========================================================

        /// <summary>Riempie gli slot sfondo vuoti con gli sfondi predefiniti
        /// della cartella dell'app e li memorizza.</summary>
        private void CaricaSfondiPredefiniti()
        {
            // Only empty slots are filled. For each one, the three extensions are tried in order
            // and the first existing file wins.
            try
            {
                string dirSfondi = Path.Combine(AppDir, A10().BM());
                for (int i = 0; i < 6; i++)
                {
                    if (!string.IsNullOrEmpty(_session.SfondiPercorso[i])) continue;
                    int n = i + 1;
                    foreach (string estensione in new[] { A10().B(), A10().Bm(), A10().BN() })
                    {
                        string candidato = Path.Combine(dirSfondi, $"{A10().Bn()}{n}{estensione}");
                        if (!File.Exists(candidato)) continue;

                        _session.SfondiPercorso[i] = candidato;
                        // If persisting the choice fails, the slot keeps the path for this session
                        // anyway.
                        try { File.WriteAllText(FileMemoriaSfondo(i), candidato); }
                        catch (Exception ex) { AppLogger.Silent(A10().BO(), ex); }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Silent(A10().Bo(), ex);
            }
        }

        // =========================================================
        //  HANDLER SFONDI
        // =========================================================
        private void BtnSfondi_Click(object sender, RoutedEventArgs e)
        {
            // The texts are set again on each opening, then thumbnails and the end-button lock are
            // refreshed before the overlay is shown.
            TxtSfondiTitolo.Text = Traduci(A10().BP());
            TxtSfondiInsieme.Text = Traduci(A10().Bp());
            TxtSfondiFatto.Text   = Traduci(A10().BQ());
            for (int i = 1; i <= 6; i++)
                if (FindName($"{A10().Bq()}{i}") is Button b) b.Content = Traduci(A10().BR());
            AggiornaOverlaySfondi();
            AggiornaBloccoTastoFine();   // annulla il blocco se ci sono gia sfondi caricati
            OverlaySfondi.Visibility = Visibility.Visible;
        }

        private void BtnSfondiFatto_Click(object sender, RoutedEventArgs e)
            => OverlaySfondi.Visibility = Visibility.Collapsed;

        private Microsoft.Win32.OpenFileDialog ApriDialogSfondi()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Traduci(A10().Br()),
                Filter = A10().BS()
            };
            var dirUtente = Photobooth.Services.AppPaths.CombineDir(A10().BM());
            var dirBundled = System.IO.Path.Combine(AppDir, A10().BM());
            // Opens in the user's backgrounds folder if it holds any file, otherwise in the
            // bundled folder if it exists.
            if (Enumerable.Any(System.IO.Directory.EnumerateFiles(dirUtente))) dlg.InitialDirectory = dirUtente;
            else if (System.IO.Directory.Exists(dirBundled)) dlg.InitialDirectory = dirBundled;

            return dlg;
        }

        /// <summary>Imposta lo sfondo dello slot dal PERCORSO SORGENTE — persiste
        /// all'istante: sopravvive anche ai cambi cornice che riscrivono la lista
        /// sfondi di sessione.</summary>
        private void ImpostaSfondoSlot(int idx, string percorso)
        {
            // Marks the backgrounds as chosen by hand. The file is imported into the backgrounds
            // folder and its path is written to the slot's memory file right away.
            _sfondiAMano = true;   // scelta a mano: resiste ai cambi cornice
            string percSafe = ImportaInCartella(System.IO.Path.GetFullPath(percorso), A10().BM());
            _session.SfondiPercorso[idx] = percSafe;
            File.WriteAllText(FileMemoriaSfondo(idx), percSafe);
        }

        private void BtnSfondoSlot_Click(object sender, RoutedEventArgs e)
        {
            int idx = 0;
            // The slot index comes from the button's Tag and is used as a zero-based index; a
            // missing or unparsable Tag means slot 0.
            if (sender is Button plus && plus.Tag is string ts && int.TryParse(ts, out int t0)) idx = t0;
            var dlg = ApriDialogSfondi();
            if (dlg.ShowDialog() != true) return;
            ImpostaSfondoSlot(idx, dlg.FileName);
            AggiornaOverlaySfondi();
        }

        private async void BtnScegliSfondoURL_Click(object sender, RoutedEventArgs e)
        {
            string url = TxtSfondoURL.Text.Trim();
            if (string.IsNullOrEmpty(url)) return;

            // The download goes into the first empty slot; with all six full, the thumbnails are
            // refreshed and nothing is downloaded.
            int idx = PrimoSlotSfondoVuoto();
            if (idx < 0) { AggiornaOverlaySfondi(); return; }     // 6 già pieni: ricambia una delle miniature
            try {
                // The file name is taken from the slot number and the extension of the URL path; an
                // invalid URL makes new Uri throw here, and the error is shown like a failed download.
                string destPath = System.IO.Path.Combine(A10().Ce(), A10().BT() + (idx+1) + System.IO.Path.GetExtension(new Uri(url).AbsolutePath));

                System.IO.Directory.CreateDirectory(A10().Ce());

                // Download, write and import errors, timeouts after 15 seconds included, end up in
                // the message box below.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                byte[] data = await client.GetByteArrayAsync(url);
                System.IO.File.WriteAllBytes(destPath, data);
                TxtSfondoURL.Text = "";
                // The downloaded file passes through ImpostaSfondoSlot, which imports it and
                // persists the choice like a file picked in the dialog.
                ImpostaSfondoSlot(idx, destPath);  // persiste subito (sopravvive a cambi cornice)
                AggiornaOverlaySfondi();
            }
            catch (Exception ex) {
                new BoothMessageBox(Traduci(A10().BU()) + ex.Message, "Errore", MessageBoxButton.OK, BoothMsgIcons.Error) { Owner = this }.ShowDialog();
            }
        }

        private void AggiornaOverlaySfondi()
        {
            int nValidi = 0;
            for (int i = 0; i < 6; i++)
            {
                int n    = i + 1;
                string p  = _session.SfondiPercorso[i] ?? A10().J();
                // A slot counts as valid only when its path is non-empty and the file exists.
                bool valido = !string.IsNullOrEmpty(p) && File.Exists(p);
                if (valido) nValidi++;

                // Thumbnail in overlay picker
                try {
                    // Each slot has two thumbnails, 400 px in the picker and 80 px in the switch.
                    // An error in one slot is swallowed, so the other slots still refresh.
                    if (FindName($"{A10().Bs()}{n}") is Image ti) {
                        if (valido) {
                            ti.Source = BitmapHelper.CaricaThumbnail(p, 400);
                            ti.Visibility = Visibility.Visible;
                        } else {
                            ti.Source = null; ti.Visibility = Visibility.Collapsed;
                        }
                    }
                    // Thumbnail nello switch
                    if (FindName($"{A10().BT()}{n}") is Image ws)
                        ws.Source = valido ? BitmapHelper.CaricaThumbnail(p, 80) : null;
                } catch { /* best-effort */ }
            }
            if (LblInfoSfondo != null)
            {
                // The count fills the placeholder of the translated text, shown in green; with no
                // valid slot a grey placeholder text is shown.
                LblInfoSfondo.Text = nValidi > 0
                    ? string.Format(Traduci(A10().BU()), nValidi)
                    : Traduci(A10().Bt());
                LblInfoSfondo.Foreground = nValidi > 0
                    ? System.Windows.Media.Brushes.LightGreen
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x77, 0x77, 0x77));
            }
            AggiornaBottoniSfondoSetup();
        }

        private void AggiornaBottoniSfondoSetup()
        {
            // The setup button of a slot is shown only when the slot is valid, with a 120 px
            // thumbnail.
            for (int i = 0; i < 6; i++)
            {
                int n      = i + 1;
                string p   = _session.SfondiPercorso[i] ?? A10().J();
                bool valid = !string.IsNullOrEmpty(p) && File.Exists(p);

                try {
                    if (FindName($"{A10().Bu()}{n}") is Button bp) {
                        bp.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
                        if (valid) {
                            if (FindName($"{A10().BV()}{n}") is Image thumb)
                                thumb.Source = BitmapHelper.CaricaThumbnail(p, 120);
                        }
                    }
                    // These buttons share their name prefix with the position buttons disabled in
                    // BloccaInterfacciaIA. Their 200 px thumbnail is set only for valid slots, so
                    // an invalid slot keeps its previous image.
                    if (FindName($"{A10().Bd()}{n}") is Button) {
                        if (valid) {
                            if (FindName($"{A10().Bv()}{n}") is Image thumbIn)
                                thumbIn.Source = BitmapHelper.CaricaThumbnail(p, 200);
                        }
                    }
                } catch { /* best-effort */ }
            }
        }
    }
}
