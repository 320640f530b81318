using System.IO.Enumeration;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

// -----------------------------------------------------------------------------
// MainWindow.Risultato
// La foto finita: la striscia composta, la pagina del risultato con le sue
// versioni, la galleria con le celle e l'eliminazione.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    // ─── misure e tempi condivisi dalla finestra ─────────────────
    /// <summary>Secondi minimi prima che l'annullo di un'elaborazione conti; anche il margine base dei controlli.</summary>
    private const int SECONDI_MINIMI_PER_ANNULLA = 10;
    /// <summary>Movimento (px) sotto cui un tocco resta un tocco; anche raggio e corpo dei testi piccoli.</summary>
    private const int EffettiTapTolleranza = 14;
    /// <summary>Spazio tra gli elementi della galleria (px): anche la soglia dello scorrimento.</summary>
    private const double GalSpazio = 16;
    /// <summary>Pixel al secondo dell'animazione d'attesa; anche il lato delle icone piccole.</summary>
    private const int IdlePixelAlSecondo = 20;
    /// <summary>Codice del tasto Windows destro (0x5C): anche la qualita' JPEG della foto finale.</summary>
    private const int VK_RWIN = 0x5C;
    /// <summary>Secondi dopo cui la camera inattiva si chiude: anche il tetto delle attese lunghe.</summary>
    private const int ChiusuraCameraDifferitaSec = 90;
    /// <summary>Intervallo massimo (ms) tra due anteprime per il telecomando.</summary>
    private const int TeleAnteprimaOgniMsMax = 1000;

    private static readonly string StimeModelloFile;
    private static readonly string AppVersion;
    private static Dictionary<string, double>? _stimeModelloMs;

    // ─── stato della foto mostrata ───────────────────────────────
    private int _varianteIdx;
    /// <summary>Vero mentre si sceglie quale posa della striscia rifare: niente scorrimenti.</summary>
    private bool _stripRedoSelezione;
    private bool _galleriaDaStatistiche;
    private string? _pathGalleriaSorgente;
    private bool _qrUploading;
    private Mat? _corniceCache;
    private string? _corniceCacheKey;

    // ─── AI ──────────────────────────────────────────────────────
    private bool _aiAnnullatoDaUtente;
    private CancellationTokenSource? _aiCts;
    private bool _aiDisabilitatoSessione;

    /// <summary>Il file esiste sul disco.</summary>
    private static bool FileEsiste(string percorso) => File.Exists(percorso);

    /// <summary>
    /// Vero per una versione elaborata dall'AI: il nome segue uno dei due modelli delle versioni
    /// modificate che cerca <see cref="TrovaVarianti"/>.
    /// </summary>
    private static bool IsVersioneAi(string percorso)
    {
        string nome = Path.GetFileName(percorso);
        return FileSystemName.MatchesSimpleExpression(apa.bgt.@as() + "*" + apa.bgt.ss(), nome)
            || FileSystemName.MatchesSimpleExpression(apa.bgt.@as() + "*" + apa.bgt.sT(), nome);
    }

    /// <summary>
    /// Il nome base di uno scatto, comune alla foto, all'originale e alle versioni: l'ora dello
    /// scatto presa dal nome del file (aaaaMMgg_hhmmss della striscia, o le 14-17 cifre di
    /// <see cref="Testi.FormatoTimestamp"/>), o il nome intero se non la contiene.
    /// </summary>
    private static string NomeBaseFoto(string percorso)
    {
        string nome = Path.GetFileNameWithoutExtension(percorso);
        Match ora = Regex.Match(nome, @"\d{8}_\d{6}|\d{14,17}");
        return ora.Success ? ora.Value : nome;
    }

    /// <summary>Lo scatto rappresentante nella galleria e' quello mostrato ora.</summary>
    private bool IsFotoCorrente(string percorso) =>
        string.Equals(Path.GetFullPath(percorso), _scattoRepCorrente, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ci sono elaborazioni AI in corso (effetto o cambio sfondo).</summary>
    private bool ElaborazioneAiInCorso() => _aiInCorso;

    /// <summary>Dopo la foto appena composta mostra il risultato; se la foto non c'e' torna alla scelta della modalita'.</summary>
    private void AnteprimaDaSessione()
    {
        if (!string.IsNullOrEmpty(_session.PathFinale) && File.Exists(_session.PathFinale))
        {
            RegistraScattoNuovo(_session.PathFinale);
            MostraRisultato(_session.PathFinale);
        }
        else
        {
            AppLogger.Warn("Foto finale non trovata dopo la composizione");
            MostraPagina(PageSceltaModo);
        }
    }

    /// <summary>Uno scatto appena fatto entra in testa all'ordine della galleria.</summary>
    private void RegistraScattoNuovo(string percorso)
    {
        string pieno = Path.GetFullPath(percorso);
        if (!_galleriaOrdine.Any(p => string.Equals(Path.GetFullPath(p), pieno, StringComparison.OrdinalIgnoreCase)))
            _galleriaOrdine.Insert(0, pieno);
        _scattoRepCorrente = pieno;
        _variantiCorrenti = TrovaVarianti(pieno);
        _varianteIdx = Math.Max(0, _variantiCorrenti.FindIndex(v => string.Equals(Path.GetFullPath(v), pieno, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Toglie la scelta dell'effetto fatta per "applica dopo" e chiude la pagina dei prompt.</summary>
    private void ResetApplicaDopo()
    {
        _session.IsPromptSet = false;
        _session.IsBgReplacementSelected = false;
        _session.PromptScelto = 0;
        PagePromptAI.Visibility = Visibility.Collapsed;
    }

    /// <summary>Il testo di un pulsante o di un avviso (una chiave di traduzione) nella lingua corrente.</summary>
    private string QrGlyph(string chiave) => Traduci(chiave);

    /// <summary>Evidenzia il pulsante dell'effetto live attivo.</summary>
    private void AggiornaSelettoreFiltro()
    {
        LiveEffect attivo = _useWinRtCamera ? _camWinRt.ActiveEffect : _cam.ActiveEffect;
        // Every effect button must be in this array; one left out would keep a stale highlight.
        foreach (Button btn in new[] { BtnEffNone, BtnEffBW, BtnEffSepia, BtnEffSoftBW, BtnEffHiContrast, BtnEffFilmWarm, BtnEffFilmCool })
        {
            if (btn == null) continue;
            // Come nel clic: un pulsante senza effetto riconoscibile vale "nessun effetto".
            bool acceso = (Enum.TryParse(btn.Tag?.ToString(), out LiveEffect effetto) ? effetto : LiveEffect.None) == attivo;
            btn.Background = acceso ? new SolidColorBrush(Color.FromRgb(58, 34, 54)) : (Brush)FindResource(apa.bgt.bz());
            btn.BorderBrush = acceso ? new SolidColorBrush(Color.FromRgb(255, 102, 204)) : (Brush)FindResource(apa.bgt.CA());
        }
    }

    /// <summary>
    /// Le proporzioni della foto seguono la prima finestra della cornice: la camera ritaglia il
    /// live (e la Sony la sua anteprima) con lo stesso rapporto.
    /// </summary>
    private void AggiornaRatioFoto()
    {
        if (_session.Holes.Count == 0) return;
        OpenCvSharp.Rect primo = _session.Holes[0];
        if (primo.Width <= 0 || primo.Height <= 0) return;
        try
        {
            if (_useWinRtCamera) _camWinRt.SetCropHint(primo);
            else _cam.SetCropHint(primo);
        }
        catch (Exception ex) { AppLogger.Silent("Rapporto della foto", ex); }
        if (_sonySdk != null) _sonySdk.LiveViewCropAspect = (double)primo.Width / primo.Height;
    }

    /// <summary>Passata l'attesa prevista del cambio sfondo, tornano i pulsanti per riusare gli sfondi.</summary>
    private void AggiornaRipetiCambioSfondo()
    {
        AggiornaBottoniRiusaSfondo();
    }

    /// <summary>Torna alla scelta della modalita' per un nuovo scatto (non durante un'elaborazione AI).</summary>
    private Task EseguiProceduraAsync()
    {
        if (_aiInCorso) return Task.CompletedTask;
        ResetStatoGlobale();
        ResetStatoScatto();
        ResetSlot();
        QrContainer.Visibility = Visibility.Collapsed;
        MostraPagina(PageSceltaModo);
        return Task.CompletedTask;
    }

    /// <summary>Applica un effetto AI alla foto della galleria mostrata.</summary>
    private void BtnApplicaAIGalleria_Click(object sender, RoutedEventArgs e) => ApplicaAIDopo();

    /// <summary>Mostra o nasconde il QR della foto.</summary>
    private Task EseguiOperazioneAsync()
    {
        RecuperoQRScatto();
        return Task.CompletedTask;
    }

    /// <summary>Chiede una conferma con i testi dati; vero se l'operatore conferma.</summary>
    private Task<bool> ConfermaAsync(string titolo, string messaggio, string testoSi, string testoNo) =>
        ChiediConfermaAsync(titolo, messaggio, testoSi, testoNo);

    /// <summary>Stato dell'invio del PIN per e-mail, sotto il pulsante.</summary>
    private void ImpostaStatoPin(string testo)
    {
        TxtPinViaEmailStato.Text = testo;
        TxtPinViaEmailStato.Visibility = string.IsNullOrEmpty(testo) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Dal pannello sbloccato: il tastierino raccoglie un PIN nuovo, che SalvaNuovoPin salva alla
    /// quarta cifra (TxtPin_PasswordChanged).
    /// </summary>
    private void ApriImpostazionePin()
    {
        TxtPin.Password = string.Empty;
        PnlAdminActions.Visibility = Visibility.Collapsed;
        if (BorderPinBanner is not null) BorderPinBanner.Visibility = Visibility.Collapsed;
        MostraTastierinoPin(true);
        _pinNuovoModo = true;
        OverlayAdmin.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Una pioggia di cuoricini rosa semitrasparenti sulla cornice della striscia, solo fuori
    /// dalle finestre delle pose, cosi' non copre mai i volti. Le posizioni dipendono solo dalla
    /// misura della foto: la stessa cornice ha sempre gli stessi cuori.
    /// </summary>
    private static void ApplicaPioggiaCuoricini(Mat foto, List<OpenCvSharp.Rect> finestre)
    {
        int lato = Math.Max(12, foto.Width / 40);
        var caso = new Random(foto.Width * 31 + foto.Height);
        using Mat sopra = foto.Clone();
        int disegnati = 0;
        for (int prova = 0; prova < 200 && disegnati < 18; prova++)
        {
            var centro = new OpenCvSharp.Point(caso.Next(lato, Math.Max(lato + 1, foto.Width - lato)), caso.Next(lato, Math.Max(lato + 1, foto.Height - lato)));
            var ingombro = new OpenCvSharp.Rect(centro.X - lato, centro.Y - lato, 2 * lato, 2 * lato);
            if (finestre.Any(f => (f & ingombro).Width > 0)) continue;
            Cv2.FillPoly(sopra, new[] { ContornoCuore(centro, lato * (0.6 + caso.NextDouble() * 0.4)) }, new Scalar(180, 105, 255), LineTypes.AntiAlias);
            disegnati++;
        }
        // Fuori dai cuori le due immagini sono uguali: la miscela tocca solo i cuori.
        Cv2.AddWeighted(sopra, 0.6, foto, 0.4, 0, foto);
    }

    /// <summary>Il contorno di un cuore (curva classica 16 sin³t) centrato nel punto, largo circa 2 x raggio.</summary>
    private static OpenCvSharp.Point[] ContornoCuore(OpenCvSharp.Point centro, double raggio)
    {
        var punti = new OpenCvSharp.Point[48];
        for (int i = 0; i < punti.Length; i++)
        {
            double t = 2 * Math.PI * i / punti.Length;
            double x = 16 * Math.Pow(Math.Sin(t), 3);
            double y = 13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t);
            punti[i] = new OpenCvSharp.Point(centro.X + x * raggio / 16, centro.Y - y * raggio / 16);
        }
        return punti;
    }

    // ─── galleria ────────────────────────────────────────────────

    /// <summary>
    /// Apre la galleria di una cartella evento: gli scatti raggruppati per nome base, il più
    /// recente in alto, ogni cella caricata senza fermare l'interfaccia.
    /// </summary>
    private void ApriGalleria(string cartella, string nomeEvento, bool mantieniPosizione)
    {
        _galleriaCartella = cartella ?? "";
        _galleriaNomeEvento = nomeEvento ?? "";
        List<GalleriaVoce> voci = LeggiVociGalleria(_galleriaCartella);
        _galleriaOrdine = voci.Select(v => v.Rep).ToList();
        TxtGalleriaEvento.Text = _galleriaNomeEvento;
        PnlGalleriaCelle.Children.Clear();
        foreach (GalleriaVoce voce in voci)
        {
            var cella = new Border { Width = _galCellaW, Height = _galCellaH, Margin = new Thickness(GalSpazio / 2) };
            PnlGalleriaCelle.Children.Add(cella);
            _ = CaricaCellaGalleriaAsync(voce, cella);
        }
        if (!mantieniPosizione) ScrollGalleria.ScrollToTop();
        AppLogger.Info($"Galleria \"{_galleriaNomeEvento}\": {voci.Count} scatti");
        MostraPagina(PageGalleria);
    }

    /// <summary>Gli scatti di una cartella: i file con lo stesso nome base sono le versioni di uno scatto.</summary>
    private static List<GalleriaVoce> LeggiVociGalleria(string cartella)
    {
        var voci = new List<GalleriaVoce>();
        if (!Directory.Exists(cartella)) return voci;
        var file = Directory.EnumerateFiles(cartella)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .Where(f => !f.EndsWith(EventStore.ShadowBookExt, StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFullPath);
        foreach (var gruppo in file.GroupBy(NomeBaseFoto, StringComparer.OrdinalIgnoreCase))
        {
            var versioni = gruppo.OrderBy(File.GetLastWriteTime).ToList();
            var voce = new GalleriaVoce
            {
                // Rappresenta lo scatto la versione più recente, come in ApriScatto.
                Rep = versioni[^1],
                When = File.GetLastWriteTime(versioni[0]),
                Versioni = versioni
            };
            foreach (string v in versioni)
            {
                // Lo stesso nome che cerca RipristinaVideoEsistente per il video di una foto.
                string video = Path.Combine(cartella, "MovieMaker", "VideoViaggio_" + Path.GetFileNameWithoutExtension(v).Replace("_print_", "") + ".mp4");
                if (File.Exists(video)) voce.ConVideo.Add(v);
            }
            voci.Add(voce);
        }
        return voci.OrderByDescending(v => v.When).ToList();
    }

    /// <summary>Le miniature sotto la copertina: al massimo tre altre versioni, più il numero di quelle escluse.</summary>
    private static (List<string> mini, int numero) MiniatureDi(GalleriaVoce c)
    {
        var altre = c.Versioni.Where(v => !string.Equals(v, c.Rep, StringComparison.OrdinalIgnoreCase)).ToList();
        var mini = altre.Take(3).ToList();
        return (mini, altre.Count - mini.Count);
    }

    private BitmapImage? CaricaImmagineCella(GalleriaVoce c) => BitmapHelper.CaricaThumbnail(c.Rep, (int)_galCellaW);

    /// <summary>Una miniatura per percorso, nello stesso ordine (una illeggibile resta vuota).</summary>
    private static List<BitmapImage> CaricaMiniature(List<string> mini, int larghezza) =>
        mini.Select(p => BitmapHelper.CaricaThumbnail(p, larghezza)!).ToList();

    /// <summary>Aggiorna la galleria aperta (la cartella indicata, o quella della galleria o della sessione).</summary>
    private Task EseguiConParametroAsync(string cartella)
    {
        string scelta = !string.IsNullOrEmpty(cartella) ? cartella
            : !string.IsNullOrEmpty(_galleriaCartella) ? _galleriaCartella : _session.CartellaOut;
        string nome = !string.IsNullOrEmpty(_galleriaNomeEvento) ? _galleriaNomeEvento : _session.NomeEvento;
        ApriGalleria(scelta, nome, true);
        return Task.CompletedTask;
    }

    /// <summary>Esce dalla galleria: torna alle statistiche se e' stata aperta da li', altrimenti al risultato.</summary>
    private void BtnChiudiGalleria_Click(object sender, RoutedEventArgs e)
    {
        if (_galleriaDaStatistiche)
        {
            MostraPagina(PageSetup);
            OverlayStatistiche.Visibility = Visibility.Visible;
            return;
        }
        MostraPagina(string.IsNullOrEmpty(_session.PathFinale) ? PageSceltaModo : PageRisultato);
    }

    /// <summary>Libera i file mostrati (foto, inserto, video) prima di spostarli nel Cestino.</summary>
    private void RilasciaFileAnteprima()
    {
        ImgFinale.Source = null;
        InsetImage.Source = null;
        try
        {
            MediaVideoTrasformazione?.Stop();
            if (MediaVideoTrasformazione != null) MediaVideoTrasformazione.Source = null;
        }
        catch (Exception ex) { AppLogger.Silent("Rilascio del video mostrato", ex); }
    }

    /// <summary>Un file eliminato esce dalla cache delle miniature e dai tempi del QR.</summary>
    private void RimuoviDaCache(string file)
    {
        BitmapHelper.RimuoviDaCache(file);
        lock (_qrDbLock) _qrDBTime.Remove(Path.GetFullPath(file));
    }

    /// <summary>Cella della galleria: apre lo scatto al tocco e disegna le etichette.</summary>
    private sealed class CellaGalleria
    {
        public MainWindow finestra = null!;
        public GalleriaVoce c = null!;
        public FontFamily display = null!;

        /// <summary>Etichetta in alto nella cella (versioni AI, video).</summary>
        internal UIElement CreaEtichetta(string testo, Brush sfondo, Brush colore, HorizontalAlignment lato) => new Border
        {
            Background = sfondo,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(12),
            HorizontalAlignment = lato,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = testo, Foreground = colore, FontFamily = display, FontSize = 16, FontWeight = FontWeights.SemiBold }
        };

        /// <summary>Tocco: apre lo scatto se il dito non ha fatto scorrere la galleria.</summary>
        internal void Griglia_ManipulationCompleted(object? sender, ManipulationCompletedEventArgs e)
        {
            Vector spostamento = e.TotalManipulation.Translation;
            if (Math.Abs(spostamento.X) < GalSpazio && Math.Abs(spostamento.Y) < GalSpazio) Apri();
            e.Handled = true;
        }

        /// <summary>Clic del mouse (il tocco arriva dalla manipolazione).</summary>
        internal void Griglia_MouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null) return;
            Apri();
        }

        private void Apri()
        {
            AppLogger.Info("Galleria: aperto " + Path.GetFileName(c.Rep));
            finestra.ApriScatto(c.Rep);
        }
    }
}
