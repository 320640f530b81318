using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Rect = System.Windows.Rect;
using Regole = Photobooth.Shell.RegCommon;

namespace Photobooth.Services;

/// <summary>
/// Il certificato: i testi che guidano l'IA, i campi da scrivere sulla grafica e il modo in cui si
/// applica agli scatti. Si salva in JSON nella sua cartella, accanto alla grafica.
/// </summary>
public sealed class Certificato
{
    internal const string IdTitolo = "Nome";
    internal const string IdLivello = "Livello";

    /// <summary>I campi di ogni certificato, nell'ordine in cui si impaginano.</summary>
    public static readonly IReadOnlyList<string> IdCampi = [IdTitolo, "Domanda1", "Domanda2", "Domanda3", IdLivello];

    public static string Cartella => AppPaths.CombineDir("certificato");
    /// <summary>La grafica del certificato: un PNG con i buchi trasparenti per la foto.</summary>
    public static string PercorsoGrafica => Path.Combine(Cartella, "grafica.png");
    private static string PercorsoDati => Path.Combine(Cartella, "certificato.json");

    private static readonly JsonSerializerOptions OpzioniJson = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public List<CampoCertificato> Campi { get; set; } = [];
    [JsonIgnore] public IEnumerable<CampoCertificato> CampiAttivi => Campi.Where(c => c.Attivo);

    /// <summary>Acceso dall'operatore; con <see cref="OgniScatto"/> la grafica va su ogni scatto.</summary>
    public bool Attivo { get; set; }
    public bool OgniScatto { get; set; }
    /// <summary>Acceso e con la sua grafica su disco.</summary>
    [JsonIgnore] public bool Pronto => Attivo && File.Exists(PercorsoGrafica);

    /// <summary>Righe uniformate: il renderer le distribuisce da sé nell'area delle scritte.</summary>
    public bool AdattaAlleFrasi { get; set; } = true;
    /// <summary>L'area libera per le scritte sulla grafica: x, y, larghezza, altezza.</summary>
    public double[]? AreaScritte { get; set; }
    /// <summary>La festa scritta sulla grafica; vuota per una grafica caricata a mano.</summary>
    public string FestaGrafica { get; set; } = "";
    /// <summary>Il colore con cui la grafica scrive il nome; vuoto se non trovato.</summary>
    public string ColoreNome { get; set; } = "";
    /// <summary>La proposta dell'IA da cui viene la grafica; vuota se nessuna.</summary>
    public string PropostaAi { get; set; } = "";

    // Testi per l'IA.
    public string Preset { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Occasione { get; set; } = "";
    public string Festa { get; set; } = "";
    public string Ospiti { get; set; } = "";
    public string Ridere { get; set; } = "";
    /// <summary>Nomi d'esempio, separati da virgole.</summary>
    public string Esempi { get; set; } = "";
    public string Tono { get; set; } = "";
    /// <summary>Lingua dei testi; vuota = quella del programma.</summary>
    public string Lingua { get; set; } = "";

    /// <summary>La festa, gli ospiti e cosa li fa ridere, una parte per riga.</summary>
    [JsonIgnore]
    public string Racconto => string.Join("\n", new[] { Festa, Ospiti, Ridere }.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));

    /// <summary>Null = logo se ce n'è uno; false = mai.</summary>
    public bool? Logo { get; set; }
    /// <summary>Il file del logo in <see cref="Cartella"/>.</summary>
    public string? LogoFile { get; set; }
    /// <summary>x, y e larghezza del logo in pixel della grafica.</summary>
    public double[]? LogoPos { get; set; }

    // ── Party ID e composizione sullo scatto ──

