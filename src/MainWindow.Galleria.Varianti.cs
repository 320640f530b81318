/*
 * Builds gallery tiles and runs the result page, which shows one shot along with its variants: an
 * original and further versions found on disk under the same timestamp. ApriScatto turns a path
 * into the variant list and current index. MostraRisultato then resets the session, loads the
 * image, sets the result-page controls, and ends in AggiornaNavigazione, which drives the
 * previous/next, delete and variant-strip controls. The fields _galleriaOrdine,
 * _scattoRepCorrente, _variantiCorrenti and _varianteIdx are shared by these methods and must be
 * set before MostraRisultato runs. Touch on the photo container becomes either a tap, routed to a
 * button or variant thumbnail, or a horizontal swipe through the gallery.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net;
using System.Windows.Controls;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one tile: the cover, a bottom gradient, the date, optional AI-count and video badges,
    /// and a strip of small thumbnails with a "+N" counter. piccole is indexed in step with
    /// percorsiMiniature, so it must hold at least as many items. Taps are handled by the
    /// CellaGalleria object, which keeps the window, the entry and the display font.
    /// </summary>
    private Grid CreaCellaGalleria(GalleriaVoce scatto, BitmapSource copertina, List<string> percorsiMiniature, List<BitmapImage> piccole, int altre)
    {
        CellaGalleria cella = new CellaGalleria();
        cella.finestra = this;
        cella.c = scatto;
        cella.display = (FontFamily)base.FindResource(apa.bgt.bm());
        double larghezza = _galCellaW;
        double altezza = _galCellaH;
        // The clip rounds the corners with EffettiTapTolleranza as both radii.
        // IsManipulationEnabled makes touch raise the ManipulationCompleted event wired at the
        // end.
        Grid grid = new Grid
        {
            Width = larghezza,
            Height = altezza,
            Clip = new RectangleGeometry(new Rect(0.0, 0.0, larghezza, altezza), EffettiTapTolleranza, EffettiTapTolleranza),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            IsManipulationEnabled = true
        };
        grid.Children.Add(new System.Windows.Controls.Image
        {
            Source = copertina,
            Stretch = Stretch.UniformToFill
        });
        // The gradient uses one dark colour whose alpha rises from 0 at the top to 140 at 45% and
        // 217 at the bottom. It fills the lower 40% of the tile so the date text over it stays
        // readable.
        LinearGradientBrush sfumatura = new LinearGradientBrush
        {
            StartPoint = new Point(0.0, 0.0),
            EndPoint = new Point(0.0, 1.0)
        };
        sfumatura.GradientStops.Add(new GradientStop(Color.FromArgb(0, 19, 17, 24), 0.0));
        sfumatura.GradientStops.Add(new GradientStop(Color.FromArgb(140, 19, 17, 24), 0.45));
        sfumatura.GradientStops.Add(new GradientStop(Color.FromArgb(217, 19, 17, 24), 1.0));
        grid.Children.Add(new Border
        {
            Height = altezza * 0.4,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = sfumatura
        });
        grid.Children.Add(new TextBlock
        {
            Text = cella.c.When.ToString(apa.bgt.CF()),
            FontFamily = cella.display,
            FontSize = 22.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(EffettiTapTolleranza, 0.0, 0.0, EffettiTapTolleranza),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        // Counts the AI versions. Exactly one uses the singular text; more use a format string
        // that receives the count, e.g. 3.
        int versioniAI = cella.c.Versioni.Count((string v) => MainWindow.IsVersioneAi(v));
        if (versioniAI > 0)
        {
            grid.Children.Add(cella.CreaEtichetta(apa.bgt.sp() + ((versioniAI == 1) ? this.Traduci(apa.bgt.sq()) : string.Format(this.Traduci(apa.bgt.sQ()), versioniAI)), (System.Windows.Media.Brush)base.FindResource(apa.bgt.bZ()), (System.Windows.Media.Brush)base.FindResource(apa.bgt.hq()), HorizontalAlignment.Left));
        }
        // The video badge goes on the right, and only when the representative path Rep is listed
        // in ConVideo.
        if (cella.c.ConVideo.Contains(cella.c.Rep))
        {
            grid.Children.Add(cella.CreaEtichetta(apa.bgt.sR() + this.Traduci(apa.bgt.sr()), new SolidColorBrush(Color.FromArgb(184, 19, 17, 24)), System.Windows.Media.Brushes.White, HorizontalAlignment.Right));
        }
        if (percorsiMiniature.Count > 0)
        {
            // Each thumbnail is a quarter of the tile width and keeps the tile's aspect. For a
            // 400x300 tile: latoMini = 100, ratio 1.333, altezzaMini = round(75) = 75.
            double latoMini = Math.Round(larghezza * 0.25);
            double altezzaMini = Math.Round(latoMini / (larghezza / altezza));
            StackPanel stackPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            for (int i = 0; i < percorsiMiniature.Count; i++)
            {
                Grid mini = new Grid();
                mini.Children.Add(new System.Windows.Controls.Image
                {
                    Source = piccole[i],
                    Stretch = Stretch.UniformToFill
                });
                // Each thumbnail whose path is listed in ConVideo gets its own small marker in the
                // top-left corner.
                if (cella.c.ConVideo.Contains(percorsiMiniature[i]))
                {
                    mini.Children.Add(new TextBlock
                    {
                        Text = apa.bgt.bR(),
                        FontSize = 13.0,
                        Foreground = System.Windows.Media.Brushes.White,
                        Margin = new Thickness(5.0, 2.0, 0.0, 0.0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }
                UIElementCollection children = stackPanel.Children;
                Border border = new Border
                {
                    Width = latoMini,
                    Height = altezzaMini,
                    CornerRadius = new CornerRadius(9.0),
                    BorderThickness = new Thickness(2.0),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(204, byte.MaxValue, byte.MaxValue, byte.MaxValue))
                };
                // The 6-unit gap goes only between thumbnails, not before the first one.
                border.Margin = new Thickness((i == 0) ? 0.0 : 6.0, 0.0, 0.0, 0.0);
                border.Child = mini;
                border.ClipToBounds = true;
                children.Add(border);
            }
            // The round "+N" counter sits inside the thumbnail branch, so it appears only when at
            // least one thumbnail is shown.
            if (altre > 0)
            {
                UIElementCollection children2 = stackPanel.Children;
                Border border2 = new Border
                {
                    Width = 44.0,
                    Height = 44.0,
                    CornerRadius = new CornerRadius(22.0),
                    Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromArgb(217, 19, 17, 24))
                };
                border2.Child = new TextBlock
                {
                    Text = apa.bgt.Dl() + altre.ToString(),
                    FontFamily = cella.display,
                    FontSize = GalSpazio,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                children2.Add(border2);
            }
            UIElementCollection children3 = grid.Children;
            Border border3 = new Border
            {
                CornerRadius = new CornerRadius(12.0),
                Padding = new Thickness(5.0),
                Margin = new Thickness(0.0, 0.0, 12.0, 12.0),
                Background = new SolidColorBrush(Color.FromArgb(140, 19, 17, 24)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            border3.Child = stackPanel;
            children3.Add(border3);
        }
        // Both the touch and the mouse handlers are attached, so the cell reacts to either input.
        // These subscriptions also keep cella reachable for as long as the grid lives.
        grid.ManipulationCompleted += cella.Griglia_ManipulationCompleted;
        grid.MouseUp += cella.Griglia_MouseUp;
        return grid;
    }

    /// <summary>
    /// Makes percorso the shown result. It resets the per-result counters, releases the pose
    /// matrices, loads the image, finds the original, sets the inset and AI buttons, switches to
    /// the result page and starts or hides the QR code.
    /// </summary>
    private void MostraRisultato(string percorso)
    {
        _session.PathFinale = Path.GetFullPath(percorso);
        string urlSalvato;
        // A saved QR URL is reused only when the file exists and _qrDB holds an entry for its full
        // path; otherwise the fallback value apa.bgt.J() is stored.
        _session.UrlQR = FileEsiste(_session.PathFinale) && _qrDB.TryGetValue(_session.PathFinale, out urlSalvato) ? urlSalvato : apa.bgt.J();
        _session.EffettiApplicati = 0;
        _session.StampeEseguite = 0;
        // _pathFinaleBase keeps the path as loaded, before any effect is applied to it.
        _pathFinaleBase = _session.PathFinale;
        _insetEnabled = false;
        InsetBorder.Visibility = Visibility.Collapsed;
        InsetImage.Source = null;
        // Each Mat is disposed before the list is cleared so its native memory is released; null
        // entries are skipped.
        foreach (OpenCvSharp.Mat mat in _session.PoseMats)
        {
            mat?.Dispose();
        }
        _session.PoseMats.Clear();
        BitmapSource bitmapSource = BitmapHelper.CaricaSafe(_session.PathFinale);
        ImgFinale.Source = bitmapSource;
        string timestamp = NomeBaseFoto(_session.PathFinale);
        // The original is looked up in the gallery folder when one is set, otherwise in the
        // session output folder. If none is found, PathOriginale falls back to the final path.
        string originale = EventStore.TrovaOriginale(string.IsNullOrEmpty(_galleriaCartella) ? _session.CartellaOut : _galleriaCartella, timestamp);
        _session.PathOriginale = (originale ?? _session.PathFinale);
        if (BtnInsetOriginale != null)
        {
            // The inset button appears only for an AI version that has an original. If the user
            // had the inset on earlier (_insetSavedEnabled), it is switched back on here.
            bool mostraInset = IsVersioneAi(_session.PathFinale) && originale != null;
            BtnInsetOriginale.Visibility = (mostraInset ? Visibility.Visible : Visibility.Collapsed);
            if (mostraInset && _insetSavedEnabled)
            {
                _insetEnabled = true;
                AttivaInserto();
            }
            this.AggiornaUIInset();
        }
        bool nascondiAI = false;
        // Strip mode hides the AI button outright. Otherwise a wide image or a path containing the
        // strip marker hides it too.
        if (_session.IsStripMode)
        {
            nascondiAI = true;
        }
        else if (bitmapSource != null && bitmapSource.PixelHeight > 0)
        {
            // The cast avoids integer division. For example, 3600x1800 gives 2.0 and counts as
            // panoramic, while 1800x1200 gives 1.5 and does not.
            bool panoramica = bitmapSource.PixelWidth / (double)bitmapSource.PixelHeight > 1.8;
            bool nomeStrip = _session.PathFinale?.Contains(apa.bgt.aS(), StringComparison.OrdinalIgnoreCase) ?? false;
            nascondiAI = (panoramica || nomeStrip);
        }
        RightPanel.Visibility = Visibility.Visible;
        AggiornaVisibilitaStampa();
        BtnGalleria.Visibility = (AppConfig.MostraTastoGalleria ? Visibility.Visible : Visibility.Collapsed);
        AggiornaVisibilitaQr();
        AzzeraStatoVideo();
        AggiornaPulsanteCreaVideo();
        // This must follow AggiornaPulsanteCreaVideo, because that call decides whether the button
        // is visible and so whether an existing video is restored.
        if (BtnCreaVideo.Visibility == Visibility.Visible)
        {
            RipristinaVideoEsistente();
        }
        // The AI button is also hidden when AI is disabled for the session.
        BtnApplicaAIGalleria.Visibility = ((nascondiAI || _aiDisabilitatoSessione) ? Visibility.Collapsed : Visibility.Visible);
        BtnNuovoScatto.Visibility = Visibility.Visible;
        // La strip appena composta si puo' rifare una posa alla volta.
        BtnRedoLarge.Visibility = _stripPoseRedo.Count > 0 && string.Equals(_stripPathFinaleRedo, _session.PathFinale, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        LockNuovoScatto();
        BtnMagiaIA.Visibility = Visibility.Collapsed;
        this.AggiornaUiCertificato();
        MostraPagina(PageRisultato);
        // The QR animation starts only for a non-empty URL; otherwise the container is hidden.
        if (!string.IsNullOrEmpty(_session.UrlQR))
        {
            AvviaAnimazioneQR(_session.UrlQR);
        }
        else
        {
            QrContainer.Visibility = Visibility.Collapsed;
        }
        // Runs last because it reads _session.PathFinale and the variant fields set by the
        // callers.
        AggiornaNavigazione();
    }

    /// <summary>
    /// Normalises the path and loads its variants. The shown variant is the one matching the path;
    /// if none matches, it is the last one, which is the newest because TrovaVarianti sorts by
    /// write time.
    /// </summary>
    private void ApriScatto(string percorso)
    {
        _scattoRepCorrente = Path.GetFullPath(percorso);
        _variantiCorrenti = TrovaVarianti(_scattoRepCorrente);
        _varianteIdx = _variantiCorrenti.FindIndex((string p) => string.Equals(Path.GetFullPath(p), _scattoRepCorrente, StringComparison.OrdinalIgnoreCase));
        if (_varianteIdx < 0)
        {
            _varianteIdx = Math.Max(0, _variantiCorrenti.Count - 1);
        }
        MostraRisultato((_variantiCorrenti.Count > 0) ? _variantiCorrenti[_varianteIdx] : _scattoRepCorrente);
    }

    /// <summary>
    /// Collects the variants of a shot from its folder by the timestamp in its name. The first
    /// match of two original patterns comes first, followed by the matches of two further patterns
    /// ordered by last write time, oldest first. Any I/O error is swallowed and whatever was
    /// gathered is kept. If nothing matched, the list holds the given path, so it is never empty.
    /// </summary>
    private List<string> TrovaVarianti(string percorso)
    {
        List<string> list = new List<string>();
        try
        {
            string fullPath = Path.GetFullPath(percorso);
            string cartella = Path.GetDirectoryName(fullPath) ?? apa.bgt.J();
            string timestamp = NomeBaseFoto(fullPath);
            // Only the first match across both original patterns is used.
            string originale = Directory.GetFiles(cartella, apa.bgt.@as() + timestamp + apa.bgt.B()).Concat(Directory.GetFiles(cartella, apa.bgt.@as() + timestamp + apa.bgt.sS())).FirstOrDefault();
            if (originale != null)
            {
                list.Add(Path.GetFullPath(originale));
            }
            foreach (string item in from f in Directory.GetFiles(cartella, apa.bgt.@as() + timestamp + apa.bgt.ss()).Concat(Directory.GetFiles(cartella, apa.bgt.@as() + timestamp + apa.bgt.sT()))
                                    orderby File.GetLastWriteTime(f)
                                    select f)
            {
                list.Add(Path.GetFullPath(item));
            }
        }
        catch
        {
        }
        if (list.Count == 0)
        {
            list.Add(Path.GetFullPath(percorso));
        }
        return list;
    }

    /// <summary>
    /// Moves through _galleriaOrdine by subtracting passo from the current index: at index 3, passo
    /// -1 opens index 4. A target outside the list does nothing, so there is no wrap-around. Any
    /// visible QR code is hidden first.
    /// </summary>
    private void NavigaGalleria(int passo)
    {
        if (_galleriaOrdine.Count == 0 || string.IsNullOrEmpty(_scattoRepCorrente))
        {
            return;
        }
        if (QrContainer != null && QrContainer.Visibility == Visibility.Visible)
        {
            QrContainer.Visibility = Visibility.Collapsed;
        }
        int indice = _galleriaOrdine.FindIndex((string p) => string.Equals(Path.GetFullPath(p), _scattoRepCorrente, StringComparison.OrdinalIgnoreCase));
        if (indice < 0)
        {
            return;
        }
        int destinazione = indice - passo;
        if (destinazione < 0 || destinazione >= _galleriaOrdine.Count)
        {
            return;
        }
        ApriScatto(_galleriaOrdine[destinazione]);
    }

    /// <summary>
    /// Every control here depends on the variant list holding at least one AI version. Previous
    /// shows while the shot is not at the last index, and next shows while the index is above 0,
    /// matching NavigaGalleria's direction. When there is no AI version, the index is -1 and both
    /// are hidden.
    /// </summary>
    private void AggiornaNavigazione()
    {
        bool conVersioniAi = !string.IsNullOrEmpty(_session.PathFinale) && _variantiCorrenti.Any((string v) => IsVersioneAi(v));
        bool mostraVarianti = conVersioniAi && _variantiCorrenti.Count >= 2;
        int indice = conVersioniAi ? _galleriaOrdine.FindIndex((string p) => string.Equals(Path.GetFullPath(p), _scattoRepCorrente, StringComparison.OrdinalIgnoreCase)) : (-1);
        if (BtnGalPrec != null)
        {
            BtnGalPrec.Visibility = (conVersioniAi && indice >= 0 && indice < _galleriaOrdine.Count - 1) ? Visibility.Visible : Visibility.Collapsed;
        }
        if (BtnGalSucc != null)
        {
            BtnGalSucc.Visibility = ((conVersioniAi && indice > 0) ? Visibility.Visible : Visibility.Collapsed);
        }
        if (BtnEliminaFoto != null)
        {
            BtnEliminaFoto.Visibility = (conVersioniAi ? Visibility.Visible : Visibility.Collapsed);
            // Queued at Loaded priority so the delete button is placed after layout has measured
            // the new image.
            Dispatcher.InvokeAsync(new Action(PosizionaBtnElimina), DispatcherPriority.Loaded);
        }
        if (PnlVarianti != null)
        {
            PnlVarianti.Visibility = (mostraVarianti ? Visibility.Visible : Visibility.Collapsed);
            if (mostraVarianti)
            {
                // The strip is rebuilt only when the shot's timestamp or the variant count
                // changed; otherwise only the highlight is refreshed.
                if (_stripScattoTs != NomeBaseFoto(_scattoRepCorrente) || PnlVarianti.Children.Count != _variantiCorrenti.Count)
                {
                    CostruisciVarianti();
                }
                EvidenziaVarianteCorrente();
            }
        }
        // Restarts the QR animation if it is visible, using the fallback value when UrlQR is null.
        if (QrContainer != null && QrContainer.Visibility == Visibility.Visible)
        {
            AvviaAnimazioneQR(_session.UrlQR ?? apa.bgt.J());
        }
    }

    /// <summary>
    /// Builds one 150-wide thumbnail per variant, with height taken from the image's aspect, or 112
    /// if it failed to load. For a 280x210 thumbnail the height is 150*210/280 = 112.5. Each Tag
    /// holds the full path, which the highlight, hit testing and tap code compare against.
    /// </summary>
    private void CostruisciVarianti()
    {
        PnlVarianti.Children.Clear();
        foreach (string item in _variantiCorrenti)
        {
            BitmapImage bitmapImage = BitmapHelper.CaricaThumbnail(item, 280);
            double larghezza = 150.0;
            double altezza = 112.0;
            if (bitmapImage != null && bitmapImage.PixelWidth > 0)
            {
                altezza = larghezza * bitmapImage.PixelHeight / bitmapImage.PixelWidth;
            }
            string variante = Path.GetFullPath(item);
            Border border = new Border
            {
                Tag = variante,
                Width = larghezza,
                Height = altezza,
                Margin = new Thickness(0.0, 6.0, 0.0, 6.0),
                CornerRadius = new CornerRadius(12.0),
                BorderThickness = new Thickness(3.0),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            ImageBrush imageBrush = new ImageBrush(bitmapImage);
            imageBrush.Stretch = Stretch.Uniform;
            border.Background = imageBrush;
            border.MouseUp += delegate
            {
                SelezionaVariante(variante);
            };
            PnlVarianti.Children.Add(border);
        }
        // Records which shot the strip belongs to, so AggiornaNavigazione can skip rebuilding it.
        _stripScattoTs = NomeBaseFoto(_scattoRepCorrente);
    }

    /// <summary>
    /// Gives the border matching the current variant the resource brush and makes all the others
    /// transparent. When _varianteIdx is out of range, the comparison uses the fallback value
    /// instead.
    /// </summary>
    private void EvidenziaVarianteCorrente()
    {
        string corrente = (_varianteIdx >= 0 && _varianteIdx < _variantiCorrenti.Count) ? Path.GetFullPath(_variantiCorrenti[_varianteIdx]) : apa.bgt.J();
        System.Windows.Media.Brush brush = (System.Windows.Media.Brush)base.FindResource(apa.bgt.st());
        foreach (object child in PnlVarianti.Children)
        {
            if (child is Border border)
            {
                if (border.Tag is string strB)
                {
                    if (string.Equals(strB, corrente, StringComparison.OrdinalIgnoreCase))
                    {
                        border.BorderBrush = brush;
                    }
                    else
                    {
                        border.BorderBrush = System.Windows.Media.Brushes.Transparent;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A path that is not among the current variants is ignored.
    /// </summary>
    private void SelezionaVariante(string percorso)
    {
        int indice = _variantiCorrenti.FindIndex((string p) => string.Equals(Path.GetFullPath(p), percorso, StringComparison.OrdinalIgnoreCase));
        if (indice >= 0)
        {
            _varianteIdx = indice;
            MostraRisultato(_variantiCorrenti[indice]);
        }
    }

    private void ContainerFotoFinale_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        PosizionaBtnElimina();
    }

    /// <summary>
    /// Places the delete button at the top-right corner of the visible picture rather than the
    /// control. The Uniform scale is the smaller of the two size ratios. For a 1000x500 image in an
    /// 800x600 control the scale is 0.8, giving 800x400 with bordoY = 100. That corner is
    /// translated into container coordinates and pushed in by GalSpazio. The video badge sits to
    /// the button's left, with a 12-unit gap, 8 units lower.
    /// </summary>
    private void PosizionaBtnElimina()
    {
        // While the button is hidden, the badge returns to its fixed margin.
        if (BtnEliminaFoto == null || BtnEliminaFoto.Visibility != Visibility.Visible)
        {
            if (BadgeVideoIndicatore != null)
            {
                BadgeVideoIndicatore.Margin = new Thickness(0.0, IdlePixelAlSecondo, IdlePixelAlSecondo, 0.0);
            }
            return;
        }
        // Exits if there is no bitmap or layout has not measured the control yet; SizeChanged and
        // the Loaded-priority call give it another chance.
        if (!(ImgFinale.Source is BitmapSource bitmapSource) || bitmapSource.PixelWidth <= 0 || bitmapSource.PixelHeight <= 0 || ImgFinale.ActualWidth <= 0.0 || ImgFinale.ActualHeight <= 0.0)
        {
            return;
        }
        double scala = Math.Min(ImgFinale.ActualWidth / bitmapSource.PixelWidth, ImgFinale.ActualHeight / bitmapSource.PixelHeight);
        double bordoX = (ImgFinale.ActualWidth - bitmapSource.PixelWidth * scala) / 2.0;
        double bordoY = (ImgFinale.ActualHeight - bitmapSource.PixelHeight * scala) / 2.0;
        Point angolo = ImgFinale.TranslatePoint(new Point(ImgFinale.ActualWidth - bordoX, bordoY), ContainerFotoFinale);
        double destra = Math.Max(0.0, ContainerFotoFinale.ActualWidth - angolo.X + GalSpazio);
        double alto = Math.Max(0.0, angolo.Y + GalSpazio);
        BtnEliminaFoto.Margin = new Thickness(0.0, alto, destra, 0.0);
        if (BadgeVideoIndicatore != null)
        {
            BadgeVideoIndicatore.Margin = new Thickness(0.0, alto + 8.0, destra + BtnEliminaFoto.Width + 12.0, 0.0);
        }
    }

    private void BtnGalPrec_Click(object sender, RoutedEventArgs e)
    {
        this.NavigaGalleria(-1);
    }

    private void BtnGalSucc_Click(object sender, RoutedEventArgs e)
    {
        this.NavigaGalleria(1);
    }

    /// <summary>
    /// Cancels every manipulation while a strip pose is being chosen for redo. Otherwise it
    /// measures translations in the container's coordinates, and cancels when any contact starts on
    /// a button or variant thumbnail so that those get their normal input.
    /// </summary>
    private void ContainerFotoFinale_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
    {
        if (_stripRedoSelezione)
        {
            e.Cancel();
        }
        else
        {
            e.ManipulationContainer = ContainerFotoFinale;
            foreach (IManipulator manipulator in e.Manipulators)
            {
                if (this.IsElementoInterattivo(ContainerFotoFinale.InputHitTest(manipulator.GetPosition(ContainerFotoFinale)) as DependencyObject))
                {
                    e.Cancel();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Walks up the visual tree until it reaches the container, looking for a Button or a Border
    /// tagged with a current variant path.
    /// </summary>
    private bool IsElementoInterattivo(DependencyObject elemento)
    {
        while (elemento != null && elemento != ContainerFotoFinale)
        {
            if (elemento is Button)
            {
                return true;
            }
            if (elemento is Border border)
            {
                if (border.Tag is string percorso)
                {
                    if (_variantiCorrenti.Any((string v) => string.Equals(v, percorso, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }
            elemento = VisualTreeHelper.GetParent(elemento);
        }
        return false;
    }

    /// <summary>
    /// Ignored unless the result page is visible. Movement under GalSpazio on both axes counts as a
    /// tap. A swipe needs at least 60 horizontally and at least 1.3 times the vertical movement,
    /// and is ignored while the inset is on. For example, X=80, Y=70 is rejected because 80 &lt;
    /// 91. A rightward drag calls NavigaGalleria(-1), the same as the previous button.
    /// </summary>
    private void ContainerFotoFinale_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
    {
        if (PageRisultato.Visibility != Visibility.Visible)
        {
            return;
        }
        Vector translation = e.TotalManipulation.Translation;
        if (Math.Abs(translation.X) < GalSpazio && Math.Abs(translation.Y) < GalSpazio)
        {
            this.GestisciTap(ContainerFotoFinale.InputHitTest(e.ManipulationOrigin) as DependencyObject);
        }
        else if (!_insetEnabled && Math.Abs(translation.X) >= 60.0 && Math.Abs(translation.X) >= Math.Abs(translation.Y) * 1.3)
        {
            this.NavigaGalleria((translation.X > 0.0) ? (-1) : 1);
        }
    }

    /// <summary>
    /// Walks up from the hit element and stops at the first match. Previous and next navigate only
    /// when visible. Any other enabled, visible button is invoked through its automation peer,
    /// which raises Click. A Border tagged with a variant path selects that variant.
    /// </summary>
    private void GestisciTap(DependencyObject elemento)
    {
        while (elemento != null)
        {
            if (elemento == BtnGalPrec)
            {
                if (BtnGalPrec.Visibility == Visibility.Visible)
                {
                    this.NavigaGalleria(-1);
                }
                return;
            }
            if (elemento == BtnGalSucc)
            {
                if (BtnGalSucc.Visibility == Visibility.Visible)
                {
                    this.NavigaGalleria(1);
                }
                return;
            }
            if (elemento is Button btn && btn.IsEnabled && btn.Visibility == Visibility.Visible)
            {
                (new ButtonAutomationPeer(btn).GetPattern(PatternInterface.Invoke) as System.Windows.Automation.Provider.IInvokeProvider)?.Invoke();
                return;
            }
            if (elemento is Border border)
            {
                if (border.Tag is string text)
                {
                    if (_variantiCorrenti.Any((string v) => string.Equals(v, text, StringComparison.OrdinalIgnoreCase)))
                    {
                        SelezionaVariante(text);
                        break;
                    }
                }
            }
            elemento = VisualTreeHelper.GetParent(elemento);
        }
    }

    /// <summary>
    /// Does nothing when the gallery button is disabled in config. Otherwise it stops the preview
    /// before opening the gallery for the session folder and event.
    /// </summary>
    private void BtnGalleria_Click(object sender, RoutedEventArgs e)
    {
        if (!AppConfig.MostraTastoGalleria)
        {
            return;
        }
        _galleriaDaStatistiche = false;
        this.FermaAnteprima();
        ApriGalleria(_session.CartellaOut, _session.NomeEvento, false);
    }

    /// <summary>
    /// Makes a new AI result the current shot. Its path replaces the matching gallery entry, or is
    /// inserted at the front as the newest. The variants are then reloaded and the index points to
    /// the AI file, or to the last variant if it is not found. Nothing is displayed here;
    /// MostraRisultato does that.
    /// </summary>
    private void RegistraScattoAI(string percorsoAI, string percorsoOriginale)
    {
        string aiFull = Path.GetFullPath(percorsoAI);
        string ts = NomeBaseFoto(aiFull);
        int indice = _galleriaOrdine.FindIndex((string p) => string.Equals(Path.GetFullPath(p), aiFull, StringComparison.OrdinalIgnoreCase));
        if (indice >= 0)
        {
            _galleriaOrdine[indice] = aiFull;
        }
        else
        {
            _galleriaOrdine.Insert(0, aiFull);
        }
        _scattoRepCorrente = aiFull;
        _variantiCorrenti = TrovaVarianti(aiFull);
        _varianteIdx = _variantiCorrenti.FindIndex((string v) => string.Equals(Path.GetFullPath(v), aiFull, StringComparison.OrdinalIgnoreCase));
        if (_varianteIdx < 0)
        {
            _varianteIdx = _variantiCorrenti.Count - 1;
        }
        AppLogger.Info(apa.bgt.sU() + ts);
    }

    private void BtnApiKeys_Click(object sender, RoutedEventArgs e)
    {
        AppLogger.Info(apa.bgt.su());
        PageApiKeys.Visibility = Visibility.Visible;
        // The Z-index is raised so the page draws above the other pages.
        Panel.SetZIndex(PageApiKeys, TeleAnteprimaOgniMsMax);
    }

    private void BtnApiKeysChiudi_Click(object sender, RoutedEventArgs e)
    {
        PageApiKeys.Visibility = Visibility.Collapsed;
    }

    private void BtnApiKeysSalva_Click(object sender, RoutedEventArgs e)
    {
        // Writes pending configuration changes before closing the page.
        AppConfig.FlushPending();
        PageApiKeys.Visibility = Visibility.Collapsed;
        AppLogger.Info(apa.bgt.sV());
    }

    /// <summary>
    /// A single handler for all seven effect buttons. The sender's Tag is parsed as a LiveEffect,
    /// falling back to None when it is missing or unparsable. The effect is set on both camera
    /// objects. The pressed button gets fixed highlight colours, and the rest are reset from
    /// resources.
    /// </summary>
    private void BtnEffNone_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button button))
        {
            return;
        }
        if (!Enum.TryParse<LiveEffect>(button.Tag?.ToString(), out LiveEffect activeEffect))
        {
            activeEffect = LiveEffect.None;
        }
        _cam.ActiveEffect = activeEffect;
        _camWinRt.ActiveEffect = activeEffect;
        Button[] array = new Button[7] { BtnEffNone, BtnEffBW, BtnEffSepia, BtnEffSoftBW, BtnEffHiContrast, BtnEffFilmWarm, BtnEffFilmCool };
        foreach (Button btn in array)
        {
            bool isActive = btn == button;
            btn.Background = isActive ? new SolidColorBrush(Color.FromRgb(58, 34, 54)) : ((System.Windows.Media.Brush)base.FindResource(apa.bgt.bz()));
            btn.BorderBrush = isActive ? new SolidColorBrush(Color.FromRgb(byte.MaxValue, 102, 204)) : ((System.Windows.Media.Brush)base.FindResource(apa.bgt.CA()));
        }
        AggiornaColoreWb();
    }
}
