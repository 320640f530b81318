/*
 * Finds a certificate sheet in a BGR image by growing a rectangle around a uniform light sample,
 * lays out photo windows in a zone, reads the windows back from a generated drawing, and builds
 * BGRA frames with those windows transparent. A drawing goes through DaRisultato, then
 * FinestreDellAi, which matches gray components from MaschereDell and Componenti to the windows of
 * a FormaCornice, then CorniceRegolata, which paints over gray holes and clears windows through
 * Cornice. For PNG frames, DaPng and ConFinestre build the shape, and BuchiVelati, PulisciVelo,
 * VuotoScoperto and CorniceSistemata adjust its holes. The only shared state is the static
 * readonly shapes and colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace Photobooth.Services;

/// <summary>
/// Editor delle cornici: riconoscimento del foglio del certificato, disposizione
/// delle finestre per le foto, lettura delle finestre da un disegno generato e
/// sistemazione dei PNG trasparenti delle cornici.
/// </summary>
public static partial class EditorCornice
{
    // Limite inferiore (frazione dell'altezza) della striscia in cui si cercano
    // i lati del foglio del certificato.
    public const double CertificatoCaselleFino = 0.68;

    /// <summary>Il foglio del certificato: il rettangolo chiaro che si allarga
    /// attorno a un campione preso sul foglio stesso. Null se il campione non è
    /// uniforme o se il rettangolo trovato è troppo piccolo.</summary>
    public static OpenCvSharp.Rect? FoglioCertificato(Mat img)
    {
        // The column scans test only the band from 10% to 68% of the height. For a 1200-pixel
        // image that is rows 120 to 816, so each column test reads 696 pixels.
        int alto = (int)(img.Height * 0.1);
        int basso = (int)(img.Height * CertificatoCaselleFino);
        // This is the sample region, taken as lying on the sheet. On an 1800×1200 image it spans x
        // 1152–1548 and y 300–600. ColoreNomeCertificato reads the same region.
        using var area = new Mat(img, new OpenCvSharp.Rect(
            (int)(img.Width * 0.64), (int)(img.Height * 0.25),
            (int)(img.Width * 0.22), (int)(img.Height * 0.25)));
        Cv2.MeanStdDev(area, out var media, out var std);
        // If any channel's standard deviation is above 18, the sample is not uniform and no sheet
        // is reported.
        if (Math.Max(std.Val0, Math.Max(std.Val1, std.Val2)) > 18) return null;

        using var stacco = new Mat();
        // Absdiff against the mean Scalar gives each pixel's per-channel distance from the sample
        // colour. The two Max calls then keep the largest channel distance.
        Cv2.Absdiff(img, media, stacco);
        var canali = Cv2.Split(stacco);
        using var distanza = new Mat();
        Cv2.Max(canali[0], canali[1], distanza);
        Cv2.Max(distanza, canali[2], distanza);
        foreach (var c in canali) c.Dispose();
        using var foglio = new Mat();
        // BinaryInv at 40 marks a pixel as sheet (255) when every channel is within 40 of the
        // sample. For example, against (240,240,240) the pixel (210,235,245) has distance 30 and
        // counts as sheet.
        Cv2.Threshold(distanza, foglio, 40, 255, ThresholdTypes.BinaryInv);

        // Returns the fraction of sheet pixels in the rectangle, from 0 to 1, as the mean of the
        // 0/255 mask divided by 255.
        double FracciaChiara(OpenCvSharp.Rect r)
        {
            using var scompartoA = new Mat(foglio, r);
            return Cv2.Mean(scompartoA).Val0 / 255;
        }

        // Both horizontal scans start at 75% of the width (column 1350 on 1800). Each side moves
        // outward while the neighbouring column's band is at least 92% sheet, so x1 and x2 stop at
        // the last column before a failing one.
        int x1 = (int)(img.Width * 0.75);
        while (x1 > 0 && FracciaChiara(new OpenCvSharp.Rect(x1 - 1, alto, 1, basso - alto)) >= 0.92) x1--;
        int x2 = (int)(img.Width * 0.75);
        while (x2 < img.Width - 1 && FracciaChiara(new OpenCvSharp.Rect(x2 + 1, alto, 1, basso - alto)) >= 0.92) x2++;
        // The vertical scans test full rows from x1 to x2. y1 climbs from 40% of the height. y2
        // descends from 55% and stops at the first failing row or at 78% of the height, so y2 is
        // an exclusive bottom.
        int y1 = (int)(img.Height * 0.4);
        while (y1 > 0 && FracciaChiara(new OpenCvSharp.Rect(x1, y1 - 1, x2 - x1 + 1, 1)) >= 0.92) y1--;
        int y2 = (int)(img.Height * 0.55);
        while (y2 < img.Height * 0.78 && FracciaChiara(new OpenCvSharp.Rect(x1, y2, x2 - x1 + 1, 1)) >= 0.92) y2++;
        // The bottom is never placed above 64% of the height (row 768 on 1200), even when text
        // rows stop the downward scan early.
        y2 = Math.Max(y2, (int)(img.Height * 0.64));
        var foglio0 = new OpenCvSharp.Rect(x1, y1, x2 - x1 + 1, y2 - y1);
        // The rectangle is accepted only if it is at least a quarter of the image wide (450 on
        // 1800) and its top is at or above 30% of the height (row 360). Otherwise the result is
        // null.
        return foglio0.Width >= img.Width * 0.25 && y1 <= img.Height * 0.3 ? foglio0 : null;
    }

    /// <summary>Il colore delle scritte sotto il foglio del certificato, dalla
    /// mediana dei pixel che si staccano dallo sfondo. Null se il foglio non si
    /// trova, se i pixel sono troppo pochi o se il colore è troppo vicino allo
    /// sfondo.</summary>
    public static string? ColoreNomeCertificato(Mat img)
    {
        // A null sheet makes the whole result null.
        if (FoglioCertificato(img) is not { } foglio) return null;
        // Text is searched from the sheet's bottom edge down to 95% of the height, and this strip
        // needs at least 20 rows.
        int inizio = foglio.Bottom, fine = (int)(img.Height * 0.95);
        if (fine - inizio < 20) return null;
        using var areaNeutra = new Mat(img, new OpenCvSharp.Rect(
            (int)(img.Width * 0.64), (int)(img.Height * 0.25),
            (int)(img.Width * 0.22), (int)(img.Height * 0.25)));
        // The mean of the sample region on the sheet serves as the background colour.
        var neutra = Cv2.Mean(areaNeutra);
        using var area = new Mat(img, new OpenCvSharp.Rect(
            foglio.X, inizio, foglio.Width, fine - inizio));
        var pixel = new List<Vec3b>();
        // Only every second row and column is read, which is a quarter of the pixels.
        for (int y = 0; y < area.Rows; y += 2)
            for (int x = 0; x < area.Cols; x += 2)
            {
                var p = area.At<Vec3b>(y, x);
                // A pixel is kept as text when its largest per-channel distance from the
                // background is over 80.
                if (Math.Max(Math.Abs(p.Item0 - neutra.Val0),
                    Math.Max(Math.Abs(p.Item1 - neutra.Val1),
                        Math.Abs(p.Item2 - neutra.Val2))) > 80)
                    pixel.Add(p);
            }
        // With fewer than 200 kept pixels, the colour is not trusted and the result is null.
        if (pixel.Count < 200) return null;
        // Each channel's median is taken separately, so the result can combine channels from
        // different pixels. With an even count, ElementAt(Count/2) takes the upper middle value.
        int Mediana(Func<Vec3b, byte> f)
            => pixel.Select(f).OrderBy(v => v).ElementAt(pixel.Count / 2);
        int b = Mediana(p => p.Item0), g = Mediana(p => p.Item1),
            r = Mediana(p => p.Item2);
        // The colour is rejected when its luma is within 60 of the background's. Otherwise it is
        // written as #RRGGBB, with the BGR channels reordered: b=20, g=40, r=200 gives "#C82814".
        return Math.Abs(Luma(b, g, r) - Luma(neutra.Val0, neutra.Val1, neutra.Val2)) < 60 ? null
            : $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>Il rettangolo entro il quale stanno le righe di testo del
    /// certificato, null se il foglio non si trova.</summary>
    public static OpenCvSharp.Rect? AreaScritteCertificato(Mat img)
    {
        if (FoglioCertificato(img) is not { } foglio) return null;
        // The inset is 1.5% of the image width (27 pixels on 1800) and is applied on all four
        // sides of the sheet.
        var m = (int)(img.Width * 0.015);
        return new OpenCvSharp.Rect(
            foglio.Left + m, foglio.Top + m,
            foglio.Width - 2 * m, foglio.Height - 2 * m);
    }

    /// <summary>Disposizione in righe delle n finestre dentro la zona, scelta
    /// fra i numeri di righe possibili come quella con le proporzioni più
    /// vicine a 3:2.</summary>
    public static OpenCvSharp.Rect[] DisponiFoto(OpenCvSharp.Rect zona, int n)
    {
        // This is the gap in pixels between neighbouring windows, both across and down.
        const int Margine = 20;
        OpenCvSharp.Rect[]? migliore = null;
        double punteggio = double.MaxValue;
        // Each row count from 1 to n is tried. The loop stops once the row height drops below 150,
        // because more rows can only make rows shorter.
        for (int righe = 1; righe <= n; righe++)
        {
            // The example zone 1000×600 with n=2 is traced in the following comments. Here, with 2
            // rows: (600−20)/2 = 290.
            int altezza = (zona.Height - Margine * (righe - 1)) / righe;
            if (altezza < 150) break;
            var finestre = new List<OpenCvSharp.Rect>();
            double errore = 0;
            for (int riga = 0; riga < righe && errore < double.MaxValue; riga++)
            {
                // The first n % righe rows get one extra window. For n=5 and 2 rows, that gives 3
                // then 2.
                int nRiga = n / righe + (riga < n % righe ? 1 : 0);
                int larghezza = (zona.Width - Margine * (nRiga - 1)) / nRiga;
                // A window narrower than 150 makes this whole row count fail, because errore is
                // set to the maximum so it can never win.
                if (larghezza < 150) { errore = double.MaxValue; break; }
                int y = zona.Y + riga * (altezza + Margine);
                // The last row reaches zona.Bottom, and below the last column reaches zona.Right,
                // so the remainder of the integer division is absorbed and the zone is filled
                // exactly.
                int alt = riga == righe - 1 ? zona.Bottom - y : altezza;
                for (int colonna = 0; colonna < nRiga; colonna++)
                {
                    int x = zona.X + colonna * (larghezza + Margine);
                    int largh = colonna == nRiga - 1 ? zona.Right - x : larghezza;
                    finestre.Add(new OpenCvSharp.Rect(x, y, largh, alt));
                    // The error is |ln(ratio / 1.5)|, which treats a window twice too wide and one
                    // twice too narrow alike. For 1000×600 with n=2: one row gives 490×600 and
                    // 510×600, error 0.61+0.57 = 1.18. Two rows give 1000×290 twice, error 1.66.
                    // So one row wins.
                    errore += Math.Abs(Math.Log((double)largh / alt / (3.0 / 2)));
                }
            }
            // The strict comparison keeps the fewer-row layout on ties.
            if (errore < punteggio)
            {
                punteggio = errore;
                migliore = finestre.ToArray();
            }
        }
        // If no row count passes the 150-pixel limits, the whole zone becomes a single window.
        return migliore ?? new[] { zona };
    }

    /// <summary>La tela su cui disegnare la cornice: chiara, con le finestre
    /// grigie.</summary>
    public static Mat Tela(FormaCornice f)
    {
        // The canvas is filled with Chiaro, and each window is painted solid Grigio (thickness −1
        // fills the rectangle). That gray lies in the range MaschereDell treats as gray.
        var tela = new Mat(f.H, f.W, MatType.CV_8UC3, Chiaro);
        foreach (var r in f.Finestre) Cv2.Rectangle(tela, r, Grigio, -1);
        return tela;
    }

    /// <summary>Codifica un Mat BGR in base64 JPEG, ridimensionabile.</summary>
    public static string Base64Jpeg(Mat m, int latoMax = 0, int qualita = 92)
    {
        using var daInviare = new Mat();
        // The scale factor brings the longest side down to latoMax and never enlarges. A latoMax
        // of 0 means no resizing. For 1800×1200 with latoMax 900, the factor is 0.5 and the result
        // is 900×600.
        var fattore = latoMax > 0
            ? Math.Min(1.0, (double)latoMax / Math.Max(m.Width, m.Height)) : 1;
        if (fattore < 1) Cv2.Resize(m, daInviare, default, fattore, fattore,
            InterpolationFlags.Area);
        else m.CopyTo(daInviare);
        Cv2.ImEncode(".jpg", daInviare, out var bytes, new[]
            { new ImageEncodingParam(ImwriteFlags.JpegQuality, qualita) });
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Legge il disegno ricevuto (JPEG o PNG) alla scala della forma.</summary>
    public static Mat DaRisultato(byte[] jpgOPng, FormaCornice f)
    {
        using var arrivo = Cv2.ImDecode(jpgOPng, ImreadModes.Color);
        // Bytes that do not decode as an image give an empty Mat, and that is reported as
        // InvalidDataException.
        if (arrivo.Empty()) throw new InvalidDataException(
            "disegno non leggibile");
        var scala = new Mat();
        // The image is stretched to exactly f.W×f.H whatever its aspect, so the shape's rectangles
        // apply directly to it. The caller owns the returned Mat.
        Cv2.Resize(arrivo, scala, new Size(f.W, f.H), 0, 0,
            InterpolationFlags.Lanczos4);
        return scala;
    }

    /// <summary>Le finestre del disegno: per ogni finestra della forma il
    /// componente grigio che la copre di più, allargato verso la scritta solo
    /// se nessun'altra finestra sta in mezzo e limitato a metà strada dalle
    /// finestre vicine.</summary>
    public static OpenCvSharp.Rect[] FinestreDellAi(Mat img, FormaCornice f)
    {
        using var maschere = MaschereDell(img);
        // Only gray regions of more than 4000 pixels come back as candidate bounding boxes.
        var componenti = Componenti(maschere);
        var esito = new OpenCvSharp.Rect[f.Finestre.Length];
        // Each component can be assigned to one window at most. Windows are handled in order, so
        // earlier windows get first choice.
        var usati = new HashSet<int>();
        for (int i = 0; i < f.Finestre.Length; i++)
        {
            var p = f.Finestre[i];
            long areaPrevista = (long)p.Width * p.Height;
            int scelto = -1;
            long coperta = 0;
            for (int u = 0; u < componenti.Count; u++)
            {
                if (usati.Contains(u)) continue;
                var parte = componenti[u] & p;
                // Rect intersection can give zero or negative sizes, which the Max calls turn into
                // an area of 0.
                long comune = (long)Math.Max(0, parte.Width) * Math.Max(0, parte.Height);
                // A component qualifies when at least half of its bounding box lies in the window
                // and the overlap covers at least a quarter of the expected window. Among those,
                // the largest overlap wins. For example, a 500×400 window fully covered by a
                // 520×410 component passes both tests (400000 ≥ 213200 and 800000 ≥ 200000).
                if (comune * 2 >= (long)componenti[u].Width * componenti[u].Height
                    && comune * 4 >= areaPrevista && comune > coperta)
                {
                    coperta = comune;
                    scelto = u;
                }
            }
            if (scelto >= 0) usati.Add(scelto);
            // The bounds start as the union of the expected window and the matched box. With no
            // match, the expected window is kept.
            var unione = scelto >= 0 ? p | componenti[scelto] : p;
            int sinistra = unione.Left, sopra = unione.Top, destra = unione.Right, sotto = unione.Bottom;
            if (scelto >= 0)
            {
                var trovato = componenti[scelto];
                var s = f.Scritta;
                var altre = f.Finestre.Where((_, j) => j != i);
                // On each side that faces the text band, with no other window in between, that
                // edge is replaced by the component's own edge. On that side alone the result can
                // be narrower than the expected window.
                if (s.Left >= p.Right && !altre.Any(e => e.Left >= p.Right && e.Left < s.Left))
                    destra = trovato.Right;
                if (s.Right <= p.Left && !altre.Any(e => e.Right <= p.Left && e.Right > s.Right))
                    sinistra = trovato.Left;
                if (s.Top >= p.Bottom && !altre.Any(e => e.Top >= p.Bottom && e.Top < s.Top))
                    sotto = trovato.Bottom;
                if (s.Bottom <= p.Top && !altre.Any(e => e.Bottom <= p.Top && e.Bottom > s.Bottom))
                    sopra = trovato.Top;
            }
            // The side that faces each other window may extend at most to the midpoint of the gap,
            // and is never pulled inside the expected window. For p.Right=700 and z.Left=760, the
            // right edge is capped at 730. Only the first matching direction applies, and
            // horizontal directions are checked first.
            for (int k = 0; k < f.Finestre.Length; k++)
            {
                if (k == i) continue;
                var z = f.Finestre[k];
                if (z.Left >= p.Right) destra = Math.Min(destra, Math.Max(p.Right, (p.Right + z.Left) / 2));
                else if (z.Right <= p.Left) sinistra = Math.Max(sinistra, Math.Min(p.Left, (z.Right + p.Left) / 2));
                else if (z.Top >= p.Bottom) sotto = Math.Min(sotto, Math.Max(p.Bottom, (p.Bottom + z.Top) / 2));
                else if (z.Bottom <= p.Top) sopra = Math.Max(sopra, Math.Min(p.Top, (z.Bottom + p.Top) / 2));
            }
            // The results keep the same order as f.Finestre.
            esito[i] = new OpenCvSharp.Rect(sinistra, sopra, destra - sinistra, sotto - sopra);
        }
        return esito;
    }

    /// <summary>La maschera del grigio neutro del disegno, ripulita dai
    /// dettagli piccoli.</summary>
    private static Mat MaschereDell(Mat img)
    {
        var maschere = new Mat();
        // A pixel first qualifies when all three channels lie between 100 and 156.
        Cv2.InRange(img, new Scalar(100, 100, 100), new Scalar(156, 156, 156),
            maschere);
        // Solo i pixel poco saturi contano come grigio.
        var canali = Cv2.Split(img);
        using var maschA = new Mat();
        using var minimo = new Mat();
        Cv2.Max(canali[0], canali[1], maschA);
        Cv2.Max(maschA, canali[2], maschA);
        Cv2.Min(canali[0], canali[1], minimo);
        Cv2.Min(minimo, canali[2], minimo);
        foreach (var canale in canali) canale.Dispose();
        using var scarto = new Mat();
        // The difference between a pixel's highest and lowest channel measures its spread.
        // BinaryInv at 15 keeps spreads up to 15. So (120,130,128) stays gray, while (100,130,156)
        // is dropped even though each channel is in range.
        Cv2.Subtract(maschA, minimo, scarto);
        using var piatto = new Mat();
        Cv2.Threshold(scarto, piatto, 15, 255, ThresholdTypes.BinaryInv);
        Cv2.BitwiseAnd(maschere, piatto, maschere);
        using var nucleo = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(9, 9));
        // Opening with a 9×9 square removes gray specks and lines thinner than 9 pixels. The
        // caller disposes the returned mask.
        Cv2.MorphologyEx(maschere, maschere, MorphTypes.Open, nucleo);
        return maschere;
    }

    /// <summary>La cornice BGRA con le finestre rese trasparenti.</summary>
    public static Mat Cornice(Mat img, OpenCvSharp.Rect[] finestre)
    {
        var cornice = new Mat();
        // The BGR image gains a fully opaque alpha channel.
        Cv2.CvtColor(img, cornice, ColorConversionCodes.BGR2BGRA);
        foreach (var r in finestre)
        {
            // Each window must lie inside the image for the submatrix to be created. Its pixels
            // become fully transparent black.
            using var porzione = new Mat(cornice, r);
            porzione.SetTo(new Scalar(0, 0, 0, 0));
        }
        return cornice;
    }

    /// <summary>La cornice ricavata dal disegno: i buchi grigi vengono coperti
    /// col colore che li circonda, le finestre scelte diventano trasparenti e,
    /// con <paramref name="sopra"/>, dove si sovrappongono a quelle del disegno
    /// resta visibile tutto tranne il grigio più esteso.</summary>
    public static Mat CorniceRegolata(Mat img, OpenCvSharp.Rect[] dellAi,
        OpenCvSharp.Rect[] scelte, bool sopra = false)
    {
        // The changes go into a clone, so img keeps its original colours for ColoreAttorno to
        // sample.
        using var copia = img.Clone();
        using var maschere = MaschereDell(img);
        using var dilatata = new Mat();
        using (var nucleo = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(9, 9)))
            Cv2.Dilate(maschere, dilatata, nucleo);
        var intero = new OpenCvSharp.Rect(0, 0, img.Width, img.Height);
        foreach (var buco in Componenti(maschere))
        {
            // Each hole's box is grown by 5 pixels per side and clipped to the image. Only pixels
            // set in the dilated mask get the surrounding colour.
            var attorno = new OpenCvSharp.Rect(buco.X - 5, buco.Y - 5,
                buco.Width + 10, buco.Height + 10) & intero;
            using var dove = new Mat(dilatata, attorno);
            using var zona = new Mat(copia, attorno);
            zona.SetTo(ColoreAttorno(img, buco, dilatata), dove);
        }
        // The chosen windows are cleared on the repainted copy, not on the original image.
        var cornice = Cornice(copia, scelte);
        if (sopra)
        {
            foreach (var scelta in scelte)
                foreach (var ai in dellAi)
                {
                    // Each overlap between a chosen window and a window found in the drawing is
                    // handled on its own.
                    var comune = scelta & ai & intero;
                    if (comune.Width <= 0 || comune.Height <= 0) continue;
                    using var parte = new Mat(dilatata, comune).Clone();
                    using var etichette = new Mat();
                    using var stats = new Mat();
                    using var centri = new Mat();
                    int quanti = Cv2.ConnectedComponentsWithStats(parte, etichette, stats, centri);
                    // Label 0 is the background. Column 4 of stats holds each component's pixel
                    // count, and the first compare is against 0, so maggiore ends up as the
                    // largest component, or 0 if there is none.
                    int maggiore = 0;
                    for (int k = 1; k < quanti; k++)
                        if (stats.At<int>(k, 4) > (maggiore > 0 ? stats.At<int>(maggiore, 4) : 0))
                            maggiore = k;
                    using var grigio = new Mat(comune.Height, comune.Width, MatType.CV_8UC1, Scalar.All(0));
                    // If there is no gray component, grigio stays all zero, resto becomes all 255,
                    // and the whole overlap is restored as opaque.
                    if (maggiore > 0)
                        Cv2.InRange(etichette, new Scalar(maggiore), new Scalar(maggiore), grigio);
                    using var resto = new Mat();
                    Cv2.BitwiseNot(grigio, resto);
                    using var pezzo = new Mat();
                    using (var sorgente = new Mat(copia, comune))
                        Cv2.CvtColor(sorgente, pezzo, ColorConversionCodes.BGR2BGRA);
                    using var destinazione = new Mat(cornice, comune);
                    // The repainted pixels return with full alpha everywhere except the largest
                    // gray area, which stays transparent.
                    pezzo.CopyTo(destinazione, resto);
                }
        }
        return cornice;
    }

    /// <summary>Quante finestre grigie il disegno ha in più di quelle previste,
    /// contando solo i componenti grandi almeno un decimo della prevista più
    /// piccola.</summary>
    public static int FinestreInPiu(Mat img, OpenCvSharp.Rect[] previste)
    {
        // With no expected windows there is nothing to compare against, and the result is 0.
        if (previste.Length == 0) return 0;
        using var maschere = MaschereDell(img);
        // The threshold is a tenth of the smallest expected area. For a smallest window of
        // 540×405, components with a bounding box under 21870 are ignored.
        var soglia = previste.Min(r => (long)r.Width * r.Height) / 10;
        // The excess never goes below 0. Components already had to pass Componenti's 4000-pixel
        // count before this box-area test.
        return Math.Max(0, Componenti(maschere)
            .Count(r => (long)r.Width * r.Height >= soglia) - previste.Length);
    }

    /// <summary>I rettangoli dei componenti della maschera più grandi di 4000
    /// pixel.</summary>
    internal static List<OpenCvSharp.Rect> Componenti(Mat maschera)
    {
        using var etichette = new Mat();
        using var stats = new Mat();
        using var centri = new Mat();
        int quanti = Cv2.ConnectedComponentsWithStats(maschera, etichette, stats, centri);
        var componenti = new List<OpenCvSharp.Rect>();
        // Label 0 is the background and is skipped. Columns 0–3 hold left, top, width and height,
        // and column 4 holds the pixel count. A 64×64 blob (4096) is kept; a 63×63 blob (3969) is
        // not.
        for (int k = 1; k < quanti; k++)
            if (stats.At<int>(k, 4) > 4000)
                componenti.Add(new OpenCvSharp.Rect(
                    stats.At<int>(k, 0), stats.At<int>(k, 1),
                    stats.At<int>(k, 2), stats.At<int>(k, 3)));
        return componenti;
    }

    /// <summary>Il colore mediano delle quattro strisce attorno al rettangolo,
    /// esclusi i pixel marcati in <paramref name="escludi"/>; bianco se non
    /// resta nulla.</summary>
    private static Scalar ColoreAttorno(Mat img, OpenCvSharp.Rect w, Mat? escludi = null)
    {
        var riempi = new List<byte>[] { new(), new(), new() };
        var intero = new OpenCvSharp.Rect(0, 0, img.Width, img.Height);
        // The four strips are 20 pixels thick and start 10 pixels away from the rectangle. The
        // left strip, for example, covers x from w.X−30 to w.X−10.
        var zone = new[]
        {
            new OpenCvSharp.Rect(w.X - 30, w.Y, 20, w.Height),
            new OpenCvSharp.Rect(w.Right + 10, w.Y, 20, w.Height),
            new OpenCvSharp.Rect(w.X, w.Y - 30, w.Width, 20),
            new OpenCvSharp.Rect(w.X, w.Bottom + 10, w.Width, 20),
        };
        foreach (var z in zone)
        {
            var zz = z & intero;
            // A strip that reaches outside the image is skipped entirely instead of clipped. A
            // hole at the border is then sampled only from its inner sides.
            if (zz.Width <= 0 || zz.Height <= 0 || zz != z) continue;
            using var area = new Mat(img, zz);
            using var marcato = escludi != null ? new Mat(escludi, zz) : null;
            // Every second pixel is read in each direction. escludi must be the same size as img,
            // and marked pixels are left out.
            for (int yy = 0; yy < area.Rows; yy += 2)
                for (int xx = 0; xx < area.Cols; xx += 2)
                {
                    if (marcato != null && marcato.At<byte>(yy, xx) != 0) continue;
                    var px = area.At<Vec3b>(yy, xx);
                    riempi[0].Add(px.Item0);
                    riempi[1].Add(px.Item1);
                    riempi[2].Add(px.Item2);
                }
        }
        // White is returned when nothing was sampled. Otherwise each channel's median is taken on
        // its own.
        if (riempi[0].Count == 0) return new Scalar(255, 255, 255);
        return new Scalar(MedianaValori(riempi[0]), MedianaValori(riempi[1]),
            MedianaValori(riempi[2]));
    }

    /// <summary>Appoggia il logo BGRA sulla cornice BGRA nel rettangolo dato,
    /// ruotato di <paramref name="angolo"/> gradi attorno al suo centro, con la
    /// composizione alfa.</summary>
    public static void AppoggiaLogo(Mat corniceBgra, Mat logoBgra,
        OpenCvSharp.Rect dove, double angolo = 0)
    {
        // A target smaller than 2×2 draws nothing.
        if (dove.Width < 2 || dove.Height < 2) return;
        using var scalato = new Mat();
        // The logo is stretched to the target size, so its aspect ratio follows the target.
        Cv2.Resize(logoBgra, scalato, dove.Size, 0, 0, InterpolationFlags.Area);
        using var ruotato = new Mat();
        var logo = scalato;
        // Angles up to 0.5 degrees are treated as no rotation.
        if (Math.Abs(angolo) > 0.5)
        {
            double radianti = angolo * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radianti));
            double sin = Math.Abs(Math.Sin(radianti));
            // The canvas grows to the bounding box of the rotated logo. A 200×100 logo at 30°
            // needs 224×187; at 90° it needs 100×200.
            int larghezza = (int)Math.Ceiling(scalato.Width * cos + scalato.Height * sin);
            int altezza = (int)Math.Ceiling(scalato.Width * sin + scalato.Height * cos);
            using var rotazione = Cv2.GetRotationMatrix2D(
                new Point2f(scalato.Width / 2f, scalato.Height / 2f), -angolo, 1);
            // Shifting the translation by half the growth keeps the rotated logo centred on the
            // larger canvas.
            rotazione.Set(0, 2, rotazione.At<double>(0, 2) + (larghezza - scalato.Width) / 2.0);
            rotazione.Set(1, 2, rotazione.At<double>(1, 2) + (altezza - scalato.Height) / 2.0);
            // Colour is warped with replicated borders so the edges take no black fringe. Alpha is
            // then warped on its own with a border of 0 and put back, so the new corners are
            // transparent.
            Cv2.WarpAffine(scalato, ruotato, rotazione, new Size(larghezza, altezza),
                InterpolationFlags.Linear, BorderTypes.Replicate);
            using var alfa = new Mat();
            using var alfaRuotato = new Mat();
            Cv2.ExtractChannel(scalato, alfa, 3);
            Cv2.WarpAffine(alfa, alfaRuotato, rotazione, new Size(larghezza, altezza),
                InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(0));
            Cv2.InsertChannel(alfaRuotato, ruotato, 3);
            // The target is re-centred on the original centre at the new size, and may now extend
            // past the frame.
            dove = new OpenCvSharp.Rect(dove.X + (dove.Width - larghezza) / 2,
                dove.Y + (dove.Height - altezza) / 2, larghezza, altezza);
            logo = ruotato;
        }
        var visibile = dove & new OpenCvSharp.Rect(0, 0, corniceBgra.Width, corniceBgra.Height);
        if (visibile.Width < 1 || visibile.Height < 1) return;
        // dx and dy skip the logo pixels cut off where the target extends past the frame's left or
        // top edge.
        int dx = visibile.X - dove.X, dy = visibile.Y - dove.Y;
        using var zona = new Mat(corniceBgra, visibile);
        double sa = 0, da = 0, oa = 0;
        // This is alpha compositing of the logo over the frame: out alpha = sa + da(1−sa), and
        // colour = (s·sa + d·da(1−sa)) / oa. Mescola reads sa, da and oa, so they are set before
        // each call. With sa=0.5 and da=1, oa=1 and the colour is the average of s and d.
        byte Mescola(byte s, byte d) => (byte)Math.Round((s * sa + d * da * (1 - sa)) / oa);
        for (int y = 0; y < visibile.Height; y++)
            for (int x = 0; x < visibile.Width; x++)
            {
                var sopra = logo.At<Vec4b>(y + dy, x + dx);
                // Fully transparent logo pixels are skipped. This also keeps oa above zero in the
                // division.
                if (sopra.Item3 == 0) continue;
                var sotto = zona.At<Vec4b>(y, x);
                sa = sopra.Item3 / 255.0;
                da = sotto.Item3 / 255.0;
                oa = sa + da * (1 - sa);
                zona.Set(y, x, new Vec4b(Mescola(sopra.Item0, sotto.Item0),
                    Mescola(sopra.Item1, sotto.Item1), Mescola(sopra.Item2, sotto.Item2),
                    (byte)Math.Round(oa * 255)));
            }
    }

    /// <summary>Carica un'immagine come BGRA, null se manca o non è leggibile.</summary>
    public static Mat? CaricaLogo(string percorso)
    {
        if (!File.Exists(percorso)) return null;
        // Unchanged keeps any alpha channel. The caller owns the returned Mat.
        var letto = new Mat(percorso, ImreadModes.Unchanged);
        if (letto.Empty())
        {
            letto.Dispose();
            return null;
        }
        if (letto.Channels() == 4) return letto;
        var bgra = new Mat();
        // Anything that is not 1 or 4 channels is converted as 3-channel BGR.
        Cv2.CvtColor(letto, bgra, letto.Channels() == 1
            ? ColorConversionCodes.GRAY2BGRA : ColorConversionCodes.BGR2BGRA);
        letto.Dispose();
        return bgra;
    }

    /// <summary>Anteprima della cornice con la foto ritagliata al centro di ogni
    /// finestra, su fondo scuro.</summary>
    public static Mat Anteprima(Mat corniceBgra, OpenCvSharp.Rect[] finestre, Mat? foto)
    {
        // The dark background shows wherever no photo is placed and the frame is transparent.
        var tela = new Mat(corniceBgra.Rows, corniceBgra.Cols, MatType.CV_8UC3,
            new Scalar(85, 75, 60));
        if (foto != null && !foto.Empty())
        {
            foreach (var r in finestre)
            {
                // The photo is cropped at its centre to the window's aspect ratio. For a 1800×1200
                // photo and a 540×405 window (ratio 1.33), the width becomes round(1200·1.33) =
                // 1600, so columns 100–1700 are kept.
                double rapporto = (double)r.Width / r.Height;
                int larghezza = foto.Width, altezza = foto.Height;
                if ((double)larghezza / altezza > rapporto)
                    larghezza = (int)Math.Round(altezza * rapporto);
                else
                    altezza = (int)Math.Round(larghezza / rapporto);
                using var ritaglio = new Mat(foto, new OpenCvSharp.Rect(
                    (foto.Width - larghezza) / 2, (foto.Height - altezza) / 2,
                    larghezza, altezza));
                using var scalata = new Mat();
                Cv2.Resize(ritaglio, scalata, r.Size, 0, 0, InterpolationFlags.Area);
                using var destinazione = new Mat(tela, r);
                scalata.CopyTo(destinazione);
            }
        }
        // The frame is composited over the canvas with its alpha: under + (over − under)·alpha,
        // computed in float so negative differences survive. Where alpha is 0, the photo or
        // background shows through.
        using var colori = new Mat();
        using var alfa = new Mat();
        Cv2.CvtColor(corniceBgra, colori, ColorConversionCodes.BGRA2BGR);
        Cv2.ExtractChannel(corniceBgra, alfa, 3);
        using var peso = new Mat();
        alfa.ConvertTo(peso, MatType.CV_32FC1, 1.0 / 255);
        using var peso3 = new Mat();
        Cv2.Merge(new[] { peso, peso, peso }, peso3);
        using var sotto = new Mat();
        tela.ConvertTo(sotto, MatType.CV_32FC3);
        using var sopra = new Mat();
        colori.ConvertTo(sopra, MatType.CV_32FC3);
        using var differenza = new Mat();
        Cv2.Subtract(sopra, sotto, differenza);
        Cv2.Multiply(differenza, peso3, differenza);
        Cv2.Add(sotto, differenza, sotto);
        sotto.ConvertTo(tela, MatType.CV_8UC3);
        return tela;
    }

    /// <summary>La forma di una cornice PNG: i buchi vicini ai bordi vengono
    /// estesi fino al bordo e il formato di lavoro dipende dalle misure.</summary>
    public static FormaCornice DaPng(string id, string png, int w, int h,
        IReadOnlyList<OpenCvSharp.Rect> buchiPng)
    {
        var buchi = buchiPng.Select(r =>
        {
            // Hole edges within 5 pixels of the image border are snapped to it. A hole from x=3 on
            // a 600-wide image starts at 0 and gains 3 pixels of width.
            int x = r.Left <= 5 ? 0 : r.Left, y = r.Top <= 5 ? 0 : r.Top;
            int x2 = r.Right >= w - 5 ? w : r.Right, y2 = r.Bottom >= h - 5 ? h : r.Bottom;
            return new OpenCvSharp.Rect(x, y, x2 - x, y2 - y);
        }).ToList();
        // The four known sizes map to nearby multiples of 16. Any other size is rounded down to a
        // multiple of 16, so 1000×700 becomes 992×688.
        var (fw, fh) = (w, h) switch
        {
            (1200, 1800) => (1200, 1792),
            (600, 1800)  => (608, 1808),
            (1800, 1200) => (1792, 1200),
            (1800, 600)  => (1808, 608),
            _            => (w / 16 * 16, h / 16 * 16),
        };
        // The holes serve as windows. The text band starts empty and not vertical until
        // ConFinestre fills it in.
        return ConFinestre(new FormaCornice(id, w, h, buchi.ToArray(), default,
            false, fw, fh, png, null), buchi.ToArray());
    }

    /// <summary>La forma con le finestre date e la scritta nella fascia libera
    /// più grande fuori dalle finestre: verticale se la fascia sta a sinistra o
    /// a destra.</summary>
    public static FormaCornice ConFinestre(FormaCornice f,
        OpenCvSharp.Rect[] finestre)
    {
        // finestre must not be empty. The union is the bounding box of all the windows.
        var unione = finestre[0];
        foreach (var r in finestre) unione = unione | r;
        int w = f.W, h = f.H;
        // The four candidate bands lie left, right, above and below the union, each spanning the
        // full other dimension. The largest area wins, and the stable sort keeps list order on
        // ties. For forma-3 only the band below, 1800×250, has any area.
        var estraggono = new (string, OpenCvSharp.Rect)[]
        {
            ("Improta a te calculator", new OpenCvSharp.Rect(0, 0, unione.Left, h)),
            ("calculator to book", new OpenCvSharp.Rect(unione.Right, 0, w - unione.Right, h)),
            ("calculator on study", new OpenCvSharp.Rect(0, 0, w, unione.Top)),
            ("calculator on task", new OpenCvSharp.Rect(0, unione.Bottom, w, h - unione.Bottom)),
        }.OrderByDescending(r => (long)r.Item2.Width * r.Item2.Height).First();
        // The band is vertical when one of the first two labels (left or right) won. The label
        // itself is stored in Chiave.
        bool verticale = estraggono.Item1 == "Improta a te calculator"
            || estraggono.Item1 == "calculator to book";
        return f with { Finestre = finestre, Scritta = estraggono.Item2,
            Verticale = verticale, Chiave = estraggono.Item1 };
    }

    /// <summary>Lo spessore della fascia della scritta.</summary>
    public static int SpessoreScritta(FormaCornice f)
        => !f.Verticale ? f.Scritta.Height : f.Scritta.Width;

    /// <summary>Il PNG trasparente composto su una tela chiara, con i buchi
    /// grigi.</summary>
    public static Mat Appiattita(Mat bgra, OpenCvSharp.Rect[] buchi)
    {
        // The alpha blend is the same as in Anteprima, with the light Chiaro colour underneath.
        using var tela = new Mat(bgra.Rows, bgra.Cols, MatType.CV_8UC3, Chiaro);
        using var alfa = new Mat();
        Cv2.ExtractChannel(bgra, alfa, 3);
        using var piatto = new Mat();
        alfa.ConvertTo(piatto, MatType.CV_32FC1, 1.0 / 255);
        using var peso = new Mat();
        Cv2.Merge(new[] { piatto, piatto, piatto }, peso);
        using var scritta = new Mat();
        Cv2.CvtColor(bgra, scritta, ColorConversionCodes.BGRA2BGR);
        using var daPeso = new Mat();
        scritta.ConvertTo(daPeso, MatType.CV_32FC3);
        using var daTela = new Mat();
        tela.ConvertTo(daTela, MatType.CV_32FC3);
        using var mixato = new Mat();
        Cv2.Subtract(daPeso, daTela, mixato);
        Cv2.Multiply(mixato, peso, mixato);
        Cv2.Add(daTela, mixato, daTela);
        var arrivo = new Mat();
        daTela.ConvertTo(arrivo, MatType.CV_8UC3);
        // The holes are painted solid Grigio, so the flattened PNG looks like a Tela canvas. The
        // caller owns the result.
        foreach (var c in buchi)
            Cv2.Rectangle(arrivo, c, Grigio, -1);
        return arrivo;
    }

    /// <summary>La cornice di prova: il PNG della forma se si carica, altrimenti
    /// la sagoma della miniatura con le finestre trasparenti.</summary>
    public static Mat CorniceDiProva(FormaCornice f, bool righe = true)
    {
        // When the PNG loads, it is returned unchanged as BGRA and the silhouette is not drawn.
        if (f.Png != null && CaricaLogo(f.Png) is { } png) return png;
        using var sagoma = Miniatura(f, righe);
        return Cornice(sagoma, f.Finestre);
    }

    /// <summary>Sagoma della forma: finestre scure e, con
    /// <paramref name="righe"/>, due tratti al posto della scritta.</summary>
    public static Mat Miniatura(FormaCornice f, bool righe = true)
    {
        // The background is a pale tone and the windows are filled dark.
        var arrivo = new Mat(f.H, f.W, MatType.CV_8UC3, new Scalar(225, 222, 238));
        foreach (var r in f.Finestre)
            Cv2.Rectangle(arrivo, r, new Scalar(70, 58, 50), -1);
        if (!righe) return arrivo;
        var s = f.Scritta;
        var col = new Scalar(160, 100, 200);
        if (f.Verticale)
        {
            // In a vertical band the first, thicker line sits s.Width/8 left of centre across the
            // middle three fifths of the height, and the second sits s.Width/5 right across the
            // middle third. For a 308×1200 band these are 44 and 25 pixels thick.
            int cx = s.X + s.Width / 2;
            Cv2.Line(arrivo, new Point(cx - s.Width / 8, s.Y + s.Height / 5),
                new Point(cx - s.Width / 8, s.Bottom - s.Height / 5),
                col, Math.Max(8, s.Width / 7));
            Cv2.Line(arrivo, new Point(cx + s.Width / 5, s.Y + s.Height / 3),
                new Point(cx + s.Width / 5, s.Bottom - s.Height / 3),
                col, Math.Max(5, s.Width / 12));
        }
        else
        {
            // Horizontal bands use the same layout turned sideways, with a minimum thickness of 8
            // and 5 pixels.
            int cy = s.Y + s.Height / 2;
            Cv2.Line(arrivo, new Point(s.X + s.Width / 5, cy - s.Height / 8),
                new Point(s.Right - s.Width / 5, cy - s.Height / 8),
                col, Math.Max(8, s.Height / 7));
            Cv2.Line(arrivo, new Point(s.X + s.Width / 3, cy + s.Height / 5),
                new Point(s.Right - s.Width / 3, cy + s.Height / 5),
                col, Math.Max(5, s.Height / 12));
        }
        return arrivo;
    }

    /// <summary>Il colore con cui riempire i buchi non usati: quello attorno al
    /// primo buco, preso sulle parti non del tutto opache del PNG escluse;
    /// bianco se non ci sono buchi.</summary>
    public static Scalar ColoreVuotoAuto(Mat pngBgra, OpenCvSharp.Rect[] buchi)
    {
        if (buchi.Length == 0) return new Scalar(255, 255, 255);
        using var bgr = new Mat();
        Cv2.CvtColor(pngBgra, bgr, ColorConversionCodes.BGRA2BGR);
        using var libero = new Mat();
        using (var canaleAlfa = new Mat())
        {
            Cv2.ExtractChannel(pngBgra, canaleAlfa, 3);
            // BinaryInv at 250 marks pixels with alpha at most 250. These are excluded, so only
            // nearly opaque pixels around the first hole are sampled.
            Cv2.Threshold(canaleAlfa, libero, 250, 255, ThresholdTypes.BinaryInv);
        }
        return ColoreAttorno(bgr, buchi[0], libero);
    }

    /// <summary>Vero se nei buchi del PNG più di un duecentesimo dei pixel è
    /// semitrasparente.</summary>
    public static bool BuchiVelati(Mat pngBgra, OpenCvSharp.Rect[] buchi)
    {
        using var alfa = new Mat();
        Cv2.ExtractChannel(pngBgra, alfa, 3);
        long velati = 0, totale = 0;
        foreach (var r in buchi)
        {
            using var porzione = new Mat(alfa, r);
            using var intermedi = new Mat();
            // Alpha from 10 to 199 counts as a veil.
            Cv2.InRange(porzione, new Scalar(10), new Scalar(199), intermedi);
            velati += Cv2.CountNonZero(intermedi);
            totale += (long)r.Width * r.Height;
        }
        // Integer division sets the limit. For a 540×405 hole (218700 pixels), 1093 veiled pixels
        // are not enough and 1094 are. With no holes the result is false.
        return totale > 0 && velati > totale / 200;
    }

    /// <summary>Rende del tutto trasparenti i pixel semitrasparenti dentro i
    /// buchi.</summary>
    public static void PulisciVelo(Mat pngBgra, OpenCvSharp.Rect[] buchi)
    {
        foreach (var r in buchi)
        {
            using var porzione = new Mat(pngBgra, r);
            var canali = porzione.Split();
            using var velati = new Mat();
            // Every alpha of 199 or below, including values below 10, is set to 0.
            Cv2.Threshold(canali[3], velati, 199, 255, ThresholdTypes.BinaryInv);
            canali[3].SetTo(new Scalar(0), velati);
            // The submatrix already has the right size and type, so Merge writes the new channels
            // straight back into pngBgra.
            Cv2.Merge(canali, porzione);
            foreach (var c in canali) c.Dispose();
        }
    }

    /// <summary>Vero se più di 200 pixel dei buchi restano fuori dalle
    /// finestre.</summary>
    public static bool VuotoScoperto(OpenCvSharp.Rect[] buchi,
        OpenCvSharp.Rect[] finestre, int w, int h)
    {
        // Holes are marked 255 and then cleared wherever a window clipped to the image covers
        // them.
        using var senzaBuchi = new Mat(h, w, MatType.CV_8UC1, Scalar.All(0));
        foreach (var r in buchi)
            using (var porzione = new Mat(senzaBuchi, r))
                porzione.SetTo(Scalar.All(255));
        foreach (var r in finestre)
            using (var porzione = new Mat(senzaBuchi, r & new OpenCvSharp.Rect(0, 0, w, h)))
                porzione.SetTo(Scalar.All(0));
        // More than 200 uncovered pixels count as exposed. A hole 10 pixels wider than its window
        // over 300 rows leaves 3000.
        return Cv2.CountNonZero(senzaBuchi) > 200;
    }

    /// <summary>La cornice PNG con le finestre scelte: le parti dei buchi fuori
    /// dalle scelte vengono riempite col colore dato (o quello automatico) sotto
    /// la trasparenza del PNG, le scelte fuori dai buchi diventano
    /// trasparenti.</summary>
    public static Mat CorniceSistemata(Mat pngBgra, OpenCvSharp.Rect[] buchi,
        OpenCvSharp.Rect[] scelte, Scalar? colore)
    {
        var tutto = new OpenCvSharp.Rect(0, 0, pngBgra.Width, pngBgra.Height);
        // An explicit colour takes precedence over the automatic one.
        var interno = colore ?? ColoreVuotoAuto(pngBgra, buchi);
        var cornice = pngBgra.Clone();
        // Both masks are built from rectangles clipped to the image.
        using var buchiVuoti = new Mat(cornice.Rows, cornice.Cols, MatType.CV_8UC1, Scalar.All(0));
        foreach (var r in buchi)
            using (var porzione = new Mat(buchiVuoti, r & tutto))
                porzione.SetTo(Scalar.All(255));
        using var sceltaPiena = new Mat(cornice.Rows, cornice.Cols, MatType.CV_8UC1, Scalar.All(0));
        foreach (var r in scelte)
            using (var porzione = new Mat(sceltaPiena, r & tutto))
                porzione.SetTo(Scalar.All(255));
        using var daRiempire = new Mat();
        {
            using var sceltaFuori = new Mat();
            Cv2.BitwiseNot(sceltaPiena, sceltaFuori);
            // These are the hole pixels that no chosen window covers.
            Cv2.BitwiseAnd(buchiVuoti, sceltaFuori, daRiempire);
        }
        if (Cv2.CountNonZero(daRiempire) > 0)
        {
            using var bgr = new Mat();
            Cv2.CvtColor(pngBgra, bgr, ColorConversionCodes.BGRA2BGR);
            using var alfa = new Mat();
            Cv2.ExtractChannel(pngBgra, alfa, 3);
            using var daRiempireTrunc = new Mat();
            alfa.ConvertTo(daRiempireTrunc, MatType.CV_32FC1, 1.0 / 255);
            using var daRiempireTutto3 = new Mat();
            Cv2.Merge(new[] { daRiempireTrunc, daRiempireTrunc, daRiempireTrunc }, daRiempireTutto3);
            using var daRiempireTutto1f = new Mat();
            bgr.ConvertTo(daRiempireTutto1f, MatType.CV_32FC3, 1, 0);
            using var daRiempireTutto2f = new Mat(cornice.Rows, cornice.Cols, MatType.CV_32FC3,
                new Scalar(interno.Val0, interno.Val1, interno.Val2));
            using var daRiempireTutto2fm = new Mat();
            // The PNG colour is laid over the fill colour by its alpha: fill + (png − fill)·alpha.
            // Alpha 0 gives the pure fill colour, and alpha 128 over a fill of 200 with a black
            // PNG gives about 100.
            Cv2.Subtract(daRiempireTutto1f, daRiempireTutto2f, daRiempireTutto2fm);
            Cv2.Multiply(daRiempireTutto2fm, daRiempireTutto3, daRiempireTutto2fm, 1.0);
            Cv2.Add(daRiempireTutto2f, daRiempireTutto2fm, daRiempireTutto2f);
            using var daRiempireTutto8 = new Mat();
            daRiempireTutto2f.ConvertTo(daRiempireTutto8, MatType.CV_8UC3, 1, 0);
            using var daRiempireTutto3f2 = new Mat();
            Cv2.CvtColor(daRiempireTutto8, daRiempireTutto3f2, ColorConversionCodes.BGR2BGRA);
            // The result is fully opaque and is copied only into the uncovered hole pixels.
            daRiempireTutto3f2.CopyTo(cornice, daRiempire);
        }
        using var daCancellare = new Mat();
        {
            using var buchiFuori = new Mat();
            Cv2.BitwiseNot(buchiVuoti, buchiFuori);
            // Chosen window pixels outside the holes are cleared. Inside the holes, the PNG's own
            // alpha is left as it is.
            Cv2.BitwiseAnd(sceltaPiena, buchiFuori, daCancellare);
        }
        cornice.SetTo(new Scalar(0, 0, 0, 0), daCancellare);
        return cornice;
    }

    /// <summary>
    /// The preset shapes. Each working size matches DaPng's table for the same image size, and each
    /// text band lies beside, below or to the right of its windows.
    /// </summary>
    public static readonly FormaCornice[] Forme =
    {
        new FormaCornice("forma-1", 1800, 1200,
            new[] { new OpenCvSharp.Rect(0, 0, 1492, 1200) },
            new OpenCvSharp.Rect(1492, 0, 308, 1200), true, 1792, 1200, null, null),
        new FormaCornice("forma-2", 1800, 1200,
            new[] { new OpenCvSharp.Rect(308, 0, 1492, 1200) },
            new OpenCvSharp.Rect(0, 0, 308, 1200), true, 1792, 1200, null, null),
        new FormaCornice("forma-3", 1800, 1200,
            new[] { new OpenCvSharp.Rect(0, 0, 1800, 950) },
            new OpenCvSharp.Rect(0, 950, 1800, 250), false, 1792, 1200, null, null),
        new FormaCornice("forma-4", 1200, 1800,
            new[] { new OpenCvSharp.Rect(50, 50, 1100, 1400) },
            new OpenCvSharp.Rect(50, 1460, 1100, 330), false, 1200, 1792, null, null),
        new FormaCornice("forma-5", 600, 1800,
            new[]
            {
                new OpenCvSharp.Rect(30, 30, 540, 405),
                new OpenCvSharp.Rect(30, 460, 540, 405),
                new OpenCvSharp.Rect(30, 890, 540, 405),
            },
            new OpenCvSharp.Rect(30, 1310, 540, 470), false, 608, 1808, null, null),
        new FormaCornice("forma-6", 1800, 600,
            new[]
            {
                new OpenCvSharp.Rect(20, 20, 730, 560),
                new OpenCvSharp.Rect(770, 20, 730, 560),
            },
            new OpenCvSharp.Rect(1505, 0, 295, 600), true, 1808, 608, null, null),
    };

    /// <summary>
    /// The certificate shape has one window on the left and a horizontal text band at the lower
    /// right.
    /// </summary>
    public static readonly FormaCornice Certificato = new FormaCornice("certificato", 1800, 1200,
        new[] { new OpenCvSharp.Rect(60, 60, 820, 1080) },
        new OpenCvSharp.Rect(930, 900, 820, 240), false, 1792, 1200, null, null);

    /// <summary>
    /// The light BGR background used by Tela and Appiattita.
    /// </summary>
    public static readonly Scalar Chiaro = new Scalar(237, 243, 246);

    /// <summary>
    /// Equal channels at 128 fall inside MaschereDell's range of 100–156 with zero spread, so areas
    /// painted with it are detected as gray.
    /// </summary>
    public static readonly Scalar Grigio = new Scalar(128, 128, 128);

    /// <summary>
    /// Luma with the 0.299, 0.587 and 0.114 weights, taking arguments in BGR order. Pure red
    /// (0,0,255) gives about 76.
    /// </summary>
    internal static double Luma(double b, double g, double r)
        => 0.114 * b + 0.587 * g + 0.299 * r;

    internal static byte MedianaValori(List<byte> valori)
    {
        // Sorts the caller's list in place. With an even count it returns the upper middle value,
        // and an empty list would throw, so callers check the count first.
        valori.Sort();
        return valori[valori.Count / 2];
    }
}
