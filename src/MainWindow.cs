/*
 * Drives two animated waiting scenes and a lock overlay on the main window. The video wait scene
 * shows the session's final photo with a slow zoom and a sweeping light band. A per-frame
 * Rendering handler cycles the caption and background, and closes the scene as soon as the
 * session's photo path changes. The AI wait scene is prepared lazily on its first sized frame: it
 * cuts the original photo into a grid of cells, releases cells as particles in step with progress,
 * and paints them each frame into a half-resolution glow bitmap. AvviaRitornoAttesa reverses the
 * effect so particles fly into the result image, and returns a task that completes when that
 * return ends. The lock overlay resets its typed digits and highlights one of three mode buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
namespace Photobooth
{
public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        private void MostraVideoAttesa()
        {
            MainWindow.VideoFramesLoader stato = new MainWindow.VideoFramesLoader();
            // Closing any running scene first unhooks a previous Rendering handler, so showing the
            // scene again never leaves the handler subscribed twice.
            this.NascondiVideoAttesa();
            BitmapImage photo = global::Photobooth.Services.BitmapHelper.CaricaThumbnail(this._session.PathFinale, 1400);
            // If the thumbnail cannot be loaded or is narrower than MaxPackNormali pixels, the
            // scene stays hidden and no handler is registered.
            if (photo == null || photo.PixelWidth < MaxPackNormali)
            {
                return;
            }
            // _attVideoFoto marks the scene as active, because NascondiVideoAttesa does nothing
            // while it is null. It also holds the path the rendering handler compares with the
            // session.
            this._attVideoFoto = this._session.PathFinale;
            this._attVideoT = 0;
            // A zero last time tells the rendering handler that its next frame is the first, so it
            // uses a fixed 1/60 s step.
            this._attVideoUltimo = TimeSpan.Zero;
            this._attSfondoIdx = -1;
            this.VideoAttesaFoto.Source = photo;
            // Sizing the grid to the photo's pixel size keeps the zoom and the light overlay
            // aligned with the image.
            this.VideoAttesaFotoGriglia.Width = photo.PixelWidth;
            this.VideoAttesaFotoGriglia.Height = photo.PixelHeight;
            this.VideoAttesaLuce.Width = photo.PixelWidth * 0.28;
            // Zooms from 1 to 1.08 over 12 s with sine easing; AutoReverse makes a full in-and-out
            // cycle last 24 s.
            DoubleAnimation doubleAnimation = new DoubleAnimation(1, 1.08, new Duration(TimeSpan.FromSeconds(12.0)));
            doubleAnimation.AutoReverse = true;
            doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
            doubleAnimation.EasingFunction = new SineEase();
            DoubleAnimation doubleAnimation2 = doubleAnimation;
            this.VideoAttesaZoom.BeginAnimation(ScaleTransform.ScaleXProperty, doubleAnimation2);
            this.VideoAttesaZoom.BeginAnimation(ScaleTransform.ScaleYProperty, doubleAnimation2);
            // The light sweeps from 0.4 photo widths left of the image to 1.1 widths, so it enters
            // and leaves off-frame, then restarts without reversing every 2.8 s. For a 1000 px
            // photo it runs from -400 to 1100.
            this.VideoAttesaLucePos.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-(double)photo.PixelWidth * 0.4, photo.PixelWidth * 1.1, new Duration(TimeSpan.FromSeconds(2.8)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            });
            stato.video = Path.Combine(AppContext.BaseDirectory, "Assets", "AttesaScatto.mp4");
            // A cached background bitmap wins. Otherwise, only when nothing is shown yet, a JPEG
            // with the video's name is loaded; an existing source is kept as is.
            if (this._attSfondoBmp != null)
            {
                this.VideoAttesaSfondo.Source = this._attSfondoBmp;
            }
            else if (this.VideoAttesaSfondo.Source == null)
            {
                this.VideoAttesaSfondo.Source = global::Photobooth.Services.BitmapHelper.CaricaSafe(Path.ChangeExtension(stato.video, ".jpg"));
            }
            if (this._attVideoCaricamento == null)
            {
                // The frame loader starts only once per window; later calls keep the existing
                // task.
                this._attVideoCaricamento = Task.Run<List<byte[]>>(new Func<List<byte[]>>(stato.Load));
            }
            // Caption number 1 matches what the rendering handler computes at t = 0.
            this.TxtVideoAttesa.Text = this.Traduci("\U0001f3a5 GUARDA IN CAMERA 1");
            this.ScenaAttesaVideo.Visibility = Visibility.Visible;
            System.Windows.Media.CompositionTarget.Rendering += new EventHandler(this.VideoAttesa_Rendering);
        }

        /// <summary>
        /// Does nothing when the scene is not active. The marker is cleared before anything else,
        /// so the nested call made through IsVisibleChanged when the scene collapses returns at
        /// once.
        /// </summary>
        private void NascondiVideoAttesa()
        {
            if (this._attVideoFoto == null) return;
            this._attVideoFoto = null;
            System.Windows.Media.CompositionTarget.Rendering -= new EventHandler(this.VideoAttesa_Rendering);
            // Passing null removes the running animations, so the transforms go back to their base
            // values.
            this.VideoAttesaZoom.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            this.VideoAttesaZoom.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            this.VideoAttesaLucePos.BeginAnimation(TranslateTransform.XProperty, null);
            this.VideoAttesaFoto.Source = null;
            this.ScenaAttesaVideo.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Covers the scene becoming invisible by any other route, so the Rendering handler and
        /// animations are still released.
        /// </summary>
        private void ScenaAttesaVideo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!this.ScenaAttesaVideo.IsVisible)
            {
                this.NascondiVideoAttesa();
            }
        }

        private void VideoAttesa_Rendering(object sender, EventArgs eo)
        {
            global::System.TimeSpan renderingTime = ((RenderingEventArgs)((object)eo)).RenderingTime;
            // Rendering can fire more than once with the same RenderingTime; skipping repeats
            // keeps the scene clock from advancing twice per frame.
            if (renderingTime == this._attVideoUltimo) return;
            // The step is capped at 0.05 s, so a stall does not make the scene jump: a 200 ms gap
            // advances the clock by only 50 ms.
            double dt = ((this._attVideoUltimo == TimeSpan.Zero) ? (1.0 / 60.0) : Math.Min(0.05, (renderingTime - this._attVideoUltimo).TotalSeconds));
            this._attVideoUltimo = renderingTime;
            this._attVideoT += dt;
            try
            {
                // Se la sessione è cambiata, scena via subito.
                if (!string.Equals(this._session.PathFinale, this._attVideoFoto, StringComparison.OrdinalIgnoreCase))
                {
                    this.NascondiVideoAttesa();
                    return;
                }
                // Picks up the background bitmap once it becomes available after the scene opened.
                // The reference check avoids reassigning Source on every frame.
                if (this._attSfondoBmp != null && !object.ReferenceEquals(this.VideoAttesaSfondo.Source, this._attSfondoBmp))
                {
                    this.VideoAttesaSfondo.Source = this._attSfondoBmp;
                }
                this.AggiornaSfondoAttesa(this._attVideoT);
                // The caption number cycles 1 to 4 and changes every 4 s. At t = 9.5, (int)(2.375)
                // = 2, and 2 % 4 + 1 = 3; at t = 16 it is back to 1.
                this.TxtVideoAttesa.Text = this.Traduci("\U0001f3a5 GUARDA IN CAMERA " + (((int)(this._attVideoT / 4.0) % 4) + 1).ToString());
            }
            catch (Exception ex)
            {
                // Any failure is logged and the scene is closed, which also unhooks this handler
                // so the error does not repeat every frame.
                global::Photobooth.Services.AppLogger.Silent("scena attesa video", ex);
                this.NascondiVideoAttesa();
            }
        }

        private void Attesa_SizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            // The bottom band is 12.8% of the window height. At 1080 px it is 138, so the phase
            // text gets max(22, 34.5) = 34.5 and the percent text gets the larger of
            // AttesaVideoFps and 37.26.
            double num = Math.Round(sizeChangedEventArgs.NewSize.Height * 0.128);
            this.AttesaBandaGiu.Height = num;
            this.TxtAiFase.FontSize = Math.Max(22.0, num * 0.25);
            this.TxtAiPercent.FontSize = Math.Max(AttesaVideoFps, num * 0.27);
        }

        private void ImpostaProgressoAttesa(double num)
        {
            // Progress is divided by EffettiSwipeMinX and clamped to 0..1, so any value at or
            // above EffettiSwipeMinX counts as complete. AggiornaParticelle reads it to decide how
            // many cells to release.
            this._attProgresso = Math.Clamp(num / EffettiSwipeMinX, 0.0, 1.0);
        }

        private static ImageBrush CreaTramaGrana()
        {
            // The fixed seed 7 yields the same noise on every call.
            System.Random random = new System.Random(7);
            byte[] array = new byte[16384];
            random.NextBytes(array);
            // Gray8 uses one byte per pixel, so the stride is 128 bytes and the buffer holds 128 ×
            // 128 = 16384 bytes.
            BitmapSource bitmapSource = BitmapSource.Create(128, 128, 96.0, 96.0, PixelFormats.Gray8, null, array, 128);
            bitmapSource.Freeze();
            ImageBrush imageBrush = new ImageBrush(bitmapSource);
            imageBrush.TileMode = TileMode.Tile;
            // Each 128 px tile is stretched over 256 absolute units, so every noise pixel covers
            // two units.
            imageBrush.Viewport = new Rect(0.0, 0.0, 256.0, 256.0);
            imageBrush.ViewportUnits = BrushMappingMode.Absolute;
            return imageBrush;
        }

        private void PreparaAttesaAI()
        {
            // Set first, so preparation runs only once even when it returns early without a usable
            // photo.
            this._attPreparata = true;
            double larghezza = this.ScenaAttesaAI.ActualWidth;
            double altezza = this.ScenaAttesaAI.ActualHeight;
            // The glow bitmap is half the scene size, with a minimum of 1 px; DisegnaLuce halves
            // every coordinate to match.
            this._attLuce = new WriteableBitmap(Math.Max(1, (int)(larghezza / 2.0)), Math.Max(1, (int)(altezza / 2.0)), 96.0, 96.0, PixelFormats.Pbgra32, null);
            this.AttesaLuce.Source = this._attLuce;
            this.AttesaTitolo.FontSize = Math.Max(FpsMinimi, altezza * 0.042);
            if (this.AttesaGrana.Fill is ImageBrush grana)
            {
                // Uses the shared translate transform that the AI rendering handler jitters each
                // frame, so the grain flickers.
                grana.Transform = this._attGranaPos;
            }
            BitmapImage originale = File.Exists(this._session.PathOriginale) ? global::Photobooth.Services.BitmapHelper.CaricaSafe(this._session.PathOriginale) : null;
            if (originale == null || originale.PixelWidth < MaxPackNormali)
            {
                // Zero columns means there is no sheet; AggiornaParticelle and AvviaRitornoAttesa
                // both check for this and do nothing.
                this._attCo = 0;
                return;
            }
            // Fits the sheet within 52% of the width and 56% of the height, keeping the aspect
            // ratio. For a 1920×1080 scene and a 3:2 photo: width 998.4 gives height 665.6, which
            // is above 604.8, so the result is 907.2×604.8.
            double rapporto = originale.PixelWidth / (double)originale.PixelHeight;
            double larghezzaFoglio = larghezza * 0.52;
            double altezzaFoglio = larghezzaFoglio / rapporto;
            if (altezzaFoglio > altezza * 0.56)
            {
                altezzaFoglio = altezza * 0.56;
                larghezzaFoglio = altezzaFoglio * rapporto;
            }
            // Cells are at least 8 px, with about 44 across. Continuing the example: the side is
            // 20, giving 45 columns and 30 rows, and the sheet shrinks to whole cells, 900×600.
            this._attPasso = Math.Max(8, (int)(larghezzaFoglio / 44.0));
            this._attCo = (int)(larghezzaFoglio / this._attPasso);
            this._attRi = (int)(altezzaFoglio / this._attPasso);
            int foglioL = this._attCo * this._attPasso;
            int foglioA = this._attRi * this._attPasso;
            // Centred horizontally, with its vertical centre at 47% of the height. In the example
            // X = 510 and Y = round(207.6) = 208.
            this._attBox = new Rect(Math.Round((larghezza - foglioL) / 2.0), Math.Round(altezza * 0.47 - foglioA / 2.0), foglioL, foglioA);
            // Scaling to the exact sheet size and converting to Pbgra32 gives four premultiplied
            // bytes per pixel.
            FormatConvertedBitmap scalata = new FormatConvertedBitmap(new TransformedBitmap(originale, new ScaleTransform(foglioL / (double)originale.PixelWidth, foglioA / (double)originale.PixelHeight)), PixelFormats.Pbgra32, null, 0.0);
            // The copy is clamped to the scaled bitmap in case rounding makes it a pixel short;
            // any uncovered pixels stay zero, which is transparent.
            int copiaL = Math.Min(foglioL, scalata.PixelWidth);
            int copiaA = Math.Min(foglioA, scalata.PixelHeight);
            byte[] pixel = new byte[foglioL * foglioA * 4];
            scalata.CopyPixels(new Int32Rect(0, 0, copiaL, copiaA), pixel, foglioL * 4, 0);
            this._attFoglio = new WriteableBitmap(foglioL, foglioA, 96.0, 96.0, PixelFormats.Pbgra32, null);
            this._attFoglio.WritePixels(new Int32Rect(0, 0, foglioL, foglioA), pixel, foglioL * 4, 0);
            // Stores the centre pixel of each cell as one BGRA quad, in row-major order (index =
            // row × columns + column). Particles use this same Cella index. With a 20 px side,
            // cell (0,0) samples pixel (10,10).
            this._attColPrima = new byte[this._attCo * this._attRi * 4];
            for (int riga = 0; riga < this._attRi; riga++)
            {
                for (int colonna = 0; colonna < this._attCo; colonna++)
                {
                    int origine = ((riga * this._attPasso + this._attPasso / 2) * foglioL + colonna * this._attPasso + this._attPasso / 2) * 4;
                    Array.Copy(pixel, origine, this._attColPrima, (riga * this._attCo + colonna) * 4, 4);
                }
            }
            // Cells are released in descending order of the distance returned by DistanzaDaCentro.
            this._attOrdine = Enumerable.Range(0, this._attCo * this._attRi)
                .Select(i => this.DistanzaDaCentro(i))
                .OrderByDescending(t => t.Item2)
                .Select(t => t.Item1)
                .ToArray();
            // No cells have been released yet; AggiornaParticelle advances this through
            // _attOrdine.
            this._attRilasciate = 0;
            this.AttesaFoglio.Source = this._attFoglio;
            // The sheet, its shadow (12 px lower) and the result image share one box, so the
            // result appears exactly where the sheet was.
            Canvas.SetLeft(this.AttesaFoglio, this._attBox.X);
            Canvas.SetTop(this.AttesaFoglio, this._attBox.Y);
            this.AttesaFoglio.Width = foglioL;
            this.AttesaFoglio.Height = foglioA;
            Canvas.SetLeft(this.AttesaOmbra, this._attBox.X);
            Canvas.SetTop(this.AttesaOmbra, this._attBox.Y + 12.0);
            this.AttesaOmbra.Width = foglioL;
            this.AttesaOmbra.Height = foglioA;
            Canvas.SetLeft(this.AttesaDopo, this._attBox.X);
            Canvas.SetTop(this.AttesaDopo, this._attBox.Y);
            this.AttesaDopo.Width = foglioL;
            this.AttesaDopo.Height = foglioA;
            // Places the title below the box, with a gap of 3.5% of the height.
            this.AttesaTitolo.Margin = new Thickness(0.0, this._attBox.Bottom + altezza * 0.035, 0.0, 0.0);
        }

        private Task AvviaRitornoAttesa(BitmapSource dopo, string titolo)
        {
            // Returns an already completed task unless the scene is active, prepared, has cells
            // and is not already returning, so awaiting callers continue immediately.
            if (!this._attAttiva || !this._attPreparata || this._attCo == 0 || this._attRitorno)
            {
                return Task.CompletedTask;
            }
            this._attRitorno = true;
            // All return timings are measured from this moment on the scene clock.
            this._attTRitorno = this._attT;
            this._attFine = new TaskCompletionSource<bool>();
            double rapporto = this._attBox.Width / this._attBox.Height;
            // Centre-crops the result to the sheet's aspect. With a 900×600 box (ratio 1.5) and a
            // 4000×2000 result, the result is wider, so the crop is 3000 wide starting at x = 500,
            // at full height.
            Int32Rect taglio = dopo.PixelWidth / (double)dopo.PixelHeight > rapporto
                ? new Int32Rect((int)((dopo.PixelWidth - dopo.PixelHeight * rapporto) / 2.0), 0, (int)(dopo.PixelHeight * rapporto), dopo.PixelHeight)
                : new Int32Rect(0, (int)((dopo.PixelHeight - dopo.PixelWidth / rapporto) / 2.0), dopo.PixelWidth, (int)(dopo.PixelWidth / rapporto));
            // Scaling down to one pixel per cell gives each cell's target colour, in the same
            // row-major layout as _attColPrima.
            FormatConvertedBitmap celle = new FormatConvertedBitmap(new TransformedBitmap(new CroppedBitmap(dopo, taglio), new ScaleTransform(_attCo / (double)taglio.Width, _attRi / (double)taglio.Height)), PixelFormats.Pbgra32, null, 0.0);
            this._attColDopo = new byte[this._attCo * this._attRi * 4];
            celle.CopyPixels(new Int32Rect(0, 0, Math.Min(this._attCo, celle.PixelWidth), Math.Min(this._attRi, celle.PixelHeight)), this._attColDopo, this._attCo * 4, 0);
            this.AttesaDopo.Source = dopo;
            this.AttesaTitolo.Text = string.Join<char>(apa.bgt.bX(), titolo.ToUpperInvariant().ToCharArray());
            // Sheet and shadow go away; AggiornaParticelle later fades the result image in through
            // its opacity.
            this.AttesaFoglio.Visibility = Visibility.Collapsed;
            this.AttesaOmbra.Visibility = Visibility.Collapsed;
            // A flash from 0.85 opacity down to 0 over 0.6 s.
            this.AttesaLampo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.85, 0.0, new Duration(TimeSpan.FromSeconds(0.6))));
            this.BtnAnnullaAI.Visibility = Visibility.Collapsed;
            this.TxtAiPercent.Text = apa.bgt.J();
            this.TxtAiFase.Text = apa.bgt.J();
            double larghezza = this.ScenaAttesaAI.ActualWidth;
            double altezza = this.ScenaAttesaAI.ActualHeight;
            // Replaces any scatter particles still alive with exactly one particle per cell. Each
            // starts at the attraction point (50%, 45%) and targets its cell's top-left corner on
            // the sheet.
            this._attPart.Clear();
            for (int cella = 0; cella < this._attCo * this._attRi; cella++)
            {
                int colonna = cella % this._attCo;
                int riga = cella / this._attCo;
                // The delay is a random 0..0.7 plus half the normalised distance from (0.5, 0.42),
                // times 0.75, so outer cells tend to arrive later. For the corner cell, the
                // distance is 0.653; with a random 0.35 the delay is (0.35 + 0.327) × 0.75 ≈ 0.51
                // s.
                this._attPart.Add(new MainWindow.AttParticella
                {
                    X = larghezza * 0.5,
                    Y = altezza * 0.45,
                    Tx = this._attBox.X + colonna * this._attPasso,
                    Ty = this._attBox.Y + riga * this._attPasso,
                    Rit = (this._attRnd.NextDouble() * 0.7 + Math.Sqrt(Math.Pow(colonna / (double)this._attCo - 0.5, 2.0) + Math.Pow(riga / (double)this._attRi - 0.42, 2.0)) * 0.5) * 0.75,
                    Cella = cella
                });
            }
            return this._attFine.Task;
        }

        private void AttesaAI_Rendering(object sender, EventArgs eo)
        {
            TimeSpan renderingTime = ((RenderingEventArgs)eo).RenderingTime;
            if (renderingTime == this._attUltimo) return;
            // Same frame dedupe and 0.05 s cap as the video scene.
            double dt = ((this._attUltimo == TimeSpan.Zero) ? (1.0 / 60.0) : Math.Min(0.05, (renderingTime - this._attUltimo).TotalSeconds));
            this._attUltimo = renderingTime;
            this._attT += dt;
            try
            {
                if (!this._attPreparata)
                {
                    // Preparation needs the real layout size, so it waits until both dimensions
                    // reach SECONDI_MINIMI_PER_ANNULLA.
                    if (this.ScenaAttesaAI.ActualWidth < SECONDI_MINIMI_PER_ANNULLA || this.ScenaAttesaAI.ActualHeight < SECONDI_MINIMI_PER_ANNULLA)
                    {
                        return;
                    }
                    this.PreparaAttesaAI();
                }
                // A random offset up to the 256-unit tile size shifts the grain to any phase.
                this._attGranaPos.X = this._attRnd.NextDouble() * 256.0;
                this._attGranaPos.Y = this._attRnd.NextDouble() * 256.0;
                this.AggiornaSfondoAttesa(this._attT);
                // Particles update before the glow is drawn, so the glow shows this frame's
                // positions and releases.
                this.AggiornaParticelle(dt);
                this.DisegnaLuce();
            }
            catch (Exception ex)
            {
                global::Photobooth.Services.AppLogger.Silent(apa.bgt.bx(), ex);
                System.Windows.Media.CompositionTarget.Rendering -= new EventHandler(this.AttesaAI_Rendering);
                // Completing the pending task keeps a caller awaiting AvviaRitornoAttesa from
                // hanging after the handler is removed.
                this._attFine?.TrySetResult(true);
            }
        }

        private void AggiornaParticelle(double dt)
        {
            if (this._attCo == 0) return;
            double larghezza = this.ScenaAttesaAI.ActualWidth;
            double altezza = this.ScenaAttesaAI.ActualHeight;
            // Speeds, forces and distances are scaled relative to a 1280 px wide scene.
            double scala = larghezza / 1280.0;
            double centroX = larghezza * 0.5;
            double centroY = altezza * 0.45;
            if (this._attRitorno)
            {
                double trascorso = this._attT - this._attTRitorno;
                foreach (MainWindow.AttParticella particella in this._attPart)
                {
                    // Each particle's K stays 0 until 0.2 s plus its delay, then rises linearly to
                    // 1 over 0.7 s. With a 0.5 delay, K is 0.5 at 1.05 s and 1 at 1.4 s.
                    particella.K = Math.Clamp((trascorso - 0.2 - particella.Rit) / 0.7, 0.0, 1.0);
                }
                // The flags start each fade once: the result image at 2.0 s, the title at 2.3 s.
                if (trascorso > 2.0 && !this._attDopoVisibile)
                {
                    this._attDopoVisibile = true;
                    this.AttesaDopo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, new Duration(TimeSpan.FromSeconds(0.4))));
                }
                if (trascorso > 2.3 && !this._attTitoloVisibile)
                {
                    this._attTitoloVisibile = true;
                    this.AttesaTitolo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, new Duration(TimeSpan.FromSeconds(0.6))));
                }
                if (trascorso > AttesaRitornoSecondi)
                {
                    TaskCompletionSource<bool> fine = this._attFine;
                    if (fine == null) return;
                    // TrySetResult tolerates the many later frames that also pass this point.
                    fine.TrySetResult(true);
                }
                return;
            }
            // At full progress only 93% of the cells are released. With 45 × 30 = 1350 cells,
            // progress 0.5 gives (int)627.75 = 627. The count only grows, so lowering progress
            // restores nothing.
            int daRilasciare = (int)(this._attCo * this._attRi * 0.93 * this._attProgresso);
            if (daRilasciare > this._attRilasciate && this._attFoglio != null && this._attOrdine != null)
            {
                // One Lock covers the whole batch, since CancellaCella writes to the back buffer
                // directly; finally guarantees the unlock.
                this._attFoglio.Lock();
                try
                {
                    while (this._attRilasciate < daRilasciare)
                    {
                        // Follows the precomputed order, which lists cells by descending
                        // DistanzaDaCentro value.
                        int cella = this._attOrdine[this._attRilasciate++];
                        int colonna = cella % this._attCo;
                        int riga = cella / this._attCo;
                        this.CancellaCella(colonna * this._attPasso, riga * this._attPasso);
                        // The horizontal push goes in a random direction up to 30 × scale; the
                        // vertical one is always upward, 20 to 60 × scale.
                        double angolo = this._attRnd.NextDouble() * Math.PI * 2.0;
                        this._attPart.Add(new MainWindow.AttParticella
                        {
                            X = this._attBox.X + colonna * this._attPasso,
                            Y = this._attBox.Y + riga * this._attPasso,
                            Vx = Math.Cos(angolo) * 30.0 * scala,
                            Vy = (-20.0 - this._attRnd.NextDouble() * 40.0) * scala,
                            Cella = cella
                        });
                    }
                }
                finally
                {
                    this._attFoglio.Unlock();
                }
            }
            foreach (MainWindow.AttParticella particella in this._attPart)
            {
                particella.Eta += dt;
                double dx = centroX - particella.X;
                double dy = centroY - particella.Y;
                // Adding 1 keeps the division below from hitting zero when a particle reaches the
                // centre.
                double distanza = Math.Sqrt(dx * dx + dy * dy) + 1.0;
                // The pull toward the centre ramps up over the particle's first 2.2 s, to a
                // maximum of 420 × scale. Velocity is damped by 0.9 per second, and a sine/cosine
                // field adds a swirl that drifts with time.
                double forza = Math.Min(1.0, particella.Eta / 2.2) * 420.0 * scala;
                particella.Vx += (dx / distanza * forza - particella.Vx * 0.9) * dt;
                particella.Vy += (dy / distanza * forza - particella.Vy * 0.9) * dt;
                particella.Vx += Math.Sin(particella.Y * 0.02 / scala + this._attT * 2.0) * 40.0 * scala * dt;
                particella.Vy += Math.Cos(particella.X * 0.02 / scala + this._attT * 2.0) * 40.0 * scala * dt;
                particella.X += particella.Vx * dt;
                particella.Y += particella.Vy * dt;
                // Particles shrink as they approach: full size at 300 × scale away, never below
                // 0.15.
                particella.S = Math.Clamp(distanza / (300.0 * scala), 0.15, 1.0);
                // A particle dies within SECONDI_MINIMI_PER_ANNULLA × scale of the centre or after
                // 6 s. Removal waits until after the loop because the list cannot change while it
                // is being enumerated.
                if (distanza < SECONDI_MINIMI_PER_ANNULLA * scala || particella.Eta > 6.0)
                {
                    particella.Morta = true;
                }
            }
            this._attPart.RemoveAll(p => p.Morta);
        }

        /// <summary>
        /// Makes one cell-sized square of the sheet fully transparent. The caller must hold the
        /// bitmap's Lock. The sheet is a whole number of cells, so any cell's square stays inside
        /// the buffer.
        /// </summary>
        private unsafe void CancellaCella(int x, int y)
        {
            WriteableBitmap foglio = this._attFoglio;
            byte* buffer = (byte*)foglio.BackBuffer;
            for (int riga = 0; riga < this._attPasso; riga++)
            {
                new Span<byte>(buffer + (y + riga) * foglio.BackBufferStride + x * 4, this._attPasso * 4).Clear();
            }
            foglio.AddDirtyRect(new Int32Rect(x, y, this._attPasso, this._attPasso));
        }

        private unsafe void DisegnaLuce()
        {
            WriteableBitmap luce = this._attLuce;
            if (luce == null) return;
            int larghezzaLuce = luce.PixelWidth;
            int altezzaLuce = luce.PixelHeight;
            int stride = luce.BackBufferStride;
            double larghezza = this.ScenaAttesaAI.ActualWidth;
            double altezza = this.ScenaAttesaAI.ActualHeight;
            double centroX = larghezza * 0.5;
            double centroY = altezza * 0.45;
            luce.Lock();
            try
            {
                byte* buffer = (byte*)luce.BackBuffer;
                // The glow is rebuilt from scratch every frame: it is cleared, then the particle
                // squares are added on top.
                new Span<byte>(buffer, stride * altezzaLuce).Clear();
                if (this._attRitorno && this._attColDopo != null)
                {
                    double trascorso = this._attT - this._attTRitorno;
                    // After 2 s, particles that have arrived fade to zero over 0.5 s (at 2.25 s
                    // the factor is 0.5), leaving the result image visible. Particles still in
                    // flight keep 0.9.
                    double dissolvenza = trascorso > 2.0 ? Math.Max(0.0, 1.0 - (trascorso - 2.0) * 2.0) : 1.0;
                    foreach (MainWindow.AttParticella particella in this._attPart)
                    {
                        if (particella.K <= 0.0) continue;
                        // Cubic ease-in-out: K = 0.25 gives 0.0625, and K = 0.75 gives 0.9375.
                        double k = particella.K < 0.5 ? 4.0 * particella.K * particella.K * particella.K : 1.0 - Math.Pow(-2.0 * particella.K + 2.0, 3.0) / 2.0;
                        double x = centroX + (particella.Tx - centroX) * k;
                        double y = centroY + (particella.Ty - centroY) * k;
                        int indice = particella.Cella * 4;
                        double alfa = particella.K < 1.0 ? 0.9 : dissolvenza;
                        // The square grows from 30% to a full cell as it lands. Colour bytes are
                        // BGRA, so indice + 2 is red.
                        SommaQuadrato(buffer, stride, larghezzaLuce, altezzaLuce, x / 2.0, y / 2.0, this._attPasso * (0.3 + 0.7 * k) / 2.0, this._attColDopo[indice + 2], this._attColDopo[indice + 1], this._attColDopo[indice], alfa);
                    }
                }
                else if (this._attColPrima != null)
                {
                    foreach (MainWindow.AttParticella particella in this._attPart)
                    {
                        int indice = particella.Cella * 4;
                        // New particles start tinted toward a warm (255, 220, 160); the tint fades
                        // at EffettiSwipeRatio per second of age.
                        double calore = Math.Max(0.0, 1.0 - particella.Eta * EffettiSwipeRatio);
                        double rosso = this._attColPrima[indice + 2] + (255 - this._attColPrima[indice + 2]) * calore;
                        double verde = this._attColPrima[indice + 1] + (220 - this._attColPrima[indice + 1]) * calore;
                        double blu = this._attColPrima[indice] + (160 - this._attColPrima[indice]) * calore;
                        double lato = this._attPasso * particella.S / 2.0;
                        // During its first 0.5 s a particle also gets a larger halo, 4 px wider
                        // and shifted 2 px, whose alpha falls from 0.35 to 0.
                        if (particella.Eta < 0.5)
                        {
                            SommaQuadrato(buffer, stride, larghezzaLuce, altezzaLuce, particella.X / 2.0 - 2.0, particella.Y / 2.0 - 2.0, lato + 4.0, 255.0, 190.0, 110.0, 0.35 * (1.0 - particella.Eta * 2.0));
                        }
                        SommaQuadrato(buffer, stride, larghezzaLuce, altezzaLuce, particella.X / 2.0, particella.Y / 2.0, lato, rosso, verde, blu, 0.85 * Math.Min(1.0, particella.S + 0.2));
                    }
                }
                luce.AddDirtyRect(new Int32Rect(0, 0, larghezzaLuce, altezzaLuce));
            }
            finally
            {
                luce.Unlock();
            }
        }

        /// <summary>
        /// Adds a square of colour into a Pbgra32 buffer. The colour is premultiplied (channel ×
        /// alpha) and each byte saturates at 255. The square is clipped to the bitmap and is at
        /// least 1 px. With alpha 0.5 and red 200, it adds 100 to red and 127 to alpha.
        /// </summary>
        private static unsafe void SommaQuadrato(byte* buffer, int stride, int larghezza, int altezza, double x, double y, double lato, double rosso, double verde, double blu, double alfa)
        {
            int x0 = Math.Max(0, (int)x);
            int y0 = Math.Max(0, (int)y);
            int x1 = Math.Min(larghezza, (int)(x + Math.Max(1.0, lato)));
            int y1 = Math.Min(altezza, (int)(y + Math.Max(1.0, lato)));
            if (x0 >= x1 || y0 >= y1 || alfa <= 0.0) return;
            int a = (int)(alfa * 255.0);
            int r = (int)(rosso * alfa);
            int g = (int)(verde * alfa);
            int b = (int)(blu * alfa);
            for (int riga = y0; riga < y1; riga++)
            {
                byte* p = buffer + riga * stride + x0 * 4;
                for (int colonna = x0; colonna < x1; colonna++)
                {
                    p[0] = (byte)Math.Min(255, p[0] + b);
                    p[1] = (byte)Math.Min(255, p[1] + g);
                    p[2] = (byte)Math.Min(255, p[2] + r);
                    p[3] = (byte)Math.Min(255, p[3] + a);
                    p += 4;
                }
            }
        }

        private void MostraBlocco()
        {
            // Opening the overlay always starts with empty digits and no error shown, then applies
            // the current mode.
            this._bloccoCifre = apa.bgt.J();
            this.TxtBloccoNota.Text = this._bloccoNota;
            this.TxtBloccoErrore.Visibility = Visibility.Collapsed;
            this.ProponiOrariBlocco();
            this.ImpostaModoBlocco(this._bloccoAlleOre);
            this.OverlayBlocco.Visibility = Visibility.Visible;
        }

        private void NascondiBlocco()
        {
            // The keyboard is closed before the overlay is hidden.
            this.ChiudiTastiera();
            this.OverlayBlocco.Visibility = Visibility.Collapsed;
        }

        private void BtnBloccoModo_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is compared with two strings: one selects the programmed mode, the
            // other sets the alleOre flag.
            string modo = (string)((Button)sender).Tag;
            this._bloccoProg = modo == apa.bgt.bY();
            this.ImpostaModoBlocco(modo == apa.bgt.by());
        }

        private void ImpostaModoBlocco(bool alleOre)
        {
            // Switching between the two timed modes clears the typed digits; re-selecting the same
            // mode keeps them.
            if (alleOre != this._bloccoAlleOre)
            {
                this._bloccoCifre = apa.bgt.J();
            }
            this._bloccoAlleOre = alleOre;
            Brush attivo = (Brush)this.FindResource(apa.bgt.bZ());
            Brush spento = (Brush)this.FindResource(apa.bgt.bz());
            // Exactly one button is highlighted: the programmed mode overrides both timed buttons.
            foreach ((Button pulsante, bool scelto) in new (Button, bool)[]
            {
                (this.BtnBloccoTra, !this._bloccoProg && !alleOre),
                (this.BtnBloccoAlle, !this._bloccoProg && alleOre),
                (this.BtnBloccoProg, this._bloccoProg)
            })
            {
                pulsante.Background = scelto ? attivo : spento;
                pulsante.BorderBrush = scelto ? attivo : (Brush)this.FindResource(apa.bgt.CA());
                pulsante.Foreground = scelto ? Brushes.White : (Brush)this.FindResource(apa.bgt.Ca());
            }
            // Programmed mode swaps the digit panel for the times panel and refreshes it; the
            // digit display is updated in either mode.
            this.PnlBloccoCifre.Visibility = this._bloccoProg ? Visibility.Collapsed : Visibility.Visible;
            this.PnlBloccoOrari.Visibility = this._bloccoProg ? Visibility.Visible : Visibility.Collapsed;
            this.TxtBloccoDesc.Text = this.Traduci(this._bloccoProg ? apa.bgt.Cb() : apa.bgt.CB());
            if (this._bloccoProg)
            {
                this.AggiornaPannelloOrariBlocco();
            }
            this.AggiornaCifreBlocco();
        }
    }
}