    /// <summary>Il colore del Party ID (QR e codice): quello del nome sulla grafica, altrimenti il fucsia.</summary>
    [JsonIgnore]
    public System.Drawing.Color Colore => ColoreNome.TrimStart('#') is { Length: 6 } hex && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb)
        ? System.Drawing.Color.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255) : System.Drawing.Color.FromArgb(252, 0, 121);
    /// <summary>Il QR del Party ID con il suo margine chiaro.</summary>
    public bool Bordo { get; set; } = true;
    /// <summary>Lo sfondo dello scatto cambiato dall'IA (un pianeta, la scena di una parola chiave): il QR vi sta su fondo pieno.</summary>
    public bool Pianeta { get; set; }
    public string KeywordSfondo { get; set; } = "";
    /// <summary>Lo scatto scontornato: dove è trasparente si vede il fondo del buco.</summary>
    public bool SenzaSfondo { get; set; }
    /// <summary>Il fondo del buco bianco come il foglio, altrimenti scuro.</summary>
    public bool GraficaFoglioBianco { get; set; }
    /// <summary>L'hashtag della festa, scritto accanto al codice.</summary>
    public string Hashtag { get; set; } = "";
    /// <summary>Opzioni della composizione col Party ID che la composizione semplice lascia da parte.</summary>
    public int Banner { get; set; }
    public int Interni { get; set; }
    public List<string>? Messaggi { get; set; }
    public int LogoEffetto { get; set; }
    public bool Branca { get; set; } = true;

    /// <summary>Lo scatto su cui <see cref="Compone"/> mette il certificato, e i testi scritti per lui dall'IA.</summary>
    [JsonIgnore] public string? Foto { get; set; }
    [JsonIgnore] public IReadOnlyDictionary<string, string> Testi { get; set; } = new Dictionary<string, string>();
    /// <summary>Il logo come lo mostra l'anteprima: il file e il posto sulla grafica (x, y, larghezza); null, nessun logo.</summary>
    [JsonIgnore] public (string File, double[] Posto)? LogoScatto { get; set; }

    /// <summary>La cornice della sessione che porta il certificato e quella che c'era prima.</summary>
    public string? CorniceApplicata { get; set; }
    public string? CornicePrecedente { get; set; }

    /// <summary>Il certificato salvato, null se non ce n'è uno o non si legge.</summary>
    public static Certificato? Carica()
    {
        if (!File.Exists(PercorsoDati)) return null;
        try
        {
            return JsonSerializer.Deserialize<Certificato>(File.ReadAllText(PercorsoDati), OpzioniJson);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Certificato non letto: " + ex.Message);
            return null;
        }
    }

    public void Salva() => AppPaths.ScriviAtomico(PercorsoDati, JsonSerializer.Serialize(this, OpzioniJson));

    // ── Impaginazione (in pixel della grafica) ──

    /// <summary>
    /// Dispone i campi su una grafica larghezza×altezza: nell'area delle scritte se c'è, altrimenti
    /// sul foglio a destra della foto. «scala» porta i pixel della grafica nelle unità dei campi.
    /// </summary>
    public void DisponiCampi(int larghezza, int altezza, double scala)
    {
        double sinistra, alto, destra, basso;
        if (AreaScritte is { Length: 4 } a)
            (sinistra, alto, destra, basso) = (a[0], a[1], a[0] + a[2], a[1] + a[3]);
        else
            (sinistra, alto, destra, basso) = (larghezza * 0.52, altezza * 0.09, larghezza * 0.97, altezza * 0.64);
        Impagina(sinistra * scala, alto * scala, destra * scala, basso * scala);
        // Anche i campi spenti restano sulla grafica, per quando si riaccendono.
        StaiDentro(sinistra * scala, alto * scala, destra * scala);
        StaiSopra(basso * scala);
    }

    /// <summary>
    /// I campi attivi, nell'ordine in cui stanno dall'alto, uno sotto l'altro su tutta la larghezza
    /// del riquadro: una domanda vale una riga, il titolo 1,6 righe, il livello 0,8.
    /// </summary>
    public void Impagina(double sinistra, double alto, double destra, double basso)
    {
        var righe = CampiAttivi.OrderBy(c => c.Y).ToList();
        if (righe.Count == 0 || destra <= sinistra || basso <= alto) return;
        static double Quota(CampoCertificato c) => c.IsTitolo ? 1.6 : c.IsLivello ? 0.8 : 1.0;
        const double Spazio = 0.25;                    // fra due righe, in righe di testo
        double riga = (basso - alto) / (righe.Sum(Quota) + Spazio * (righe.Count - 1));
        double y = alto;
        foreach (var c in righe)
        {
            c.X = sinistra; c.W = destra - sinistra;
            c.Y = y; c.H = Quota(c) * riga;
            // Come il tasto della dimensione: la casella è alta 1,8 volte il testo più 8.
            if (!c.IsLivello) c.Dim = Math.Round(Math.Clamp((c.H - 8) / 1.8, 12, 400));
            y += c.H + Spazio * riga;
        }
    }

    /// <summary>Ogni campo entro i lati e sotto l'alto del riquadro; più largo, si stringe.</summary>
    public void StaiDentro(double sinistra, double alto, double destra)
    {
        if (destra <= sinistra) return;
        foreach (var c in Campi)
        {
            c.W = Math.Min(c.W, destra - sinistra);
            c.X = Math.Clamp(c.X, sinistra, destra - c.W);
            c.Y = Math.Max(c.Y, alto);
        }
    }

    /// <summary>Ogni campo finisce sopra «basso»: sale, e se non basta si accorcia.</summary>
    public void StaiSopra(double basso)
    {
        if (basso <= 0) return;
        foreach (var c in Campi.Where(f => f.Y + f.H > basso))
        {
            c.Y = Math.Max(0, basso - c.H);
            c.H = basso - c.Y;
        }
    }

    /// <summary>
    /// Righe uniformate: i campi attivi che non sono il titolo prendono lo stile della prima
    /// domanda e la stessa casella, uno sotto l'altro nello spazio che occupano insieme.
    /// </summary>
    public void UniformaRighe()
    {
        var righe = CampiAttivi.Where(c => !c.IsTitolo).OrderBy(c => c.Y).ToList();
        if (righe.Count == 0) return;
        var modello = righe.FirstOrDefault(c => !c.IsLivello) ?? righe[0];
        foreach (var c in righe.Where(r => !ReferenceEquals(r, modello)))
        {
            c.Colore = modello.Colore; c.Contorno = modello.Contorno; c.Allinea = modello.Allinea;
            c.PosizioneEtichetta = modello.PosizioneEtichetta; c.DimEtichetta = modello.DimEtichetta;
            c.FontEtichetta = modello.FontEtichetta; c.ColoreEtichetta = modello.ColoreEtichetta;
            // Carattere, peso, dimensione e maiuscole sono solo dei testi, non dei livelli.
            if (!c.IsLivello && !modello.IsLivello) { c.Font = modello.Font; c.Peso = modello.Peso; c.Dim = modello.Dim; c.Maiuscolo = modello.Maiuscolo; }
        }
        double sinistra = righe.Min(c => c.X), destra = righe.Max(c => c.X + c.W);
        double alto = righe.Min(c => c.Y), passo = (righe.Max(c => c.Y + c.H) - alto) / righe.Count;
        for (int i = 0; i < righe.Count; i++)
        {
            righe[i].X = sinistra; righe[i].W = destra - sinistra;
            righe[i].Y = alto + i * passo; righe[i].H = passo;
        }
    }

    /// <summary>Il titolo si scrive nel colore del nome sulla grafica, e così le etichette degli altri campi.</summary>
    public void StileDaGrafica()
    {
        if (string.IsNullOrWhiteSpace(ColoreNome)) return;
        foreach (var c in Campi)
        {
            if (c.IsTitolo) c.Colore = ColoreNome;
            else c.ColoreEtichetta = ColoreNome;
        }
    }

    // ── Grafica per la stampa ──

    /// <summary>
    /// La base della grafica: la foto ritagliata al centro con le proporzioni della grafica (della
    /// foto stessa se la grafica non c'è), salvata nella cartella dell'evento con una copia per
    /// ogni larghezza. Restituisce il percorso, null se la foto non si legge.
    /// </summary>
    public static string? SalvaGraficaBase(string cartellaEvento, string foto, IReadOnlyList<int> larghezze)
    {
        try
        {
            using var img = Cv2.ImRead(foto, ImreadModes.Color);
            if (img.Empty()) return null;
            int w = img.Width, h = img.Height;
            if (File.Exists(PercorsoGrafica))
            {
                using var grafica = Cv2.ImRead(PercorsoGrafica, ImreadModes.Unchanged);
                if (!grafica.Empty()) (w, h) = (grafica.Width, grafica.Height);
            }
            // Si tiene il lato intero che già sta e si taglia l'altro.
            int lw = img.Width, lh = img.Height;
            if ((double)lw / lh > (double)w / h) lw = Math.Max(1, (int)Math.Round((double)lh * w / h));
            else lh = Math.Max(1, (int)Math.Round((double)lw * h / w));
            using var ritaglio = new Mat(img, new OpenCvSharp.Rect((img.Width - lw) / 2, (img.Height - lh) / 2, lw, lh));
            using var base0 = new Mat();
            Cv2.Resize(ritaglio, base0, new OpenCvSharp.Size(w, h), 0, 0, InterpolationFlags.Area);
            var percorso = Path.Combine(cartellaEvento, "certificato_base.jpg");
            Cv2.ImWrite(percorso, base0);
            foreach (int l in larghezze.Where(l => l > 0))
            {
                using var piccola = new Mat();
                Cv2.Resize(base0, piccola, new OpenCvSharp.Size(l, Math.Max(1, (int)Math.Round((double)h * l / w))), 0, 0, InterpolationFlags.Area);
                Cv2.ImWrite(ConLarghezza(percorso, l), piccola);
            }
            return percorso;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Certificato, base della grafica non salvata: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// La grafica (con la sua trasparenza) portata alla misura reale della stampante e salvata nella
    /// cartella del certificato. Restituisce il percorso, null se i dati non sono un'immagine.
    /// </summary>
    public static string? FiltroReale(byte[] grafica, double larghezza, double altezza)
    {
        int w = (int)Math.Round(larghezza), h = (int)Math.Round(altezza);
        if (w <= 0 || h <= 0 || grafica.Length == 0) return null;
        try
        {
            using var img = Cv2.ImDecode(grafica, ImreadModes.Unchanged);
            if (img.Empty()) return null;
            using var reale = new Mat();
            Cv2.Resize(img, reale, new OpenCvSharp.Size(w, h), 0, 0, w < img.Width ? InterpolationFlags.Area : InterpolationFlags.Lanczos4);
            var percorso = Path.Combine(Cartella, "grafica_stampa.png");
            Cv2.ImWrite(percorso, reale);
            return percorso;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Certificato, grafica per la stampante non preparata: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// La carta della stampante con sopra, stese su tutta la carta, la base (busta) e la grafica
    /// (custom), e il logo del certificato. «dim» è la misura della grafica, in cui stanno le
    /// posizioni del certificato.
    /// </summary>
    public static BitmapSource Componi(string? busta, Certificato cert, BitmapSource stampante, OpenCvSharp.Size dim, string? custom)
    {
        int W = stampante.PixelWidth, H = stampante.PixelHeight;
        double kx = dim.Width > 0 ? (double)W / dim.Width : 1, ky = dim.Height > 0 ? (double)H / dim.Height : 1;
        var tutta = new Rect(0, 0, W, H);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(stampante, tutta);
            if (busta != null && File.Exists(busta)) dc.DrawImage(CertificatoRenderer.DaFile(busta), tutta);
            if (custom != null && File.Exists(custom)) dc.DrawImage(CertificatoRenderer.DaFile(custom), tutta);
            string? logo = cert.Logo != false && cert.LogoFile != null ? Path.Combine(Cartella, cert.LogoFile) : null;
            if (logo != null && File.Exists(logo))
            {
                var img = CertificatoRenderer.DaFile(logo);
                var r = PostoLogo(cert.LogoPos, (double)img.PixelWidth / img.PixelHeight, W / kx, H / ky);
                dc.DrawImage(img, new Rect(r.X * kx, r.Y * ky, r.Width * kx, r.Height * ky));
            }
        }
        var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv); rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Il posto del logo sulla grafica: dove l'ha messo l'utente (larghezza fra 40 e metà grafica,
    /// tutto dentro), altrimenti in basso a sinistra, lato lungo un sesto del lato corto.
    /// </summary>
    private static (double X, double Y, double Width, double Height) PostoLogo(double[]? pos, double rapporto, double larghezza, double altezza)
    {
        if (pos is { Length: 3 })
        {
            double larg = Math.Clamp(pos[2], 40, Math.Max(40, larghezza / 2)), alt = larg / rapporto;
            return (Math.Clamp(pos[0], 0, Math.Max(0, larghezza - larg)), Math.Clamp(pos[1], 0, Math.Max(0, altezza - alt)), larg, alt);
        }
        double lato = Math.Min(larghezza, altezza) / 6, margine = lato / 5;
        double lw = rapporto >= 1 ? lato : lato * rapporto, lh = rapporto >= 1 ? lato / rapporto : lato;
        return (margine, altezza - lh - margine, lw, lh);
    }

    /// <summary>
    /// Il certificato dello scatto <paramref name="ts"/> (la <see cref="Foto"/>): la foto nel buco
    /// della grafica centrata sulle persone, la grafica, il logo (<see cref="LogoScatto"/>) e i
    /// <see cref="Testi"/>. Il JPEG.
    /// </summary>
    public byte[] Compone(string ts)
    {
        using var foto = File.Exists(Foto) ? Cv2.ImRead(Foto, ImreadModes.Color) : new Mat();
        if (foto.Empty()) throw new FileNotFoundException("Scatto del certificato non letto", Foto);
        var persone = IntagliTesta.RiquadriPersone(foto);
        var figura = persone.Count > 0 ? persone.Aggregate((a, b) => a | b) : default;
        using var tela = Tela(foto, File.Exists(PercorsoGrafica) ? PercorsoGrafica : null, figura, LogoScatto?.File, LogoScatto?.Posto, GraficaFoglioBianco, 0);
        Cv2.ImEncode(".png", tela, out var png);
        var certificato = CertificatoRenderer.Disegna(CertificatoRenderer.DaBytes(png), this, Testi, tela.Width);
        AppLogger.Info($"Certificato dello scatto {ts}: {persone.Count} persone, {tela.Width}×{tela.Height}");
        return CertificatoRenderer.Jpeg(certificato);
    }

    /// <summary>
    /// La composizione sullo scatto, in BGRA: la foto (BGR o BGRA) ritagliata con le proporzioni
    /// del buco della grafica, centrata sulle <paramref name="persone"/>, e stesa nel buco su un
    /// fondo scuro (bianco con <paramref name="foglioBianco"/>) con gli angoli arrotondati di
    /// <paramref name="raggio"/>; sopra la grafica e il logo. Senza grafica la tela è la foto.
    /// </summary>
    internal static Mat Tela(Mat foto, string? grafica, OpenCvSharp.Rect persone, string? logo, double[]? logoPos, bool foglioBianco, int raggio)
    {
        using var png = grafica != null ? EditorCornice.CaricaLogo(grafica) : null;
        int w = png?.Width ?? foto.Width, h = png?.Height ?? foto.Height;
        var tela = new Mat(h, w, MatType.CV_8UC4, foglioBianco ? new Scalar(255, 255, 255, 255) : new Scalar(85, 75, 60, 255));
        var buco = png != null ? Buco(png) : new OpenCvSharp.Rect(0, 0, w, h);
        using (var ritaglio = new Mat(foto, Ritaglio(foto.Width, foto.Height, (double)buco.Width / buco.Height, persone)))
        using (var nelBuco = new Mat())
        {
            Cv2.Resize(ritaglio, nelBuco, buco.Size, 0, 0, InterpolationFlags.Lanczos4);
            using var bgra = nelBuco.Channels() == 4 ? nelBuco.Clone() : nelBuco.CvtColor(ColorConversionCodes.BGR2BGRA);
            if (raggio > 0) Arrotonda(bgra, raggio);
            EditorCornice.AppoggiaLogo(tela, bgra, buco);
        }
        if (png != null) EditorCornice.AppoggiaLogo(tela, png, new OpenCvSharp.Rect(0, 0, w, h));
        using var marchio = logo != null ? EditorCornice.CaricaLogo(logo) : null;
        if (marchio != null)
        {
            var (x, y, lw, lh) = PostoLogo(logoPos, (double)marchio.Width / marchio.Height, w, h);
            EditorCornice.AppoggiaLogo(tela, marchio, new OpenCvSharp.Rect((int)x, (int)y, (int)lw, (int)lh));
        }
        return tela;
    }

    /// <summary>Il buco più grande della grafica (dove è trasparente); senza buchi tutta la grafica.</summary>
    private static OpenCvSharp.Rect Buco(Mat graficaBgra)
    {
        using var alfa = new Mat();
        Cv2.ExtractChannel(graficaBgra, alfa, 3);
        using var trasparente = new Mat();
        Cv2.Threshold(alfa, trasparente, 9, 255, ThresholdTypes.BinaryInv);
        return EditorCornice.Componenti(trasparente).OrderByDescending(r => (long)r.Width * r.Height)
            .DefaultIfEmpty(new OpenCvSharp.Rect(0, 0, graficaBgra.Width, graficaBgra.Height)).First();
    }

    /// <summary>
    /// Il ritaglio con le proporzioni date: il lato intero che già sta, centrato sulle persone
    /// (un po' più in alto, per lo spazio sopra le teste) o, senza persone, sulla foto.
    /// </summary>
    private static OpenCvSharp.Rect Ritaglio(int larghezza, int altezza, double rapporto, OpenCvSharp.Rect persone)
    {
        int lw = larghezza, lh = altezza;
        if ((double)lw / lh > rapporto) lw = Math.Max(1, (int)Math.Round(lh * rapporto));
        else lh = Math.Max(1, (int)Math.Round(lw / rapporto));
        double cx = larghezza / 2.0, cy = altezza / 2.0;
        if (persone.Width > 0 && persone.Height > 0)
            (cx, cy) = (persone.X + persone.Width / 2.0, persone.Y + persone.Height / 2.0 - lh * 0.08);
        return new OpenCvSharp.Rect((int)Math.Round(Math.Clamp(cx - lw / 2.0, 0, larghezza - lw)),
            (int)Math.Round(Math.Clamp(cy - lh / 2.0, 0, altezza - lh)), lw, lh);
    }

    /// <summary>Gli angoli della foto (BGRA) arrotondati: fuori dal raggio diventano trasparenti.</summary>
    private static void Arrotonda(Mat bgra, int raggio)
    {
        int w = bgra.Width, h = bgra.Height, r = Math.Min(raggio, Math.Min(w, h) / 2);
        using var forma = new Mat(h, w, MatType.CV_8UC1, Scalar.All(0));
        Cv2.Rectangle(forma, new OpenCvSharp.Rect(r, 0, w - 2 * r, h), Scalar.All(255), -1);
        Cv2.Rectangle(forma, new OpenCvSharp.Rect(0, r, w, h - 2 * r), Scalar.All(255), -1);
        foreach (var (x, y) in new[] { (r, r), (w - 1 - r, r), (r, h - 1 - r), (w - 1 - r, h - 1 - r) })
            Cv2.Circle(forma, new OpenCvSharp.Point(x, y), r, Scalar.All(255), -1);
        using var alfa = new Mat();
        Cv2.ExtractChannel(bgra, alfa, 3);
        Cv2.Min(alfa, forma, alfa);
        Cv2.InsertChannel(alfa, bgra, 3);
    }

    /// <summary>
    /// Salva la grafica composta nella cartella dell'evento, con una copia per ogni larghezza.
    /// Restituisce il percorso, null se non si scrive.
    /// </summary>
    public static string? SalvaGrafica(string cartellaEvento, BitmapSource grafica, IReadOnlyList<int> larghezze)
    {
        try
        {
            var percorso = Path.Combine(cartellaEvento, "certificato_grafica.jpg");
            File.WriteAllBytes(percorso, CertificatoRenderer.Jpeg(grafica));
            foreach (int l in larghezze.Where(l => l > 0))
            {
                double s = (double)l / grafica.PixelWidth;
                var piccola = new TransformedBitmap(grafica, new ScaleTransform(s, s));
                piccola.Freeze();
                File.WriteAllBytes(ConLarghezza(percorso, l), CertificatoRenderer.Jpeg(piccola));
            }
            return percorso;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Certificato, grafica non salvata: " + ex.Message);
            return null;
        }
    }

    /// <summary>«nome.jpg» → «nome_640.jpg».</summary>
    private static string ConLarghezza(string percorso, int larghezza) =>
        Path.Combine(Path.GetDirectoryName(percorso)!, $"{Path.GetFileNameWithoutExtension(percorso)}_{larghezza}{Path.GetExtension(percorso)}");
}
