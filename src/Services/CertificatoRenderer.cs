/*
 * Draws a certificate onto a base bitmap and returns the result as a frozen 96-dpi bitmap. Field
 * coordinates are in design units, scaled to the image's pixel width by a factor k. There are two
 * layout paths. When the certificate asks to fit the phrases, DisponiRighe stacks every visible
 * field in one area and searches for a single shared size. Otherwise each field is drawn in its
 * own box, and Misura shrinks the text until it fits. Where each field landed is reported back
 * through the optional posti list in design units, and the static font cache and brush helpers
 * serve both paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Photobooth.Services;

/// <summary>
/// Disegna il contenuto di un certificato sopra l'immagine di base e
/// restituisce, per ogni campo, il posto in cui è stato scritto.
/// </summary>
public static partial class CertificatoRenderer
{
    // Se un carattere non è fra quelli previsti si usa il primo.
    private static readonly Dictionary<string, FontFamily> Fonts = new();
    /// <summary>
    /// Allowed font names; any other name passed to Font resolves to the first entry of this array.
    /// </summary>
    public static readonly string[] Caratteri =
    {
        "PT Sans", "Cabin", "Telesis", "Dharma", "Nunito"
    };
    /// <summary>
    /// Fonts in this set are always drawn at normal weight, whatever weight the field asks for, for
    /// titles and body text alike.
    /// </summary>
    private static readonly HashSet<string> UnSoloPeso = new() { "Dharma", "Nunito" };
    /// <summary>
    /// Icon outlines keyed by icon name, designed in a 100-unit box because DisegnaLivello scales
    /// them by size/100; an unknown icon name falls back to the default key.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Icone = new()
    {
        [Photobooth.Shell.RegCommon.IconaPredefinita()] = Geometry.Parse(Photobooth.Shell.RegCommon.TracciatoPredefinito()),
        [Photobooth.Shell.RegCommon.IconaDue()] = Geometry.Parse(Photobooth.Shell.RegCommon.TracciatoDue()),
        [Photobooth.Shell.RegCommon.IconaTre()] = Geometry.Parse(Photobooth.Shell.RegCommon.TracciatoTre()),
        [Photobooth.Shell.RegCommon.IconaQuattro()] = Geometry.Parse(Photobooth.Shell.RegCommon.TracciatoQuattro()),
        [Photobooth.Shell.RegCommon.IconaCinque()] = Geometry.Parse(Photobooth.Shell.RegCommon.TracciatoCinque())
    };

    static CertificatoRenderer()
    {
        // Freezing makes the shared geometries read-only; DisegnaLivello clones each one before
        // giving it a transform.
        foreach (var g in Icone.Values) g.Freeze();
    }

    /// <summary>
    /// Returns a FontFamily loaded from the packaged font resources and caches it under the
    /// requested name, so a later call for an unknown name reuses its fallback family without
    /// rebuilding it.
    /// </summary>
    public static FontFamily Font(string nome)
    {
        if (!Fonts.TryGetValue(nome, out var f))
        {
            var reale = Array.IndexOf(Caratteri, nome) >= 0 ? nome : "PT Sans";
            f = new FontFamily(new Uri(Photobooth.Shell.RegCommon.UriFont()), Photobooth.Shell.RegCommon.PercorsoFont() + reale);
            Fonts[nome] = f;
        }
        return f;
    }
    private static FontWeight PesoTitolo(CampoCertificato d) => UnSoloPeso.Contains(d.FontTitolo) ? FontWeights.Normal : FontWeights.Bold;
    /// <summary>
    /// The second argument is the font name: single-weight fonts force Normal, and any weight
    /// string that matches none of the known values, empty included, becomes Bold.
    /// </summary>
    private static FontWeight Peso(string d, string e = "") =>
        UnSoloPeso.Contains(e) ? FontWeights.Normal :
        d == Photobooth.Shell.RegCommon.PesoNormale() ? FontWeights.Normal :
        d == Photobooth.Shell.RegCommon.PesoMedio() ? FontWeights.Medium :
        d == Photobooth.Shell.RegCommon.PesoSemiGrassetto() ? FontWeights.SemiBold :
        FontWeights.Bold;

    /// <summary>
    /// Parses a colour string into a frozen brush; empty, whitespace or unparsable input, whose
    /// exception is swallowed, returns the fallback e instead.
    /// </summary>
    private static Brush Pennello(string d, Brush e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(d))
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d));
                b.Freeze();
                return b;
            }
        }
        catch { }
        return e;
    }

    /// <summary>Dimensione dell'etichetta sopra il campo, in frazione della dimensione delle righe.</summary>
    private const double EtichettaSu = 0.72;
    /// <summary>
    /// Line height as a multiple of the font size, used both when measuring stacked rows and as
    /// ScriviRiga's LineHeight, so that measured and drawn heights agree.
    /// </summary>
    private const double Interlinea = 1.16;

    /// <summary>Spazio minimo fra una riga e l'altra, in frazione della dimensione delle righe.</summary>
    private const double SpazioMin = 0.22;

    /// <summary>Spazio massimo fra una riga e l'altra, in frazione della dimensione delle righe.</summary>
    private const double SpazioMax = 1.1;

    /// <summary>Altezza della riga dei livelli, in frazione della dimensione delle righe.</summary>
    private const double LivelloSu = 0.9;

    /// <summary>
    /// Where a field was placed: its box, text size and label size, in whatever units the caller of
    /// the layout used.
    /// </summary>
    public sealed record Posto(CampoCertificato Campo, Rect Casella, double Dim, double DimEtichetta);

    /// <summary>
    /// posti, when given, receives one placement per field; logo is drawn last, at design
    /// coordinates scaled like the fields.
    /// </summary>
    public static BitmapSource Disegna(BitmapSource baseImg, Certificato cert,
        IReadOnlyDictionary<string, string> testi, int graficaW, bool forAnteprima = false,
        List<Posto>? posti = null, (BitmapSource logo, Rect dove)? logo = null)
    {
        int W = baseImg.PixelWidth, H = baseImg.PixelHeight;
        // Pixels per design unit: a 3000 px wide base with graficaW 1500 gives k = 2, so a field
        // at X = 100 is drawn at 200 px; a graficaW of zero or less means design units are pixels.
        double k = graficaW > 0 ? (double)W / graficaW : 1;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(baseImg, new Rect(0, 0, W, H));
            // Scaled field box, never narrower or shorter than 4 px.
            Rect Riquadro(CampoCertificato d) => new(d.X * k, d.Y * k, Math.Max(4, d.W * k), Math.Max(4, d.H * k));
            string? Valore(CampoCertificato d)
            {
                // Missing or blank values return null, so those fields are neither drawn nor
                // counted in the layout.
                if (!testi.TryGetValue(d.Id, out var v) || string.IsNullOrWhiteSpace(v)) return null;
                return d.Maiuscolo ? v.ToUpperInvariant() : v;
            }
            int Livello(CampoCertificato d)
            {
                // Non-numeric values count as 0 and numbers are clamped to 0..5, so "7" gives 5
                // and "-2" gives 0.
                if (!testi.TryGetValue(d.Id, out var v) || !int.TryParse(v, out var n)) return 0;
                return Math.Clamp(n, 0, 5);
            }
            // Level rows appear when at least one icon is filled, or always in preview, where an
            // all-empty row is shown.
            bool Visibile(CampoCertificato d) => d.IsLivello ? Livello(d) > 0 || forAnteprima : Valore(d) != null;

            var campi = cert.CampiAttivi.ToList();
            if (cert.AdattaAlleFrasi && campi.Count > 0)
            {
                var v = cert.AreaScritte;
                // An AreaScritte of exactly four values is x, y, width, height; otherwise the area
                // is the bounding box of all active fields, including those with no value.
                var area = v is { Length: 4 }
                    ? new Rect(v[0] * k, v[1] * k, v[2] * k, v[3] * k)
                    : new Rect(new Point(campi.Min(d => d.X) * k, campi.Min(d => d.Y) * k),
                               new Point(campi.Max(d => d.X + d.W) * k, campi.Max(d => d.Y + d.H) * k));
                // Level fields carry empty text; Valore is non-null here because Visibile already
                // kept only fields that have a value.
                var contenuti = campi.Where(Visibile)
                    .Select(d => (d, d.IsLivello ? "" : Valore(d)!)).ToList();
                // Placements come back in pixels and are divided by k so callers get design units,
                // matching the fields' own coordinates.
                foreach (var f in DisponiRighe(dc, contenuti, area, k, Livello))
                    posti?.Add(f with
                    {
                        Casella = new Rect(f.Casella.X / k, f.Casella.Y / k, f.Casella.Width / k, f.Casella.Height / k),
                        Dim = f.Dim / k, DimEtichetta = f.DimEtichetta / k
                    });
            }
            else
            {
                // I testi che non sono titoli usano tutti la dimensione più piccola fra quelle che stanno.
                double? dimComune = null;
                // A first pass measures without drawing: DisegnaTestata with a null context only
                // returns the box left under the header, and Misura runs its full shrinking
                // search; sizes of 40, 32 and 36 give a shared 32.
                foreach (var d in campi.Where(c => !c.IsTitolo && !c.IsLivello))
                {
                    string? t = Valore(d);
                    if (t == null) continue;
                    var r = d.Etichettatura == Photobooth.Shell.RegCommon.EtichettaSopra() ? DisegnaTestata(null, d, Riquadro(d), k) : Riquadro(d);
                    var dim = Misura(d, r, t, k, null).dim;
                    dimComune = Math.Min(dimComune ?? dim, dim);
                }
                foreach (var d in campi)
                {
                    var r = Riquadro(d);
                    // This path records the field's design box and own size, with the label size
                    // defaulting to 75% of Dim, for every active field, even those left empty.
                    posti?.Add(new Posto(d, new Rect(d.X, d.Y, d.W, d.H), d.Dim, d.DimEtichetta ?? d.Dim * 0.75));
                    // The header is drawn first, and the text or icons use only the box that
                    // remains below it.
                    if (d.Etichettatura == Photobooth.Shell.RegCommon.EtichettaSopra()) r = DisegnaTestata(dc, d, r, k);
                    if (d.IsLivello)
                    {
                        int n = Livello(d);
                        if (n > 0 || forAnteprima) DisegnaLivello(dc, d, r, n, k);
                    }
                    else if (Valore(d) is string s)
                    {
                        // Titles pick their own size; every other text is forced to the shared
                        // size found above.
                        DisegnaTesto(dc, d, r, s, k, d.IsTitolo ? null : dimComune);
                    }
                }
            }
            // Il logo va per ultimo, sopra i testi.
            if (logo is { } lg)
                dc.DrawImage(lg.logo, new Rect(lg.dove.X * k, lg.dove.Y * k, lg.dove.Width * k, lg.dove.Height * k));
        }
        // A 96-dpi target makes one drawing unit equal one pixel, so W by H units cover the whole
        // base image.
        var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv); rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Le righe, comprese le etichette, si distribuiscono nel riquadro: si cerca
    /// la dimensione più grande per cui tutte stanno, poi si centrano in verticale.
    /// </summary>
    private static List<Posto> DisponiRighe(DrawingContext d, List<(CampoCertificato campo, string testo)> contenuti, Rect e, double f, Func<CampoCertificato, int> g)
    {
        var posti = new List<Posto>();
        // With nothing to place, or an area under 20 units on a side, nothing is drawn and no
        // placements are returned.
        if (contenuti.Count == 0 || e.Width < 20 || e.Height < 20) return posti;

        double W = e.Width, H = e.Height;

        // Builds the layout for one candidate size: height, size and lines for each content, or
        // null as soon as a non-title text cannot fit in two lines of width W; a label above adds
        // 1.25 times its own size to the height.
        List<(double h, double dim, string[] righe)>? Righe(double dim)
        {
            var lista = new List<(double h, double dim, string[] righe)>();
            foreach (var (campo, testo) in contenuti)
            {
                double sopra = campo.Etichettatura == Photobooth.Shell.RegCommon.EtichettaSopra() ? dim * EtichettaSu * 1.25 : 0;
                if (campo.IsLivello)
                    lista.Add((sopra + dim * LivelloSu, dim, Array.Empty<string>()));
                else if (campo.IsTitolo)
                {
                    // Il titolo cerca una riga sola e due righe, e tiene le due se sono molto più grandi.
                    double una = dim * 1.45, due = una;
                    while (una > 8 && Spezza(campo, testo, una, W, 1) == null) una *= 0.95;
                    while (due > 8 && Spezza(campo, testo, due, W, 2) == null) due *= 0.95;
                    double scelta;
                    string[]? righe;
                    // Two lines win only when their size beats one line by more than 20%: one line
                    // at 20 and two at 26 gives 26 > 24, so two lines are used.
                    if (!(due > una * 1.2)) { scelta = una; righe = Spezza(campo, testo, una, W, 1); }
                    else { scelta = due; righe = Spezza(campo, testo, due, W, 2); }
                    // Both searches can stop at the 8 floor without a fit, and then the title is
                    // kept whole on one line.
                    righe ??= [testo];
                    lista.Add((sopra + righe.Length * scelta * Interlinea, scelta, righe));
                }
                else
                {
                    var righe = Spezza(campo, testo, dim, W, 2);
                    if (righe == null) return null;
                    lista.Add((sopra + righe.Length * dim * Interlinea, dim, righe));
                }
            }
            return lista;
        }
        // Fits when the row heights plus the minimum gap between each pair of rows stay within the
        // area height; a null layout never fits.
        bool Sta(List<(double h, double dim, string[] righe)>? m, double dim) =>
            m != null && m.Sum(x => x.h) + SpazioMin * dim * (m.Count - 1) <= H;

        // Size bounds: at least 8 design units scaled to pixels, at most the smaller of 10% of the
        // height and 7.5% of the width; an area of 1000×600 px with f = 2 gives Min 16 and Max 60.
        double Min = 8.0 * f;
        double Max = Math.Max(Min, Math.Min(H * 0.10, W * 0.075));
        // Layout at the lower bound; it stays null if even that size does not fit.
        var righeA = Righe(Min);
        if (Sta(Righe(Max), Max)) // se sta già con la misura massima, basta quella
        { Min = Max; righeA = Righe(Max); }
        else
        {
            // Bisection: after 14 rounds Min holds the largest tested size that fitted, or its
            // starting value if none did.
            for (int giro = 0; giro < 14; giro++)
            {
                double m = (Min + Max) / 2;
                var r = Righe(m);
                if (Sta(r, m)) { Min = m; righeA = r; }
                else Max = m;
            }
        }
        double dimRighe = Min;
        // Without any layout that fits, each content falls back to a single unbroken line at the
        // final size.
        var righe = righeA ?? contenuti.Select(x => (h: dimRighe * Interlinea, dim: dimRighe, righe: new[] { x.testo })).ToList();

        double occupato      = righe.Sum(x => x.h);
        // Leftover height is shared among the gaps, clamped between SpazioMin and SpazioMax times
        // the size: H 600, occupied 400, three rows and size 40 give 100, clamped to 44.
        double spazio        = contenuti.Count > 1 ? Math.Clamp((H - occupato) / (contenuti.Count - 1), SpazioMin * dimRighe, SpazioMax * dimRighe) : 0;
        // That example starts at (600 − 400 − 88) / 2 = 56 below the top; an overflowing block is
        // pinned to the top edge instead of moving above it.
        double y = e.Y + Math.Max(0, (H - occupato - spazio * (contenuti.Count - 1)) / 2);

        for (int i = 0; i < contenuti.Count; i++)
        {
            var (campo, _) = contenuti[i];
            var (altezza, misura, righeTesto) = righe[i];
            // Labels take their size from the shared row size, not from a title's own larger size.
            double dimEtichetta = dimRighe * EtichettaSu;
            var boxRiga = new Rect(e.X, y, W, altezza);
            var blocco = y;
            if (campo.Etichettatura == Photobooth.Shell.RegCommon.EtichettaSopra())
            {
                ScriviRiga(d, campo.Etichetta.Trim(),
                    new Typeface(Font(campo.FontTitolo), FontStyles.Normal, PesoTitolo(campo), FontStretches.Normal),
                    dimEtichetta, Pennello(campo.ColoreTitolo, Brushes.White), campo, new Point(e.X, blocco), W, 0);
                // This advance matches the label height that Righe added, so the content lands
                // inside the height measured for it.
                blocco += dimEtichetta * 1.25;
            }
            if (campo.IsLivello)
                DisegnaLivello(d, campo, new Rect(e.X, blocco, W, dimRighe * LivelloSu), g(campo), f);
            else
            {
                // The first line already starts with the inline prefix, added by Spezza; its
                // length is passed on so those characters get the title styling.
                var inizio = Prefisso(campo);
                ScriviRiga(d, string.Join(Photobooth.Shell.RegCommon.SeparatoreRighe(), righeTesto),
                    new Typeface(Font(campo.Font), FontStyles.Normal, Peso(campo.Peso, campo.Font), FontStretches.Normal),
                    misura, Pennello(campo.Colore, Brushes.White), campo, new Point(e.X, blocco), W, inizio.Length);
            }
            // The placement covers the whole row, label included, in pixels.
            posti.Add(new Posto(campo, boxRiga, misura, dimEtichetta));
            y += altezza + spazio;
        }
        return posti;
    }
    /// <summary>Prefisso del campo quando l'etichetta è sulla stessa riga del testo.</summary>
    private static string Prefisso(CampoCertificato d) =>
        d.Etichettatura == Photobooth.Shell.RegCommon.EtichettaInLinea() ? d.Etichetta.Trim() + Photobooth.Shell.RegCommon.SeparatoreEtichetta() : "";

    /// <summary>
    /// Returns one line when prefix and text fit width g at size f. Otherwise, when h allows two,
    /// it tries every split between words and keeps the fitting one with the narrowest wider half;
    /// it returns null when nothing fits, as with a single word too wide.
    /// </summary>
    private static string[]? Spezza(CampoCertificato d, string e, double f, double g, int h)
    {
        var c = Prefisso(d);
        var tf = new Typeface(Font(d.Font), FontStyles.Normal, Peso(d.Peso, d.Font), FontStretches.Normal);
        // Only a string that starts with the prefix gets the prefix styling when measured;
        // trailing spaces count toward the width.
        double Larghezza(string s) =>
            Testo(s, tf, f, Brushes.White, d, s.StartsWith(c) ? c.Length : 0).WidthIncludingTrailingWhitespace;
        if (Larghezza(c + e) <= g) return [c + e];
        if (h < 2) return null;
        var parole = e.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[]? migliore = null; double puntoInferiore = double.MaxValue;
        for (int h2 = 1; h2 < parole.Length; h2++)
        {
            var prima = c + string.Join(' ', parole[..h2]); var e2 = string.Join(' ', parole[h2..]);
            double h3 = Math.Max(Larghezza(prima), Larghezza(e2));
            if (h3 <= g && h3 < puntoInferiore) { puntoInferiore = h3; migliore = [prima, e2]; }
        }
        return migliore;
    }

    /// <summary>
    /// Builds invariant-culture, left-to-right text in which the first i characters take the title
    /// font, weight and colour, with the colour falling back to g; an i outside 1..length leaves
    /// the text uniform.
    /// </summary>
    private static FormattedText Testo(string testo, Typeface e, double f, Brush g, CampoCertificato h, int i)
    {
        var d = new FormattedText(testo, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, e, f, g, 1.0);
        // Il prefisso prende il carattere, il peso e il colore del titolo.
        if (i > 0 && i <= testo.Length)
        {
            d.SetFontFamily(Font(h.FontTitolo), 0, i); d.SetFontWeight(PesoTitolo(h), 0, i);
            d.SetForegroundBrush(Pennello(h.ColoreTitolo, g), 0, i);
        }
        return d;
    }

    /// <summary>
    /// Draws the text at j, wrapped to width k and aligned as the field says.
    /// </summary>
    private static void ScriviRiga(DrawingContext d, string e, Typeface f, double g, Brush h, CampoCertificato i, Point j, double k, int l)
    {
        var m = Testo(e, f, g, h, i, l);
        m.MaxTextWidth = k;
        m.TextAlignment = i.Allinea == Photobooth.Shell.RegCommon.AllineaCentro() ? TextAlignment.Center
            : i.Allinea == Photobooth.Shell.RegCommon.AllineaDestra() ? TextAlignment.Right : TextAlignment.Left;
        // Matching LineHeight to Interlinea keeps drawn rows as tall as the heights Righe
        // measured.
        m.LineHeight = g * Interlinea;
        // The outline is stroked first and the fill drawn over it, so only the outer part of the
        // stroke shows; pen width is 9% of the size, at least 1.
        if (!string.IsNullOrWhiteSpace(i.Contorno))
            d.DrawGeometry(null, new Pen(Pennello(i.Contorno, Brushes.Black), Math.Max(1.0, g * 0.09)) { LineJoin = PenLineJoin.Round }, m.BuildGeometry(j));
        d.DrawText(m, j);
    }

    /// <summary>Scrive il testo di un campo centrato in verticale nel suo riquadro.</summary>
    private static void DisegnaTesto(DrawingContext d, CampoCertificato e, Rect f, string g, double h, double? i)
    {
        var (formatted, dim) = Misura(e, f, g, h, i);
        // Text taller than the box is top-aligned rather than pushed above it.
        var pt = new Point(f.X, f.Y + Math.Max(0, (f.Height - formatted.Height) / 2));
        if (!string.IsNullOrWhiteSpace(e.Contorno))
        {
            var pen = new Pen(Pennello(e.Contorno, Brushes.Black), Math.Max(1.0, dim * 0.09)) { LineJoin = PenLineJoin.Round };
            d.DrawGeometry(null, pen, formatted.BuildGeometry(pt));
        }
        d.DrawText(formatted, pt);
    }

    /// <summary>
    /// Sceglie il corpo del testo: con una dimensione data prova solo quella,
    /// altrimenti la riduce finché il testo sta nel riquadro, prima su una riga
    /// e poi andando a capo. Se nulla sta, il testo viene troncato.
    /// </summary>
    private static (FormattedText formatted, double dim) Misura(CampoCertificato campo, Rect box, string testo,
        double scala, double? dimComune)
    {
        var typeface = new Typeface(Font(campo.Font), FontStyles.Normal, Peso(campo.Peso, campo.Font), FontStretches.Normal);
        var fill = Pennello(campo.Colore, Brushes.White);
        var align = campo.Allinea == Photobooth.Shell.RegCommon.AllineaCentro() ? TextAlignment.Center
            : campo.Allinea == Photobooth.Shell.RegCommon.AllineaDestra() ? TextAlignment.Right : TextAlignment.Left;

        // Starting size is the field size in pixels, at least 8; the floor is 40% of that, also at
        // least 8. Dim 30 at scale 2 starts at 60 with a floor of 24.
        double dim = Math.Max(8.0, campo.Dim * scala);

        double minDim = Math.Max(8.0, dim * 0.40);

        string prefisso      = campo.Etichettatura == Photobooth.Shell.RegCommon.EtichettaInLinea() ? campo.Etichetta.Trim() + Photobooth.Shell.RegCommon.SeparatoreEtichetta() : "";
        string tutto         = prefisso + testo;

        FormattedText Per(double d, bool riva)
        {
            var t = new FormattedText(
                tutto, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, d, fill, 1.0)
            {
                TextAlignment = align,
                MaxTextWidth = riva ? box.Width : 1000000,
            };
            if (prefisso.Length > 0)
            {
                t.SetFontFamily(Font(campo.FontTitolo), 0, prefisso.Length);
                t.SetFontWeight(PesoTitolo(campo), 0, prefisso.Length);
                t.SetForegroundBrush(Pennello(campo.ColoreTitolo, fill), 0, prefisso.Length);
                // The prefix keeps the label-to-text ratio: Dim 30, DimEtichetta 20 and size 45
                // give a prefix at 30, never below 6.
                if (campo.DimEtichetta is { } de && campo.Dim > 0)
                    t.SetFontSize(Math.Max(6, d * de / campo.Dim), 0, prefisso.Length);
            }
            return t;
        }

        FormattedText? scelto = null;
        double misura = dimComune ?? dim;
        // A shared size is tried only as is: first on one line within the box, then wrapped, and
        // otherwise it falls through to truncation at that size.
        if (dimComune.HasValue)
        {
            var p = Per(misura, false);
            scelto = p.Width <= box.Width && p.Height <= box.Height ? p : null;
            if (scelto == null && (p = Per(misura, true)).Height <= box.Height) scelto = p;
        }
        else
        {
            // Steps down by 6%, at least 1 per step (60, 56.4, 53.0…). Non-titles may accept a
            // wrapped layout at each step, while titles try only one line here.
            for (; misura >= minDim; misura -= Math.Max(1, misura * 0.06))
            {
                var q = Per(misura, false);
                if (q.Width <= box.Width && q.Height <= box.Height) { scelto = q; break; }
                if (!campo.IsTitolo && (q = Per(misura, true)).Height <= box.Height) { scelto = q; break; }
            }
            if (scelto == null)
            {
                // Titles that fit on one line at no size get a second pass that allows wrapping,
                // again from the starting size.
                for (misura = dim; misura >= minDim; misura -= Math.Max(1, misura * 0.06))
                {
                    var r = Per(misura, true);
                    if (r.Height <= box.Height) { scelto = r; break; }
                }
            }
            // When nothing fits, truncation happens at the floor size.
            if (scelto == null) misura = minDim;
        }
        if (scelto == null)
        {
            scelto = Per(misura, true);
            // Height-limited text with character ellipsis cuts off whatever does not fit in the
            // box.
            scelto.MaxTextHeight = box.Height;
            scelto.Trimming = TextTrimming.CharacterEllipsis;
        }
        // Resetting the width to the box makes centre and right alignment work against the box
        // rather than the very wide measuring width.
        scelto.MaxTextWidth = box.Width;
        return (scelto, misura);
    }

    /// <summary>
    /// Testata del campo: l'etichetta su una riga in cima al riquadro, ridotta
    /// finché sta nella larghezza. Restituisce il riquadro che resta sotto.
    /// </summary>
    private static Rect DisegnaTestata(DrawingContext? dc, CampoCertificato d, Rect e, double f)
    {
        // With a null context it only measures, which Disegna uses to find the size left for text.
        var h = new Typeface(Font(d.FontTitolo), FontStyles.Normal, PesoTitolo(d), FontStretches.Normal);
        var j = Pennello(d.ColoreTitolo, Brushes.White);
        var k = d.Allinea == Photobooth.Shell.RegCommon.AllineaCentro() ? TextAlignment.Center
            : d.Allinea == Photobooth.Shell.RegCommon.AllineaDestra() ? TextAlignment.Right : TextAlignment.Left;
        FormattedText Testata(double dim) =>
            new(d.Etichetta.Trim(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, h, dim, j, 1.0)
            {
                TextAlignment = k,
                MaxTextWidth = e.Width,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
        // The label may take 75% of the box height when its size is explicit and 40% otherwise;
        // avanzamento, 5 points more, caps how far the content box moves down.
        double prova = d.DimEtichetta != null ? 0.75 : 0.4, avanzamento = prova + 0.05;
        // With no DimEtichetta, Dim 40, scale 1 and a 100-unit box: min(30, 100 × 0.4 / 1.2 ≈
        // 33.3) gives 30, never below 7.
        var t = Math.Max(7.0, Math.Min((d.DimEtichetta ?? d.Dim * 0.75) * f, e.Height * prova / 1.2));
        var u = Testata(t);
        // Shrinks by 8% while the label is wider than the box, stopping once the size drops to 8
        // or below.
        while (u.WidthIncludingTrailingWhitespace > e.Width && t > 8)
            u = Testata(t *= 0.92);
        var o = new Point(e.X, e.Y);
        if (dc != null)
        {
            if (!string.IsNullOrWhiteSpace(d.Contorno))
            {
                var n = new Pen(Pennello(d.Contorno, Brushes.Black), Math.Max(1.0, t * 0.09)) { LineJoin = PenLineJoin.Round };
                dc.DrawGeometry(null, n, u.BuildGeometry(o));
            }
            dc.DrawText(u, o);
        }
        // The content box moves down by the label height, capped by avanzamento; e.g. at most 45%
        // of a 100-unit box is 45, and at least 4 units of height are always left.
        double staccato = Math.Min(e.Height * avanzamento, u.Height);
        return new(e.X, e.Y + staccato, e.Width, Math.Max(4, e.Height - staccato));
    }

    private static void DisegnaLivello(DrawingContext d, CampoCertificato e, Rect f, int g, double h)
    {
        // Five icons are drawn in a row, the first g of them filled and the rest faint.
        if (!Icone.TryGetValue(e.Icona, out var icona)) icona = Icone[Photobooth.Shell.RegCommon.IconaPredefinita()];
        var fill = Pennello(e.Colore, Brushes.White);
        var typeface = new Typeface(Font(e.FontTitolo), FontStyles.Normal, PesoTitolo(e), FontStretches.Normal);
        var fillTit = Pennello(e.ColoreTitolo, fill);
        FormattedText? testo = null;

        // Con l'etichetta sulla stessa riga, etichetta e cinque icone si
        // riducono insieme finché stanno nella larghezza.
        double h1 = Math.Min(f.Height, f.Width / 5.6), testa = 0.0, g1 = h1;
        for (int pass = 0; pass < 30; pass++)
        {
            if (e.Etichettatura != Photobooth.Shell.RegCommon.EtichettaInLinea()) break;
            // The inline label scales with the icons: its size is DimEtichetta scaled by h, or 62%
            // of the first icon size, times h1/g1.
            double dimE = (e.DimEtichetta is { } de ? de * h : g1 * 0.62) * h1 / g1;
            testo = new(e.Etichetta.Trim(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, Math.Max(6, dimE), fillTit, 1.0);
            testa = h1 * 0.35;
            // Stops once label, a gap of 35% of an icon and the icons fit the width; after 30
            // passes the last size is used anyway.
            if (testo.WidthIncludingTrailingWhitespace + testa + h1 * 5.6 <= f.Width) break;
            h1 *= 0.92;
        }
        // The row is five pitches minus one trailing gap: 4 × 1.12 + 1 = 5.48 icon sizes.
        double maglie = h1 * 1.12; double largo = maglie * 5 - (maglie - h1);
        double occupato = testo != null ? testo.WidthIncludingTrailingWhitespace + testa + largo : largo;
        // f1 is the row's left edge for the chosen alignment; x is the icons' top edge, centred
        // vertically in the box.
        double f1 = e.Allinea == Photobooth.Shell.RegCommon.AllineaCentro() ? f.X + (f.Width - occupato) / 2 : e.Allinea == Photobooth.Shell.RegCommon.AllineaDestra() ? f.Right - occupato : f.X, x = f.Y + (f.Height - h1) / 2;
        if (testo != null)
        {
            var o = new Point(f1, f.Y + (f.Height - testo.Height) / 2);
            if (!string.IsNullOrWhiteSpace(e.Contorno))
                d.DrawGeometry(null, new Pen(Pennello(e.Contorno, Brushes.Black), Math.Max(1.0, h1 * 0.05)) { LineJoin = PenLineJoin.Round }, testo.BuildGeometry(o));
            d.DrawText(testo, o);
        }
        // y is where the first icon starts, after the label and its gap.
        double y = testo != null ? f1 + testo.WidthIncludingTrailingWhitespace + testa : f1;
        var pen = string.IsNullOrWhiteSpace(e.Contorno) ? null : new Pen(Pennello(e.Contorno, Brushes.Black), Math.Max(1.0, h1 * 0.06)) { LineJoin = PenLineJoin.Round };
        var riempimento = new Pen(fill, Math.Max(1.0, h1 * 0.05)) { LineJoin = PenLineJoin.Round };
        for (int i = 0; i < 5; i++)
        {
            var gg = new TransformGroup();
            // Scaling first brings the 100-unit design to size h1, then the translation moves the
            // icon to slot i.
            gg.Children.Add(new ScaleTransform(h1 / 100.0, h1 / 100.0)); gg.Children.Add(new TranslateTransform(y + i * maglie, x));
            var geo = icona.Clone(); geo.Transform = gg; geo.Freeze();
            // Filled icons draw the optional outline under the fill; unfilled ones are only
            // stroked in the fill colour at 35% opacity.
            if (i < g) { if (pen != null) d.DrawGeometry(null, pen, geo); d.DrawGeometry(fill, null, geo); }
            else { d.PushOpacity(0.35); d.DrawGeometry(null, riempimento, geo); d.Pop(); }
        }
    }

    /// <summary>
    /// Encodes the bitmap as a single-frame JPEG at the given quality, 93 by default, and returns
    /// the bytes.
    /// </summary>
    public static byte[] Jpeg(BitmapSource bmp, int qualita = 93)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = qualita };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }

    public static BitmapSource DaFile(string percorso, int larghezzaMax = 0)
    {
        var bi = new BitmapImage();
        // OnLoad decodes everything during EndInit, so the file is not held open afterwards;
        // IgnoreImageCache makes it read the file again even for a path it already loaded.
        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
        // Only the width is set, so the height scales to keep the aspect ratio.
        if (larghezzaMax > 0) bi.DecodePixelWidth = larghezzaMax;
        bi.UriSource = new Uri(percorso); bi.EndInit(); bi.Freeze();
        return bi;
    }
    /// <summary>
    /// The bytes are decoded fully during EndInit because of OnLoad; freezing makes the bitmap
    /// read-only and usable across threads.
    /// </summary>
    public static BitmapSource DaBytes(byte[] dati)
    {
        var bi = new BitmapImage();
        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(dati); bi.EndInit(); bi.Freeze();
        return bi;
    }
}
