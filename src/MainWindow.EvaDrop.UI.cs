/*
 * Fills localized settings labels, builds overlay bitmaps with WPF drawing, and finds the file
 * paths used when making videos. CaricaCorniceConNumeri renders a frame PNG with numbered red
 * boxes over its holes. DisegnaFinale composes the closing card of a custom video from an optional
 * logo and the text lines given by RigheTestoFinale, and reports where each block was placed. The
 * video engine is looked for in the application folder, and the logo path is read from small text
 * files or taken from the video settings.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Photobooth.Services;
using Photobooth.Models;
using WpfText = System.Windows.Documents.Inline;

namespace Photobooth;

public partial class MainWindow
{
    private void AggiornaTestiImpostazioniVisibilita()
    {
        // Each label is set only when its element exists. The auto-launch title also has its icon
        // removed by SenzaIconaConverter.Togli.
        if (TxtGalleriaVisibileLabel != null)
            TxtGalleriaVisibileLabel.Text = Loc("set_gallery_visible_label");
        if (TxtKioskMode != null)
            TxtKioskMode.Text = Loc("set_kiosk_mode");
        if (LblAvvioAutoTitolo != null)
            LblAvvioAutoTitolo.Text = SenzaIconaConverter.Togli(Loc("set_auto_launch_title"));
        if (TxtAvvioAutoDesc != null)
            TxtAvvioAutoDesc.Text = Loc("set_auto_launch_desc");
        if (TxtOverlayErroreTitolo != null)
            TxtOverlayErroreTitolo.Text = Loc("set_photobooth_error_title");
        if (TxtGalleriaVisibileDesc != null)
            TxtGalleriaVisibileDesc.Text = Loc("set_gallery_visible_desc");
        if (TxtStampaVisibileLabel != null)
            TxtStampaVisibileLabel.Text = Loc("set_print_visible_label");
        if (TxtStampaVisibileDesc != null)
            TxtStampaVisibileDesc.Text = Loc("set_print_visible_desc");
    }

    // Carica il PNG della cornice e, se ci sono riquadri, disegna sopra
    // ciascuno un numero evidente in base all'ordine dello scatto. L'overlay
    // è solo visivo.
    private System.Windows.Media.ImageSource? CaricaCorniceConNumeri(string corniceePath, System.Collections.Generic.List<OpenCvSharp.Rect>? holes = null)
    {
        try
        {
            var baseBmp = Photobooth.Services.BitmapHelper.CaricaSafe(corniceePath);
            if (baseBmp == null) return null;
            // If no holes are passed, the session's holes are used. With no holes, or a bitmap of
            // zero size, the plain frame is returned without numbers.
            holes ??= _session.Holes;
            if (holes == null || holes.Count == 0) return baseBmp;

            int w = baseBmp.PixelWidth, h = baseBmp.PixelHeight;
            if (w <= 0 || h <= 0) return baseBmp;

            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // Immagine base (frame completo)
                dc.DrawImage(baseBmp, new System.Windows.Rect(0, 0, w, h));

                // Fill semitrasparente rosso + bordo rosso forte per ogni riquadro
                var fillBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x78, 0xDC, 0x1E, 0x1E));
                fillBrush.Freeze();
                // The border is 0.6% of the image's shorter side, but never less than 4 px: a
                // 2000x3000 frame gives 12 px.
                double borderW = Math.Max(4, Math.Min(w, h) * 0.006);
                var pen = new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xDC, 0x1E, 0x1E)),
                    borderW);
                pen.Brush.Freeze();
                pen.Freeze();
                var outlinePen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, Math.Max(3, borderW));
                outlinePen.Freeze();

                // Font grande e in grassetto
                var typeface = new System.Windows.Media.Typeface(
                    new System.Windows.Media.FontFamily(apa.bgt.Ht()),
                    System.Windows.FontStyles.Normal,
                    System.Windows.FontWeights.Bold,
                    System.Windows.FontStretches.Normal);

                for (int i = 0; i < holes.Count; i++)
                {
                    var hole = holes[i];
                    var rect = new System.Windows.Rect(hole.X, hole.Y, hole.Width, hole.Height);
                    dc.DrawRectangle(fillBrush, pen, rect);

                    // Numero ordine: metà del lato corto del riquadro
                    double fontSize = Math.Min(rect.Width, rect.Height) * 0.5;
                    // Limita anche alla dimensione dell'immagine totale per evitare valori enormi
                    fontSize = Math.Min(fontSize, Math.Min(w, h) * 0.4);

                    var ft = new System.Windows.Media.FormattedText(
                        (i + 1).ToString(),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        System.Windows.Media.Brushes.White,
                        96);

                    double tx = rect.X + (rect.Width - ft.Width) / 2.0;
                    double ty = rect.Y + (rect.Height - ft.Height) / 2.0;
                    var origin = new System.Windows.Point(tx, ty);
                    // The digit is drawn as geometry so that it gets a white fill with a black
                    // outline from outlinePen.
                    var geo = ft.BuildGeometry(origin);
                    dc.DrawGeometry(System.Windows.Media.Brushes.White, outlinePen, geo);
                }
            }

            // Rendered at 96 DPI at the bitmap's pixel size, so the hole rectangles, given in
            // pixels, line up with the frame. Freezing the bitmap allows it to be used from other
            // threads.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
        catch (Exception ex)
        {
            // On any failure the error is logged and the plain frame is returned, or null if
            // loading that also fails.
            Photobooth.Services.AppLogger.Silent(apa.bgt.tp(), ex);
            try { return Photobooth.Services.BitmapHelper.CaricaSafe(corniceePath); } catch { return null; }
        }
    }

    private void MostraStripQrVideoInPreparazione()
    {
        if (StripQrVideo == null) return;

        TxtStripQrVideo.Text    = Loc("strip_qr_todo_prefix");
        TxtStripQrVideoSub.Text = Loc("strip_qr_todo_suffix");

        StripQrVideo.Visibility = Visibility.Visible;
    }

    private static string? PercorsoMotoreVideo()
    {
        // Returns the engine path under the application base directory, or null when the file is
        // missing.
        string predefPath    = Path.Combine(AppContext.BaseDirectory, apa.bgt.UA(), apa.bgt.Ua());

        if (!File.Exists(predefPath)) return null;
        return predefPath;
    }

    private string? PercorsoLogoSalvato()
    {
        // Preferisce il logo standby se presente, altrimenti ricade su quello
        // principale.
        foreach (var f in new[] { LastLogoStandbyFile, LastLogoFile })
        {
            try
            {
                if (!File.Exists(f)) continue;
                string p = File.ReadAllText(f).Trim();
                if (p != string.Empty && File.Exists(p)) return p;
            }
            catch { }
        }
        return null;
    }

    private string? PercorsoLogoVideo(VideoPersonalizzato vp)
    {
        // The video's own logo is used when it is set and exists. Otherwise the saved logo is
        // used.
        if (vp.LogoFile != string.Empty && File.Exists(vp.LogoFile)) return vp.LogoFile;
        return PercorsoLogoSalvato();
    }

    private List<string> RigheTestoFinale(VideoPersonalizzato vp)
    {
        var righe = new List<string>();
        // The Instagram line stays empty when no handle is set, and a leading @ is removed before
        // the prefix is added. The website has the pattern from UB removed, ignoring case, and its
        // trailing slashes trimmed.
        AggiungiRiga(vp.ScrittaInstagram, _adInstagram.Trim() == string.Empty ? string.Empty : apa.bgt.Om() + _adInstagram.Trim().TrimStart('@'), ref righe);
        AggiungiRiga(vp.ScrittaSito, System.Text.RegularExpressions.Regex.Replace(_adSitoWeb.Trim(), apa.bgt.UB(), string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase).TrimEnd('/'), ref righe);
        AggiungiRiga(vp.ScrittaTelefono, _adWhatsApp, ref righe);
        AggiungiRiga(vp.ScrittaMiaAccesa, vp.ScrittaMia, ref righe);
        return righe;
    }

    // --- Disegna testo + logo finale centrati ---
    private BitmapSource? DisegnaFinale(VideoPersonalizzato v, string? logoPath, int w, int h)
        => DisegnaFinale(v, logoPath, w, h, out _, out _);

    /// <summary>
    /// Variante che restituisce anche i rettangoli (in pixel del video finale)
    /// del logo e del testo disegnati; vuoti se il blocco non è stato prodotto.
    /// </summary>
    private BitmapSource? DisegnaFinale(VideoPersonalizzato vp, string? logoPath, int w, int h, out Rect rUnica, out Rect rLibera)
    {
        // Both rectangles start Empty, so callers can tell which blocks were actually drawn.
        rUnica = rLibera = Rect.Empty;

        var righe = RigheTestoFinale(vp);

        BitmapSource? logo = null;
        if (logoPath != null)
        {
            try { logo = Photobooth.Services.BitmapHelper.CaricaThumbnail(logoPath, Math.Max(w, h)); } catch { }
        }

        // With no logo and no text there is nothing to draw, so no bitmap is returned.
        if (logo == null && righe.Count == 0) return null;

        // The text colour contrasts with the background: a white card gets black text.
        var testoBrush = vp.FinaleBianco ? Brushes.Black : Brushes.White;
        var font = new Typeface((FontFamily)FindResource(apa.bgt.bm()), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Moltiplicatore scala testo finale, limitato a 0.5 – 2.0.
        double scalaFinale = Math.Clamp(vp.FinaleTestoScala, 0.5, 2.0);

        var txts = new List<FormattedText>();
        for (int i = 0; i < righe.Count; i++)
        {
            // The first line uses 6.2% of the height and the others 5%, times the scale (h=1080
            // gives about 67 for the first line). Any line wider than 94% of the width is shrunk
            // in proportion.
            double fontSize = h * (i == 0 ? 0.062 : 0.05) * scalaFinale;
            var t = CreaTestoFormattato(righe[i], testoBrush, fontSize, font, dpi);
            if (t.Width > w * 0.94) { fontSize *= w * 0.94 / t.Width; t = CreaTestoFormattato(righe[i], testoBrush, fontSize, font, dpi); }
            txts.Add(t);
        }
        double logoH = 0, logoW = 0;
        if (logo != null)
        {
            // An explicit FinaleLogoGrandezza sets the logo height. Otherwise it is 0.45 of the
            // height with no text, 0.38 with one line and 0.32 with more. The width follows the
            // aspect ratio and is capped at 90% of the card width.
            logoH = h * (vp.FinaleLogoGrandezza ?? (righe.Count == 0 ? 0.45 : righe.Count == 1 ? 0.38 : 0.32));
            logoW = logoH * logo.PixelWidth / logo.PixelHeight;
            if (logoW > w * 0.9) { logoH *= w * 0.9 / logoW; logoW = w * 0.9; }
        }
        double gap = h * 0.045, lineGap = h * 0.015, textH = 0, textW = 0;
        for (int i = 0; i < txts.Count; i++) { textH += txts[i].Height + (i > 0 ? lineGap : 0); textW = Math.Max(textW, txts[i].Width); }
        // The logo, the gap and the text are stacked and centred vertically: with h=1000, logoH
        // 320, textH 100 and gap 45, blockH is 465 and blockY is 267.5.
        double blockH = logoH + textH + (logo != null && txts.Count > 0 ? gap : 0), blockY = (h - blockH) / 2.0;
        Point logoCenter = new Point(w / 2.0, blockY + logoH / 2.0), textCenter = new Point(w / 2.0, blockY + (logo != null ? logoH + gap : 0) + textH / 2.0);
        // Custom positions are fractions of the width and height, and they replace the stacked
        // centre only when both coordinates are set.
        if (vp.FinaleLogoX.HasValue && vp.FinaleLogoY.HasValue) logoCenter = new Point(vp.FinaleLogoX.Value * w, vp.FinaleLogoY.Value * h);
        if (vp.FinaleTestoX.HasValue && vp.FinaleTestoY.HasValue) textCenter = new Point(vp.FinaleTestoX.Value * w, vp.FinaleTestoY.Value * h);
        if (logo != null) rUnica = new Rect(logoCenter.X - logoW / 2.0, logoCenter.Y - logoH / 2.0, logoW, logoH);
        if (txts.Count > 0) rLibera = new Rect(textCenter.X - textW / 2.0, textCenter.Y - textH / 2.0, textW, textH);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(vp.FinaleBianco ? Brushes.White : Brushes.Black, null, new Rect(0, 0, w, h));
            if (logo != null) dc.DrawImage(logo, rUnica);
            // The lines are drawn top-down from the text block's top edge, each one centred
            // horizontally on textCenter.X.
            double ty = rLibera.IsEmpty ? 0 : rLibera.Top;
            for (int i = 0; i < txts.Count; i++) { if (i > 0) ty += lineGap; dc.DrawText(txts[i], new Point(textCenter.X - txts[i].Width / 2.0, ty)); ty += txts[i].Height; }
        }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

}
