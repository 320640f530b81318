/*
 * Implements the frame editor's decoration choice, logo resizing and rotation, frame saving, and
 * the PNG mode, where a transparent PNG is loaded as a frame whose holes come from its alpha
 * channel. PNG mode is active whenever _ecPng is set: CaricaPngCornice enters it, ScaricaPng
 * leaves it, and both SalvaCornice and AggiornaPannelliPng branch on it. Saving a PNG frame writes
 * two sidecars next to the image, a copy of the source and a JSON metadata file. LeggiMetaPng
 * returns the metadata only when both sidecars exist, so a later load starts again from the
 * untouched source and reapplies the stored edits. The file ends with the handler that opens the
 * statistics overlay.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Photobooth.Services;
using Photobooth.Models;
using Color = System.Windows.Media.Color;
using Mat = OpenCvSharp.Mat;
using Rect = OpenCvSharp.Rect;
using Scalar = OpenCvSharp.Scalar;

namespace Photobooth
{
    public partial class MainWindow
    {
        /// <summary>
        /// Puts back the windows found automatically. It clones them, so later edits to _ecFinestre
        /// cannot change the stored copy. Nothing happens while work is running or before a raw
        /// image exists.
        /// </summary>
        private void RipristinaFinestreAi_Click(object sender, RoutedEventArgs e)
        {
            if (_ecLavoro || _ecGrezza == null) return;
            _ecFinestre = (Rect[])_ecFinestreAi.Clone();
            AggiornaAnteprimaEc();
        }

        /// <summary>
        /// Builds two choice buttons, one for no decoration and one for decoration, each showing a
        /// miniature of the current frame shape with grey window holes.
        /// </summary>
        private void PopolaSceltaDecor()
        {
            PnlEcDecor.Children.Clear();
            foreach (var (valore, etichetta) in new[] { (Testi.ValoreNo(), Testi.EtichettaDecorNo()), (Testi.ValoreSi(), Testi.EtichettaDecorSi()) })
            {
                Button pulsante = BottoneScelta(Testi.Nessuno(), valore, SceltaDecor_Click, 0, 150, 15);
                pulsante.Padding = new Thickness(8);
                FormaCornice forma = _ecForma;
                // The scale factor fits the shape inside a 170 by 92 box while keeping its
                // proportions. For example, an 1800 by 1200 shape gives min(0.094, 0.077) = 0.077,
                // so the miniature is about 138 by 92.
                double k = Math.Min(170.0 / forma.W, 92.0 / forma.H);
                var anteprima = new Canvas
                {
                    Width = forma.W * k,
                    Height = forma.H * k,
                    ClipToBounds = true,
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = new LinearGradientBrush(Color.FromRgb(251, 227, 234), Color.FromRgb(251, GracePeriodOre, 210), FpsMinimi)
                };
                foreach (Rect finestra in forma.Finestre)
                {
                    var buco = new Border
                    {
                        Width = finestra.Width * k,
                        Height = finestra.Height * k,
                        Background = new SolidColorBrush(Color.FromRgb(142, 149, 163))
                    };
                    Canvas.SetLeft(buco, finestra.X * k);
                    Canvas.SetTop(buco, finestra.Y * k);
                    anteprima.Children.Add(buco);
                }
                // Only the "yes" preview gets the extra decorations drawn over the windows.
                DisegnaDecorAnteprima(anteprima, k, valore == Testi.ValoreSi(), 1);
                var contenuto = new StackPanel();
                contenuto.Children.Add(anteprima);
                contenuto.Children.Add(new TextBlock
                {
                    Text = Traduci(etichetta),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                });
                pulsante.Content = contenuto;
                AutomationProperties.SetName(pulsante, Traduci(etichetta));
                PnlEcDecor.Children.Add(pulsante);
            }
            // The highlight follows the current _ecSopra flag, so the choice already made stays
            // marked when the panel is rebuilt.
            EvidenziaScelta(PnlEcDecor, _ecSopra ? Testi.ValoreSi() : Testi.ValoreNo());
            AggiornaBadgeDecor();
        }

        /// <summary>
        /// Lays decorations on a staggered grid with a step of twice the tile size, shifting every
        /// other row by one tile. A tile is kept only if its padded square lies inside the shape
        /// and touches no window. With sopra set, two larger tiles are also placed on each window.
        /// </summary>
        private void DisegnaDecorAnteprima(Canvas dove, double k, bool sopra, double opacita)
        {
            FormaCornice forma = _ecForma;
            // The tile is a ninth of the shorter side. For an 1800 by 1200 shape that is 133, so
            // rows fall at y = 66, 332, 598 and so on, and the row at 332 is shifted right by 133.
            int lato = Math.Min(forma.W, forma.H) / 9;
            Color[] colori = { Color.FromRgb(224, 69, 123), Color.FromRgb(GracePeriodOre, 165, 58), Color.FromRgb(0, 201, 167) };
            // The counter is passed by ref to every DisegnaDecoro call, so the count carries on
            // across the grid and the window loops.
            int n = 0;
            for (int y = lato / 2; y < forma.H; y += lato * 2)
            {
                for (int x = lato / 2 + y / (lato * 2) % 2 * lato; x < forma.W; x += lato * 2)
                {
                    var q = new Rect(x - lato / 2 - CorniciRecentiMax, y - lato / 2 - CorniciRecentiMax, lato + 24, lato + 24);
                    if (q.X >= 0 && q.Y >= 0 && q.Right <= forma.W && q.Bottom <= forma.H && !forma.Finestre.Any(f => f.IntersectsWith(q)))
                        DisegnaDecoro(dove, k, opacita, colori, ref n, x, y, lato);
                }
            }
            if (!sopra) return;
            foreach (Rect finestra in forma.Finestre)
            {
                // The tiles at each window's top-left and bottom-right corners are 1.5 times
                // larger and sit a third of a tile inside the window. They skip the intersection
                // test used for the background grid.
                DisegnaDecoro(dove, k, opacita, colori, ref n, finestra.X + lato / 3, finestra.Y + lato / 3, lato * 3 / 2);
                DisegnaDecoro(dove, k, opacita, colori, ref n, finestra.Right - lato / 3, finestra.Bottom - lato / 3, lato * 3 / 2);
            }
        }

        private void AggiornaBadgeDecor()
        {
            TxtEcBadgeDecor.Text = Testi.PrefissoBadgeDecor() + Traduci(_ecSopra ? Testi.EtichettaDecorSi() : Testi.EtichettaDecorNo());
            // The badge shows only on step 3 and never in PNG mode.
            PnlEcBadgeDecor.Visibility = _ecPasso == 3 && !InPngEc ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Resizes the logo from the slider while keeping its aspect ratio and centre. The width is
        /// clamped to between 60 and half the shape width, and the position is clamped so the logo
        /// stays inside the shape. For example, a 200 by 100 logo centred at (500,300) set to 300
        /// becomes 300 by 150 at (350,225).
        /// </summary>
        private void SliderEcLogo_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns at once while _ecLogoSync is set, or when no logo is active or loaded.
            if (_ecLogoSync || !_ecLogoOn || _ecLogo == null || _ecLogoImg == null) return;
            Rect attuale = EcLogoRegola();
            int largo = (int)Math.Round(Math.Clamp(e.NewValue, 60, _ecForma.W / 2.0));
            // The height is kept at least 1, so a very flat logo never gets a zero height.
            int alto = Math.Max(1, (int)Math.Round((double)largo * attuale.Height / attuale.Width));
            int cx = attuale.X + attuale.Width / 2;
            int cy = attuale.Y + attuale.Height / 2;
            _ecLogoPos = new Rect(
                Math.Clamp(cx - largo / 2, 0, Math.Max(0, _ecForma.W - largo)),
                Math.Clamp(cy - alto / 2, 0, Math.Max(0, _ecForma.H - alto)),
                largo, alto);
            // Only the logo image is moved, using the scale from shape pixels to preview units, so
            // no full preview refresh is needed.
            double scala = GridEcAnteprima.Width / _ecForma.W;
            _ecLogoImg.Width = largo * scala;
            _ecLogoImg.Height = alto * scala;
            Canvas.SetLeft(_ecLogoImg, _ecLogoPos.X * scala);
            Canvas.SetTop(_ecLogoImg, _ecLogoPos.Y * scala);
        }

        private void RuotaLogo_Click(object sender, RoutedEventArgs e)
        {
            if (!_ecLogoOn || _ecLogoImg == null) return;
            // Snaps the angle to the nearest multiple of EffettiSwipeMinX, advances one step and
            // wraps at 360.
            _ecLogoAngolo = (Math.Round(_ecLogoAngolo / EffettiSwipeMinX) * EffettiSwipeMinX + EffettiSwipeMinX) % 360;
            _ecLogoImg.RenderTransform = new RotateTransform(_ecLogoAngolo);
        }

        private void ScalaLogo_Click(object sender, RoutedEventArgs e)
        {
            if (!_ecLogoOn || _ecLogo == null) return;
            // The button Tag chooses the direction: enlarge multiplies by 1.2 and anything else
            // divides by 1.2. A width of 100 becomes 120 or 83, still clamped to between 60 and
            // half the shape width.
            double fattore = (string)((Button)sender).Tag == Testi.TagIngrandisci() ? 1.2 : 1 / 1.2;
            Rect attuale = EcLogoRegola();
            int largo = (int)Math.Round(Math.Clamp(attuale.Width * fattore, 60, _ecForma.W / 2.0));
            int alto = (int)Math.Round((double)largo * attuale.Height / attuale.Width);
            int cx = attuale.X + attuale.Width / 2;
            int cy = attuale.Y + attuale.Height / 2;
            _ecLogoPos = new Rect(
                Math.Clamp(cx - largo / 2, 0, Math.Max(0, _ecForma.W - largo)),
                Math.Clamp(cy - alto / 2, 0, Math.Max(0, _ecForma.H - alto)),
                largo, alto);
            AggiornaAnteprimaEc();
        }

        /// <summary>
        /// Composes the frame and stamps the logo onto it when one is active, then writes a PNG
        /// into the frames folder. It then refreshes the frame list and selects the new file in the
        /// session. Any exception is logged, shown to the user and returned as false.
        /// </summary>
        private bool SalvaCornice()
        {
            try
            {
                // The using block disposes the composed Mat after it is written, whether the write
                // succeeds or throws.
                using (Mat cornice = CorniceServerAttuale())
                {
                    if (_ecLogoOn && _ecLogo != null)
                    {
                        EditorCornice.AppoggiaLogo(cornice, _ecLogo, EcLogoRegola(), _ecLogoAngolo);
                        SalvaEcLogoRegola();
                    }
                    string cartella = AppPaths.CombineDir(Testi.CartellaCornici());
                    string data = DateTime.Now.ToString(Testi.FormatoData());
                    // Editor frames are named with the prefix, the shape id, the timestamp and, if
                    // present, the proposal id. PNG-mode frames use their own prefix and the
                    // timestamp only, and CorniceSelezionabile tells the two apart by these
                    // prefixes.
                    string nome = !InPngEc
                        ? Testi.PrefissoCornice() + _ecForma.Id + Testi.SeparatoreData() + data
                            + (_ecPropostaId != Testi.Nessuno() ? Testi.SeparatoreProposta() + _ecPropostaId : Testi.Nessuno())
                            + Testi.EstensionePng()
                        : Testi.PrefissoCornicePng() + data + Testi.EstensionePng();
                    string percorso = Path.Combine(cartella, nome);
                    OpenCvSharp.Cv2.ImWrite(percorso, cornice, (int[]?)null);
                    // The metadata is written after the image, because its sidecar names are built
                    // from the final path.
                    if (InPngEc) SalvaMetaPng(percorso);
                    AppLogger.Info(Testi.LogCorniceSalvata() + Path.GetFileName(percorso) + Testi.LogCorniceLogo()
                        + (_ecLogoOn ? Testi.ValoreSi() : Testi.ValoreNo()) + Testi.LogChiusura());
                    _corniceAMano = true;
                    AggiornaCornici();
                    ImpostaCorniceInSession(percorso);
                    MostraAvviso(Traduci(Testi.MsgCorniceSalvata()), 5);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(Testi.LogSalvataggioFallito(), ex);
                MostraErrore(Traduci(Testi.MsgSalvataggioFallito()), null);
                return false;
            }
        }

        /// <summary>
        /// Computes luminance with the 0.299/0.587/0.114 weights. A colour counts as dark below 110
        /// and as light above 150, so mid-grey #808080 (128) is neither. A colour string that
        /// cannot be parsed returns false.
        /// </summary>
        private static bool ColoreEstremo(string colore, bool scuro)
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(colore);
                double luminanza = c.R * 0.299 + c.G * 0.587 + c.B * 0.114;
                return scuro ? luminanza < 110 : luminanza > 150;
            }
            catch
            {
                return false;
            }
        }

        private bool InPngEc => _ecPng != null;

        /// <summary>
        /// Returns metadata only when both the metadata sidecar and the source copy exist. A
        /// missing file gives null, and an unreadable or malformed one is logged quietly and also
        /// gives null.
        /// </summary>
        private static MetaPngCornice? LeggiMetaPng(string percorso)
        {
            try
            {
                return File.Exists(percorso + Testi.EstensioneMeta()) && File.Exists(percorso + Testi.EstensioneOriginale())
                    ? JsonSerializer.Deserialize<MetaPngCornice>(File.ReadAllText(percorso + Testi.EstensioneMeta()))
                    : null;
            }
            catch (Exception ex)
            {
                AppLogger.Silent(Testi.LogMetaIlleggibile(), ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the source PNG next to the saved frame, overwriting any copy already there. It
        /// also serialises windows and the logo rectangle as [x,y,w,h] arrays and the chosen empty
        /// colour as three channel values in the Scalar's order. A logo rectangle with zero width
        /// is stored as null. Failures only log a warning, so the frame save itself still succeeds.
        /// </summary>
        private void SalvaMetaPng(string percorso)
        {
            try
            {
                File.Copy(_ecPngOrigine, percorso + Testi.EstensioneOriginale(), true);
                Rect logoPos = _ecLogoPos;
                int[][] finestre = _ecFinestre.Select(f => new[] { f.X, f.Y, f.Width, f.Height }).ToArray();
                Scalar? vuotoMio = _ecVuotoMio;
                int[]? vuoto = vuotoMio.HasValue
                    ? new[] { (int)vuotoMio.Value.Val0, (int)vuotoMio.Value.Val1, (int)vuotoMio.Value.Val2 }
                    : null;
                var meta = new MetaPngCornice(finestre, vuoto, _ecPngPulito, _ecLogoOn, _ecLogoPercorso,
                    logoPos.Width > 0 ? new[] { logoPos.X, logoPos.Y, logoPos.Width, logoPos.Height } : null,
                    _ecLogoAngolo);
                File.WriteAllText(percorso + Testi.EstensioneMeta(), JsonSerializer.Serialize(meta));
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Testi.LogMetaNonScritto() + ex.Message);
            }
        }

        /// <summary>
        /// Returns the session's frame path only when it is an existing .png file that is not a
        /// factory layout. Files with the editor-frame prefix are rejected unless they also carry
        /// the PNG-frame prefix.
        /// </summary>
        private string? CorniceSelezionabile()
        {
            string percorso = _session.PercorsoCornice;
            if (string.IsNullOrEmpty(percorso) || !File.Exists(percorso)
                || !percorso.EndsWith(Testi.EstensionePng(), StringComparison.OrdinalIgnoreCase))
                return null;
            string nome = Path.GetFileName(percorso);
            if (LayoutDiFabbrica.Contains(nome, StringComparer.OrdinalIgnoreCase)) return null;
            if (nome.StartsWith(Testi.PrefissoCornice(), StringComparison.OrdinalIgnoreCase)
                && !nome.StartsWith(Testi.PrefissoCornicePng(), StringComparison.OrdinalIgnoreCase))
                return null;
            return percorso;
        }

        /// <summary>
        /// When metadata exists, it loads the saved source copy rather than the composed frame, so
        /// stored edits are reapplied to clean pixels. The image must have an alpha channel and at
        /// least one hole found from it. Otherwise the Mat is released and false is returned, and
        /// no editor state has been changed yet.
        /// </summary>
        private bool CaricaPngCornice(string percorso)
        {
            try
            {
                MetaPngCornice? meta = LeggiMetaPng(percorso);
                string origine = meta != null ? percorso + Testi.EstensioneOriginale() : percorso;
                var png = new Mat(origine, OpenCvSharp.ImreadModes.Unchanged);
                if (png.Empty() || png.Channels() < 4)
                {
                    png.Dispose();
                    return false;
                }
                Rect[] buchi = TrovaDaCanaleAlpha(png).ToArray();
                if (buchi.Length == 0)
                {
                    png.Dispose();
                    return false;
                }
                // Cleaning is reapplied to the freshly loaded source when the metadata records it.
                if (meta?.Pulito == true) EditorCornice.PulisciVelo(png, buchi);
                // The previous PNG is disposed before the reference is replaced.
                _ecPng?.Dispose();
                _ecPng = png;
                _ecPngOrigine = origine;
                _ecPngPulito = meta?.Pulito ?? false;
                _ecPngBuchi = buchi;
                int[]? vuoto = meta?.Vuoto;
                // Any stored colour that is not exactly three values is ignored, and automatic
                // colour is used instead.
                _ecVuotoMio = vuoto == null || vuoto.Length != 3 ? null : new Scalar(vuoto[0], vuoto[1], vuoto[2]);
                _ecContagocce = false;
                // The last two size values are the image dimensions rounded down to a multiple of
                // 16, so 1000 becomes 992.
                _ecForma = new FormaCornice(Testi.IdFormaPng(), png.Width, png.Height, (Rect[])buchi.Clone(), default(Rect), false,
                    png.Width / 16 * 16, png.Height / 16 * 16, null, null);
                _ecGrezza?.Dispose();
                _ecGrezza = new Mat();
                // The raw image keeps the pixels without alpha, as a BGR copy of the PNG.
                OpenCvSharp.Cv2.CvtColor(png, _ecGrezza, OpenCvSharp.ColorConversionCodes.BGRA2BGR);
                // Windows come from the metadata when it has any. Otherwise they are the detected
                // holes, which are also kept as the reset copy.
                _ecFinestre = meta?.Finestre != null && meta.Finestre.Length > 0
                    ? meta.Finestre.Select(f => new Rect(f[0], f[1], f[2], f[3])).ToArray()
                    : (Rect[])buchi.Clone();
                _ecFinestreAi = (Rect[])buchi.Clone();
                _ecPropostaId = Testi.Nessuno();
                _ecPropSopra = false;
                string? logo = meta?.Logo;
                // The logo is reloaded only if its file still exists, and it counts as on only
                // when loading left a logo.
                if (logo != null && File.Exists(logo)) CaricaLogoEc(logo);
                _ecLogoOn = meta?.LogoOn == true && _ecLogo != null;
                int[]? logoPos = meta?.LogoPos;
                _ecLogoPos = logoPos == null || logoPos.Length != 4 ? default(Rect) : new Rect(logoPos[0], logoPos[1], logoPos[2], logoPos[3]);
                // Without metadata, the current logo angle is left as it was.
                if (meta != null) _ecLogoAngolo = meta.LogoAngolo;
                AppLogger.Info(Testi.LogPngCaricato() + Path.GetFileName(percorso) + Testi.LogPngBuchi() + buchi.Length
                    + Testi.LogPngMeta() + (meta != null ? Testi.LogPngConMeta() : Testi.Nessuno()) + Testi.LogChiusura());
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Testi.LogPngNonCaricato() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Leaves PNG mode and turns the eyedropper off, restoring the default cursor.
        /// </summary>
        private void ScaricaPng()
        {
            _ecPng?.Dispose();
            _ecPng = null;
            _ecPngBuchi = Array.Empty<Rect>();
            _ecContagocce = false;
            GridEcAnteprima.Cursor = null;
        }

        private void NuovaCornice_Click(object sender, RoutedEventArgs e)
        {
            if (_ecLavoro) return;
            ScaricaPng();
            _ecGrezza?.Dispose();
            _ecGrezza = null;
            _ecFinestre = Array.Empty<Rect>();
            // Starts from the last shape id saved on disk. If that file is missing or the id is
            // unknown, it falls back to the first built-in shape.
            _ecForma = FormaDaId(File.Exists(UltimaFormaEcFile) ? File.ReadAllText(UltimaFormaEcFile).Trim() : Testi.Nessuno())
                ?? EditorCornice.Forme[0];
            CaricaLogoEc(UltimoLogoSalvato());
            RipristinaEditor();
            EcVaiPasso(1, false);
        }

        private void AggiornaPannelliPng()
        {
            bool png = InPngEc;
            PnlEcPng.Visibility = png ? Visibility.Visible : Visibility.Collapsed;
            BrdEcTagPng.Visibility = png ? Visibility.Visible : Visibility.Collapsed;
            PnlEcPassi.Visibility = png ? Visibility.Collapsed : Visibility.Visible;
            PnlEcCardDecor.Visibility = png ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumn(PnlEcCardLogo, png ? 0 : 1);
            Grid.SetColumnSpan(PnlEcCardLogo, png ? 2 : 1);
            // In PNG mode the logo card spans both columns with no left margin, because the
            // decoration card is hidden.
            PnlEcCardLogo.Margin = new Thickness(png ? 0 : CorniciRecentiMax, 0, 0, 0);
            Visibility visibilitaTesti = png ? Visibility.Collapsed : Visibility.Visible;
            TxtEcStato.Visibility = TxtEcCosto.Visibility = visibilitaTesti;
            if (png) TxtEcCostoInfo.Visibility = Visibility.Collapsed;
            if (!png) return;
            PnlEcCardRiep.Visibility = Visibility.Collapsed;
            PnlEcCardProposte.Visibility = Visibility.Collapsed;
            TxtEcStato.Text = TxtEcCosto.Text = TxtEcCostoInfo.Text = Testi.Nessuno();
            // The veil-cleaning panel appears only when the holes are detected as veiled, and the
            // empty-area panel only when the windows leave part of a hole uncovered.
            PnlEcVelo.Visibility = EditorCornice.BuchiVelati(_ecPng, _ecPngBuchi) ? Visibility.Visible : Visibility.Collapsed;
            PnlEcVuoto.Visibility = EditorCornice.VuotoScoperto(_ecPngBuchi, _ecFinestre, _ecPng.Width, _ecPng.Height)
                ? Visibility.Visible : Visibility.Collapsed;
            Scalar vuoto = _ecVuotoMio ?? EditorCornice.ColoreVuotoAuto(_ecPng, _ecPngBuchi);
            // Scalar channels are in BGR order, so they are reversed into the RGB swatch.
            BrdEcVuotoColore.Background = new SolidColorBrush(Color.FromRgb((byte)vuoto.Val2, (byte)vuoto.Val1, (byte)vuoto.Val0));
            // "Custom" stays highlighted while the eyedropper is armed, even before a colour has
            // been picked.
            EvidenziaScelta(PnlEcVuotoScelte, _ecContagocce || _ecVuotoMio.HasValue ? Testi.TagVuotoMio() : Testi.TagVuotoAuto());
        }

        private void PulisciVelo_Click(object sender, RoutedEventArgs e)
        {
            if (_ecLavoro || _ecPng == null) return;
            // Cleans the loaded PNG in place and records the flag, so a reload of the saved frame
            // reapplies the cleaning.
            EditorCornice.PulisciVelo(_ecPng, _ecPngBuchi);
            _ecPngPulito = true;
            AppLogger.Info(Testi.LogVeloPulito());
            MostraAvviso(Traduci(Testi.MsgVeloPulito()), 3);
            AggiornaAnteprimaEc();
        }

        private void VuotoAuto_Click(object sender, RoutedEventArgs e)
        {
            _ecVuotoMio = null;
            _ecContagocce = false;
            GridEcAnteprima.Cursor = null;
            AggiornaAnteprimaEc();
        }

        private void Contagocce_Click(object sender, RoutedEventArgs e)
        {
            _ecContagocce = true;
            GridEcAnteprima.Cursor = Cursors.Cross;
            MostraAvviso(Traduci(Testi.MsgContagocce()), 3);
            AggiornaPannelliPng();
        }

        /// <summary>
        /// Maps the click from preview units to image pixels and clamps it inside the image. For
        /// example, in a 600-wide preview of an 1800-wide image, x = 200 maps to pixel 600.
        /// </summary>
        private void GridEcAnteprima_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_ecContagocce || _ecPng == null) return;
            e.Handled = true;
            var punto = e.GetPosition(GridEcAnteprima);
            int x = Math.Clamp((int)(punto.X / GridEcAnteprima.Width * _ecPng.Width), 0, _ecPng.Width - 1);
            int y = Math.Clamp((int)(punto.Y / GridEcAnteprima.Height * _ecPng.Height), 0, _ecPng.Height - 1);
            OpenCvSharp.Vec4b pixel = _ecPng.At<OpenCvSharp.Vec4b>(y, x);
            // Pixels with alpha below 128 are rejected. The hint is shown again and the eyedropper
            // stays armed.
            if (pixel.Item3 < 128)
            {
                MostraAvviso(Traduci(Testi.MsgContagocce()), 3);
                return;
            }
            _ecVuotoMio = new Scalar(pixel.Item0, pixel.Item1, pixel.Item2);
            _ecContagocce = false;
            GridEcAnteprima.Cursor = null;
            AggiornaAnteprimaEc();
        }

        /// <summary>
        /// Adds at most 6 windows. It tries a size of 0.33 of the longer side, then 0.22, with the
        /// height set to two thirds of the width. It scans a 20-pixel grid inside a 20-pixel border
        /// and takes the first spot whose rectangle, grown by 20 on every side, overlaps no
        /// existing window. For 1800 by 1200 the first attempt is 594 by 396.
        /// </summary>
        private void AggiungiFinestra_Click(object sender, RoutedEventArgs e)
        {
            if (_ecLavoro || _ecPng == null) return;
            if (_ecFinestre.Length >= 6)
            {
                MostraErrore(string.Format(Traduci(Testi.MsgTroppeFinestre()), 6), null);
                return;
            }
            int larghezza = _ecPng.Width;
            int altezza = _ecPng.Height;
            foreach (double quota in new[] { 0.33, 0.22 })
            {
                int w = (int)(Math.Max(larghezza, altezza) * quota);
                int h = w * 2 / 3;
                for (int y = 20; y + h <= altezza - 20; y += 20)
                {
                    for (int x = 20; x + w <= larghezza - 20; x += 20)
                    {
                        var largo = new Rect(x - 20, y - 20, w + 40, h + 40);
                        if (!_ecFinestre.Any(f => f.IntersectsWith(largo)))
                        {
                            _ecFinestre = _ecFinestre.Append(new Rect(x, y, w, h)).ToArray();
                            AggiornaAnteprimaEc();
                            return;
                        }
                    }
                }
            }
            MostraErrore(Traduci(Testi.MsgNessunoSpazio()), null);
        }

        /// <summary>
        /// Numbers windows from 1 in reading order: by Y for portrait shapes and by X otherwise.
        /// For X values of 500, 100 and 900 the result is 2, 1, 3. OrderBy is stable, so windows
        /// that tie keep their array order.
        /// </summary>
        private int[] NumeraFinestre(Rect[] fin)
        {
            bool verticale = _ecForma.H > _ecForma.W;
            int[] ordine = Enumerable.Range(0, fin.Length).OrderBy(i => verticale ? fin[i].Y : fin[i].X).ToArray();
            int[] numeri = new int[fin.Length];
            for (int i = 0; i < ordine.Length; i++)
                numeri[ordine[i]] = i + 1;
            return numeri;
        }

        private void ApriStatistiche(string? evento = null)
        {
            _statSel.Clear();
            if (!string.IsNullOrEmpty(_nomeEventoCorrente)) _statSel.Add(_nomeEventoCorrente);
            _evVoci = BuildEventiList();
            _evDisco.Clear();
            // The event shown is the one requested if it is in the list, otherwise the first one,
            // and an empty list gives an empty name.
            _evVisto = (_evVoci.FirstOrDefault(v => v.Nome == evento) ?? _evVoci.FirstOrDefault())?.Nome ?? Testi.Nessuno();
            BuildEvLista();
            RefreshEvDetail();
            RefreshStatSelUi();
            RefreshEvTotale();
            // Una chiavetta inserita dopo l'avvio compare all'apertura.
            RiempiChiavette();
            // The overlay is made visible only after every list and detail has been rebuilt, and
            // the periodic update starts afterwards.
            OverlayStatistiche.Visibility = Visibility.Visible;
            AvviaAggiornamentoStatistiche();
        }
    }
}
