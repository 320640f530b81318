/*
 * Renders caption text into a frame's caption band and manages a freely placed logo, whose
 * position is saved as fractions of the frame size. It also builds and drags the handles that
 * resize, move, add, delete or rearrange the photo windows of the frame editor. The handles work
 * on the certificate sheet when CertRegolabileEc holds and on the ordinary frame otherwise.
 * CreaEcManiglie, AggEcManiglie and ManigliaMove all read FinestreRegolabiliEc, so they agree on
 * which window array an index refers to. In step 1 window edits rebuild _ecForma; in other steps
 * they go to _ecFinestre. Adding, deleting or rearranging windows is refused while _ecLavoro is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using OpenCvSharp;
using Rect = OpenCvSharp.Rect;

namespace Photobooth;

public partial class MainWindow
{
    // ── F5: crea la cornice con la scritta ─────────────────────────────────────
    private Mat CreaCornicePngLogo(Photobooth.Services.FormaCornice forma, string scritta, string scritta2)
    {
        // The text is drawn in its own bitmap laid out along the band's long side, then rotated
        // for vertical frames and blended onto the canvas at the caption rectangle.
        Mat img = Photobooth.Services.EditorCornice.Tela(forma);
        Rect sc = forma.Scritta;
        // lungSc is the band's length and largSc its thickness; e.g. a vertical band of 300x1200
        // gives lungSc 1200 and largSc 300.
        int lungSc = forma.Verticale ? sc.Height : sc.Width, largSc = forma.Verticale ? sc.Width : sc.Height;
        // The typeface follows the chosen ribbon style; any other value falls back to the last
        // typeface.
        var scrFont = _ecScritta == Strings.POST_RIBBON_MODERN ? new Typeface(new FontFamily(Strings.FONT_GIGI),      FontStyles.Normal, FontWeights.Black,    FontStretches.Normal)
                    : _ecScritta == Strings.POST_RIBBON_SOFT   ? new Typeface(new FontFamily(Strings.FONT_GIGI),      FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal)
                    : _ecScritta == Strings.POST_RIBBON      ? new Typeface(new FontFamily(Strings.FONT_DAWNING),   FontStyles.Normal, FontWeights.Bold,     FontStretches.Normal)
                    : new Typeface(new FontFamily(Strings.FONT_CHEWY),       FontStyles.Normal, FontWeights.Bold,     FontStretches.Normal);
        var ink = new SolidColorBrush(Color.FromRgb(35, 35, 35));
        // Starting sizes are 42% and 26% of the band thickness, e.g. 126 and 78 for a 300 px band.
        double fsz = largSc * 0.42, fsz2 = largSc * 0.26;
        FormattedText MkFt(string t, double s) => new(t, System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight, scrFont, s, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { TextAlignment = TextAlignment.Center };
        // The second line exists only when scritta2 is not POST_EMPTY; later sizing treats a null
        // second line as zero width and height.
        FormattedText ft1 = MkFt(scritta, fsz), ft2 = scritta2 != Strings.POST_EMPTY ? MkFt(scritta2, fsz2) : null;
        // di picks the anchoring: for vertical frames +1 or -1 comes from whether the band starts
        // right of x=0, flipped by _ecAltoBasso; horizontal frames take it from
        // CaricaSensoScritta; 0 means centred.
        int di = forma.Verticale ? forma.Scritta.X > 0 != _ecAltoBasso ? 1 : -1 : CaricaSensoScritta(forma);
        if (di != 0)
        {
            // modalità “in alto/in basso”: la scritta occupa metà del bordo
            double sy = largSc * 0.5 / MisuraScritta(ft1, ft2).Height;
            // Both sizes get the same factor, so the measured text block becomes half the band
            // thickness and the two lines keep their ratio.
            fsz *= sy; fsz2 *= sy; ft1 = MkFt(scritta, fsz); ft2 = scritta2 != Strings.POST_EMPTY ? MkFt(scritta2, fsz2) : null;
        }
        // Shrinks both sizes by 8% per pass until each line fits 90% of the band length and, when
        // centred, the stacked height fits 92% of the thickness; it stops once fsz is 12 or less,
        // so very long text can still exceed the band.
        while ((ft1.Width > lungSc * 0.9 || (ft2?.Width ?? 0) > lungSc * 0.9
                || (di == 0 && ft1.Height + (ft2?.Height ?? 0) > largSc * 0.92)) && fsz > 12)
        { fsz *= 0.92; fsz2 *= 0.92; ft1 = MkFt(scritta, fsz); ft2 = scritta2 != Strings.POST_EMPTY ? MkFt(scritta2, fsz2) : null; }
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            // Default placement centres the two stacked lines across the band thickness.
            double inizio = (largSc - ft1.Height - (ft2?.Height ?? 0)) / 2.0;
            if (di != 0)
            {
                System.Windows.Rect bb = MisuraScritta(ft1, ft2);
                double yBordo = largSc * 0.065, yFondo = largSc * 0.935 - bb.Height;
                // The block slides between margins of 6.5% from each edge, with _ecPosNome as the
                // fraction; di > 0 counts from the far edge. E.g. largSc 300 and block height 150
                // give yBordo 19.5 and yFondo 130.5, so _ecPosNome 0 with di > 0 puts the block at
                // 130.5. Subtracting bb.Top aligns the measured box rather than the text origin.
                inizio = (di > 0 ? yFondo - _ecPosNome * (yFondo - yBordo) : yBordo + _ecPosNome * (yFondo - yBordo)) - bb.Top;
            }
            dc.DrawText(ft1, new((lungSc - ft1.Width) / 2, inizio));
            if (ft2 != null) dc.DrawText(ft2, new((lungSc - ft2.Width) / 2, inizio + ft1.Height));
        }
        // 96 DPI makes one drawing unit one pixel, so the bitmap matches the Mat size.
        var rt = new RenderTargetBitmap(lungSc, largSc, 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv);
        // Pbgra32 has 4 bytes per pixel, so the row stride is lungSc * 4 and the buffer has the
        // same layout as a CV_8UC4 Mat with largSc rows.
        var px = new byte[lungSc * largSc * 4]; rt.CopyPixels(px, lungSc * 4, 0);
        using (var scr = new Mat(largSc, lungSc, MatType.CV_8UC4))
        {
            Marshal.Copy(px, 0, scr.Data, px.Length);
            using var scrN = new Mat();
            // The rotation direction follows _ecAltoBasso; after rotating, the strip's width and
            // height match the caption rectangle.
            if (forma.Verticale) Cv2.Rotate(scr, scrN, _ecAltoBasso ? RotateFlags.Rotate90Clockwise : RotateFlags.Rotate90Counterclockwise);
            else scr.CopyTo(scrN);
            using var over = new Mat();
            // The canvas is converted to BGRA so AppoggiaLogo can use the text's alpha, then
            // converted back to BGR into img.
            Cv2.CvtColor(img, over, ColorConversionCodes.BGR2BGRA);
            Photobooth.Services.EditorCornice.AppoggiaLogo(over, scrN, sc);
            Cv2.CvtColor(over, img, ColorConversionCodes.BGRA2BGR);
        }
        return img;
    }

    // ── Editor cornice: logo a mano libera + regolazioni (F4b) ─────────────────
    private void SetEcLogo(bool on)
    {
        // Turning the logo on with none loaded opens the file picker and returns, so _ecLogoOn is
        // not changed on that path.
        if (on && _ecLogo == null) { CmdEcLogoFile(this, new RoutedEventArgs()); return; }
        _ecLogoOn = on;
        AggiornaAnteprimaEc();
    }

    private void CmdEcLogoFile(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = T(Strings.UI_EC_LOGO_FILE),
            Filter = Strings.EC_LOGO_FILTER
        };
        if (dlg.ShowDialog() != true) return;
        // The chosen file is copied into the app folder under a fixed name and loaded from the
        // copy; a null _ecLogo afterwards means the image could not be read.
        CaricaLogoEc(CopiaInCartellaApp(System.IO.Path.GetFullPath(dlg.FileName), Strings.EC_LOGO_NAME));
        if (_ecLogo == null) { MostraOverlayErrore(T(Strings.EC_LOGO_READ_ERROR), null); return; }
        AggiornaAnteprimaEc();
    }

    private OpenCvSharp.Rect EcLogoRegola()
    {
        // A position with positive width is cached and returned as is.
        if (_ecLogoPos.Width > 0) return _ecLogoPos;
        // Needs a loaded logo; ratio is width over height.
        var forma = _ecForma; double ratio = (double)_ecLogo!.Width / _ecLogo.Height;
        try
        {
            // The saved file holds fractions x;y;width and an optional angle. A missing file, a
            // bad number or fewer than three values throws and falls through to the default
            // placement.
            var v = File.ReadAllText(LogoEditorFile).Split(';').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            // Width is clamped to 2-60% of the frame width and height follows the logo's aspect;
            // e.g. W 1800, fraction 0.1 and ratio 1.5 give 180x120.
            int ldSalv = (int)Math.Round(Math.Clamp(v[2], 0.02, 0.6) * forma.W);
            int aaSalv = (int)Math.Round(ldSalv / ratio);
            // The position is clamped so the logo stays inside the frame.
            _ecLogoPos = new(Math.Clamp((int)Math.Round(v[0] * forma.W), 0, Math.Max(0, forma.W - ldSalv)),
                             Math.Clamp((int)Math.Round(v[1] * forma.H), 0, Math.Max(0, forma.H - aaSalv)), ldSalv, aaSalv);
            // The angle is clamped to 0-270 and defaults to 0 when absent.
            _ecLogoAngolo = v.Length > 3 ? Math.Clamp(v[3], 0, 270) : 0;
            return _ecLogoPos;
        }
        catch { }
        // In the default size the logo's longer side is a sixth of the frame's shorter side: a
        // 1800x1200 frame gives 200, so ratio 2 yields 200x100 and ratio 0.5 yields 100x200.
        int lato = Math.Min(forma.W, forma.H) / 6;             // logo ~1/6 della foto
        int ld = ratio >= 1 ? lato : (int)Math.Round(lato * ratio);
        int la = ratio >= 1 ? (int)Math.Round(lato / ratio) : lato;
        var f0 = _ecFinestre.Length > 0 ? _ecFinestre[0] : forma.Finestre[0];
        // The default sits 40 px inside the bottom-left corner of the first window; it is only
        // cached in memory, not written to the file.
        _ecLogoPos = new(f0.X + 40, f0.Bottom - la - 40, ld, la);
        return _ecLogoPos;
    }

    private void SalvaEcLogoRegola()
    {
        // Nothing is saved until a position exists.
        var r = _ecLogoPos; if (r.Width <= 0) return;
        // Coordinates are saved as fractions of the frame size in invariant culture, so they can
        // be read back with any frame size or locale; a write failure is only logged.
        try { File.WriteAllText(LogoEditorFile, string.Join(Strings.LOGO_EDITOR_FIELD_SEP, new[] { (double)r.X / _ecForma.W, (double)r.Y / _ecForma.H, (double)r.Width / _ecForma.W, _ecLogoAngolo }.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))); }
        catch (Exception ex) { Photobooth.Services.AppLogger.Silent(Strings.EC_LOGO_SAVE_FAILED, ex); }
    }

    private void AggiornaEcLogo()
    {
        var pos = EcLogoRegola();
        // sc converts frame pixels into preview-grid pixels; every position and size below is
        // scaled by it.
        double sc = GridEcAnteprima.Width / _ecForma.W;        // px griglia per px foto
        _ecLogoImg = new System.Windows.Controls.Image
        {
            Source = _ecLogoBmp, Width = pos.Width * sc, Height = pos.Height * sc, Stretch = Stretch.Fill, Cursor = Cursors.SizeAll,
            RenderTransformOrigin = new(0.5, 0.5), RenderTransform = new RotateTransform(_ecLogoAngolo)
        };
        // The flag is raised only while the slider is set from code. The slider maximum is half
        // the frame width, but never below 61.
        _ecLogoSync = true; SldEcLogoDim.Maximum = Math.Max(61, _ecForma.W / 2.0); SldEcLogoDim.Value = pos.Width; _ecLogoSync = false;
        _ecLogoImg.MouseLeftButtonDown += EcLogoDown; _ecLogoImg.MouseMove += EcLogoMove; _ecLogoImg.MouseLeftButtonUp += EcLogoUp;
        System.Windows.Controls.Canvas.SetLeft(_ecLogoImg, pos.X * sc); System.Windows.Controls.Canvas.SetTop(_ecLogoImg, pos.Y * sc);
        CanvasEcLogo.Children.Add(_ecLogoImg);
    }

    /// <summary>
    /// A PNG starting frame is rebuilt from its image and hole mask; otherwise the raw AI frame is
    /// adjusted from the detected windows to the edited ones.
    /// </summary>
    private OpenCvSharp.Mat CorniceServerAttuale()
        => InPngEc
            ? Photobooth.Services.EditorCornice.CorniceSistemata(_ecPng!, _ecPngBuchi!, _ecFinestre, _ecVuotoMio)
            : Photobooth.Services.EditorCornice.CorniceRegolata(_ecGrezza!, _ecFinestreAi, _ecFinestre, _ecPropSopra);

    /// <summary>
    /// The certificate is editable only on its visible page, at step 2, with a raw certificate
    /// loaded.
    /// </summary>
    private bool CertRegolabileEc
        => PageCertificato.Visibility == Visibility.Visible && _certPasso == 2 && _ecCertGrezza is not null;

    private Photobooth.Services.FormaCornice FoglioRegolabileEc
        => CertRegolabileEc ? Photobooth.Services.EditorCornice.Certificato : _ecForma;

    private System.Windows.Controls.Canvas CanvasManiglieEc
        => CertRegolabileEc ? CanvasCertCaselle : CanvasEcLogo;

    private FrameworkElement GrigliaManiglieEc
        => CertRegolabileEc ? GridCertAnteprima : GridEcAnteprima;

    /// <summary>
    /// In step 1 the frame's own windows are edited; in later steps the separate _ecFinestre array
    /// is.
    /// </summary>
    private OpenCvSharp.Rect[] FinestreRegolabiliEc
        => CertRegolabileEc ? _ecCertFinestre : _ecPasso != 1 ? _ecFinestre : _ecForma.Finestre;

    // spessore minimo del bordo che ospita la scritta
    private static int SpessoreMinimoScritta(Photobooth.Services.FormaCornice forma)
        => forma.Verticale ? 230 : 140;

    /// <summary>
    /// Each window gets a dashed outline and four edge handles plus a move handle. A delete handle
    /// is added only when there are several windows, outside the certificate, in step 1 or on a PNG
    /// frame. A number badge is added outside the certificate when the frame is a PNG or has
    /// several windows.
    /// </summary>
    private void CreaEcManiglie()
    {
        var blu = (Brush)FindResource(Strings.RES_CE_BLUE);
        var nero = new SolidColorBrush(Color.FromRgb(21, 17, 14));
        var fin = FinestreRegolabiliEc;
        _ecContorni = new Rectangle[fin.Length];
        _ecManiglie = new();
        for (int i = 0; i < fin.Length; i++)
        {
            _ecContorni[i] = new Rectangle
            {
                Stroke = blu, StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 5, 4 }, IsHitTestVisible = false
            };
            CanvasManiglieEc.Children.Add(_ecContorni[i]);
            var lati = new List<string> { Strings.MANIGLIA, Strings.MANIGLIA_DX, Strings.MANIGLIA_TOP, Strings.MANIGLIA_BASSO };
            lati.Add(Strings.MANIGLIA_SPOSTA);
            if (fin.Length > 1 && !CertRegolabileEc && (_ecPasso == 1 || InPngEc)) lati.Add(Strings.MANIGLIA_DEL);
            if (!CertRegolabileEc && (InPngEc || fin.Length > 1)) lati.Add(Strings.MANIGLIA_NUM);
            foreach (var lato in lati)
            {
                // idx copies i so each event lambda keeps its own window index.
                int idx = i;
                var m = new Border
                {
                    Width = lato == Strings.MANIGLIA_SPOSTA ? AttesaColonne : 30, Height = lato == Strings.MANIGLIA_SPOSTA ? AttesaColonne : 30,
                    CornerRadius = new CornerRadius(lato == Strings.MANIGLIA_SPOSTA || lato == Strings.MANIGLIA_DEL ? 22 : 7),
                    Background = lato == Strings.MANIGLIA_DEL ? new SolidColorBrush(Color.FromRgb(255, 77, 109)) : blu,
                    BorderBrush = nero, BorderThickness = new Thickness(2),
                    Cursor = lato == Strings.MANIGLIA || lato == Strings.MANIGLIA_DX ? Cursors.SizeWE
                          : lato == Strings.MANIGLIA_TOP || lato == Strings.MANIGLIA_BASSO ? Cursors.SizeNS
                          : lato == Strings.MANIGLIA_SPOSTA ? Cursors.SizeAll : Cursors.Hand
                };
                if (lato == Strings.MANIGLIA_NUM)
                {
                    // The badge ignores hit tests, so clicks reach what lies below it.
                    m.Width = m.Height = 40; m.CornerRadius = new CornerRadius(FpsMinimi);
                    m.IsHitTestVisible = false; // i clic passano sotto
                    m.Child = new TextBlock { Text = NumeraFinestre(fin)[i].ToString(), FontSize = FpsMinimi, FontWeight = FontWeights.Black, Foreground = nero, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                    _ecManiglie.Add((m, idx, lato)); CanvasManiglieEc.Children.Add(m);
                    continue;
                }
                if (lato == Strings.MANIGLIA_SPOSTA || lato == Strings.MANIGLIA_DEL) m.Child = new TextBlock { Text = lato == Strings.MANIGLIA_SPOSTA ? Strings.EC_PENCIL : Strings.EC_DELETE, FontFamily = new FontFamily(Strings.FONT_SEGOE_ICONS), FontSize = lato == Strings.MANIGLIA_SPOSTA ? 20 : 14, Foreground = lato == Strings.MANIGLIA_SPOSTA ? nero : Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // The delete handle only removes its window; the other handles start, follow and
                // end a drag.
                if (lato == Strings.MANIGLIA_DEL) m.MouseLeftButtonDown += (_, e) => EliminaFinestraEc(idx); // rimuove l'elemento: non trascina niente
                else { m.MouseLeftButtonDown += (_, e) => ManigliaDown(idx, lato, m, e); m.MouseMove += (_, e) => ManigliaMove(e); m.MouseLeftButtonUp += (_, __) => ManigliaUp(); }
                _ecManiglie.Add((m, idx, lato));
                CanvasManiglieEc.Children.Add(m);
            }
        }
        AggEcManiglie();
    }

    private void AggEcManiglie()
    {
        // sc is preview pixels per sheet pixel.
        var g = GrigliaManiglieEc; double sc = g.Width / FoglioRegolabileEc.W;
        var fin = FinestreRegolabiliEc;
        for (int i = 0; i < _ecContorni.Length && i < fin.Length; i++)
        {
            var r = fin[i];
            System.Windows.Controls.Canvas.SetLeft(_ecContorni[i], r.X * sc); System.Windows.Controls.Canvas.SetTop(_ecContorni[i], r.Y * sc);
            _ecContorni[i].Width = r.Width * sc; _ecContorni[i].Height = r.Height * sc;
        }
        foreach (var (m, idx, lato) in _ecManiglie)
        {
            // Skips handles whose window no longer exists, e.g. after a removal and before the
            // handles are rebuilt.
            if (idx >= fin.Length) continue;
            var r = fin[idx];
            double mx = (r.X + r.Width / 2.0) * sc, my = (r.Y + r.Height / 2.0) * sc;
            // Edge handles sit at their edge midpoints and the move handle at the centre. The
            // number badge sits offset from the top-left corner, and the delete handle 26 px
            // inside the top-right corner.
            var (cx, cy) = lato == Strings.MANIGLIA ? (r.X * sc, my) : lato == Strings.MANIGLIA_DX ? (r.Right * sc, my)
                         : lato == Strings.MANIGLIA_TOP ? (mx, r.Y * sc) : lato == Strings.MANIGLIA_BASSO ? (mx, r.Bottom * sc)
                         : lato == Strings.MANIGLIA_SPOSTA ? (mx, my)
                         : lato == Strings.MANIGLIA_NUM ? (r.X * sc + IdlePixelAlSecondo, r.Y * sc + IdlePixelAlSecondo) : (r.Right * sc - 26, r.Y * sc + 26);
            // Every handle is clamped so it stays fully inside the grid.
            System.Windows.Controls.Canvas.SetLeft(m, Math.Clamp(cx - m.Width / 2, 0, g.Width - m.Width));
            System.Windows.Controls.Canvas.SetTop(m, Math.Clamp(cy - m.Height / 2, 0, g.Height - m.Height));
        }
    }

    // sposta un bordo della finestra o la finestra intera
    private void ManigliaMove(System.Windows.Point pos)
    {
        var forma = FoglioRegolabileEc;
        double sc = GrigliaManiglieEc.Width / forma.W;      // px-schermo per px-foto
        // The offset is measured from the drag start and converted to sheet pixels; e.g. sc 0.5
        // and a 30 px mouse move give 60.
        int dx = (int)Math.Round((pos.X - _ecManStart.X) / sc);
        int dy = (int)Math.Round((pos.Y - _ecManStart.Y) / sc);
        // Edits always start from the snapshot taken at drag start, so rounding does not build up
        // over mouse moves.
        var nuove = (OpenCvSharp.Rect[])_ecManPartenza.Clone();
        for (int i = 0; i < nuove.Length; i++)
        {
            if (i != _ecManIdx) continue;
            var p0 = _ecManPartenza[i];
            int x0 = p0.Left, y0 = p0.Top, x1 = p0.Right, y1 = p0.Bottom;
            switch (_ecManLato)
            {
                case Strings.MANIGLIA:
                    // An edge dragged within CorniciRecentiMax of the sheet border snaps onto it.
                    x0 += dx; if (x0 < CorniciRecentiMax) x0 = 0; break;
                case Strings.MANIGLIA_DX:
                    x1 += dx; if (x1 > forma.W - CorniciRecentiMax) x1 = forma.W; break;
                case Strings.MANIGLIA_TOP:
                    y0 += dy; if (y0 < CorniciRecentiMax) y0 = 0; break;
                case Strings.MANIGLIA_BASSO:
                    y1 += dy; if (y1 > forma.H - CorniciRecentiMax) y1 = forma.H; break;
                default: // trascinamento del blocco intero: si aggancia ai bordi se passa vicino
                    // The whole block is first kept inside the sheet, then snapped to any border
                    // it comes near.
                    x0 = Math.Clamp(p0.X + dx, 0, forma.W - p0.Width);
                    y0 = Math.Clamp(p0.Y + dy, 0, forma.H - p0.Height);
                    if (x0 < CorniciRecentiMax) x0 = 0; else if (x0 + p0.Width > forma.W - CorniciRecentiMax) x0 = forma.W - p0.Width;
                    if (y0 < CorniciRecentiMax) y0 = 0; else if (y0 + p0.Height > forma.H - CorniciRecentiMax) y0 = forma.H - p0.Height;
                    x1 = x0 + p0.Width; y1 = y0 + p0.Height;
                    break;
            }
            // A result outside the sheet or under 150 px in either direction drops the move, so
            // the last valid layout stays.
            if (x0 < 0 || y0 < 0 || x1 > forma.W || y1 > forma.H || x1 - x0 < 150 || y1 - y0 < 150) return;
            // The right edge may not pass the larger of _ecManLimiteX and its position at drag
            // start.
            if (x1 > Math.Max(_ecManLimiteX, p0.Right)) return;
            nuove[i] = new(x0, y0, x1 - x0, y1 - y0);
        }
        // Each rectangle is inflated by 1 px, so windows that merely touch also count as
        // overlapping.
        if (EcSiSovrappongono(nuove)) return; // due elementi non si sovrappongono mai
        if (CertRegolabileEc) { _ecCertFinestre = nuove; AggEcManiglie(); return; }
        if (_ecPasso == 1) // la scheda dati non deve mai sparire: le scritte restano leggibili
        {
            var prova = Photobooth.Services.EditorCornice.ConFinestre(_ecForma, nuove);
            int per = Photobooth.Services.EditorCornice.SpessoreScritta(prova);
            // Rejects a layout only if the caption band falls below its minimum and also gets
            // thinner than now, so a band already too thin may still grow.
            if (per < SpessoreMinimoScritta(prova) && per < Photobooth.Services.EditorCornice.SpessoreScritta(_ecForma)) return;
            _ecForma = prova;
        }
        else _ecFinestre = nuove;
        AggEcManiglie();
    }

    private static bool EcSiSovrappongono(OpenCvSharp.Rect[] riq)
    {
        for (int i = 0; i < riq.Length; i++)
            for (int j = i + 1; j < riq.Length; j++)
            {
                // E.g. a window at X 0 width 100 inflates to X -1 width 102, so it meets a
                // neighbour starting at X 100.
                var inflata = new OpenCvSharp.Rect(riq[i].X - 1, riq[i].Y - 1, riq[i].Width + 2, riq[i].Height + 2);
                if ((inflata & riq[j]).Width > 0 && (inflata & riq[j]).Height > 0) return true;
            }
        return false;
    }

    private void Risistema(int modo)
    {
        // Only allowed in step 1 on a generated frame and while no work is running.
        if (_ecLavoro || _ecPasso != 1 || _ecForma.Png != null) return;
        // The topmost window serves as the template that DisponiFoto lays out in the given mode.
        var q = _ecForma.Finestre.Aggregate((a, b) => a.Y < b.Y ? a : b); // il pezzo più in alto fa da modello
        _ecForma = Photobooth.Services.EditorCornice.ConFinestre(_ecForma, Photobooth.Services.EditorCornice.DisponiFoto(q, modo));
        ProvocaProposteForma(_ecForma.Finestre);
    }

    private void Aggiungi(object s, RoutedEventArgs e)
    {
        if (_ecLavoro || _ecPasso != 1 || _ecForma.Png != null) return;
        var forma = _ecForma;
        var fin = forma.Finestre;
        // A frame holds at most 6 windows.
        if (fin.Length >= 6) { MostraOverlayErrore(string.Format(T(Strings.EC_FOTO_MAX), 6), null); return; }
        // prima una foto grande, poi una piccola: il primo spazio libero
        foreach (double dim in new[] { 0.33, 0.22 })
        {
            // Tries a 3:2 window of 33%, then 22%, of the longer side; e.g. 1800x1200 first gives
            // 594x396. Spots are scanned in 20 px steps row by row from the top-left, and the
            // first one wins if it stays 20 px clear of every window and keeps the caption band at
            // its minimum thickness.
            int l = (int)(Math.Max(forma.W, forma.H) * dim), h = l * 2 / 3;
            for (int y = 20; y + h <= forma.H - 20; y += 20)
                for (int x = 20; x + l <= forma.W - 20; x += 20)
                {
                    var cand = new OpenCvSharp.Rect(x, y, l, h);
                    var largo = new OpenCvSharp.Rect(x - 20, y - 20, l + 40, h + 40); // un po' di margine dai pezzi vicini
                    if (!fin.Any(f => f.IntersectsWith(largo)))
                    {
                        var prova = Photobooth.Services.EditorCornice.ConFinestre(forma, fin.Append(cand).ToArray());
                        if (Photobooth.Services.EditorCornice.SpessoreScritta(prova) >= SpessoreMinimoScritta(prova))
                        {
                            _ecForma = prova; ProvocaProposteForma(_ecForma.Finestre);
                            return;
                        }
                    }
                }
        }
        MostraOverlayErrore(T(Strings.EC_NO_SPACE), null);
    }

    private void EliminaFinestraEc(int i)
    {
        if (InPngEc) // cornice di partenza in PNG: si può togliere un buco, minimo uno
        {
            // At least one hole always remains.
            if (_ecLavoro || _ecFinestre.Length <= 1) return;
            _ecFinestre = _ecFinestre.Where((_, x) => x != i).ToArray();
            AggiornaAnteprimaEc(); return;
        }
        // A generated frame can lose a window only in step 1 and only when more than one window
        // remains.
        if (_ecLavoro || _ecPasso != 1 || _ecForma.Finestre.Length <= 1) return;
        _ecForma = Photobooth.Services.EditorCornice.ConFinestre(_ecForma, _ecForma.Finestre.Where((_, x) => x != i).ToArray());
        ProvocaProposteForma(_ecForma.Finestre);
    }
}
