/*
 * Builds the saved photo from captured poses and a frame image. CalcolaFori reads the frame file
 * to find its transparent holes, sets the frame size and picks strip or single mode.
 * FinalizzaStrip resizes each pose into its hole, overlays the frame through ApplicaCorniceOverlay
 * and CompositaConAlphaCanali, and writes a JPEG. These methods share state through _session
 * (holes, pose mats, timestamps, frame size), so CalcolaFori must run first for holes and poses to
 * line up. A smoothed per-model duration estimate is kept in a JSON file, and the limit overlay
 * and background-reuse buttons are toggled here too.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Photobooth.Services;
using QRCoder;
using OpenCvSharp;
using Wpf = System.Windows.Media;

namespace Photobooth;

public partial class MainWindow : System.Windows.Window
{
    private void SetConteggioPanoramiche(double elapsedSeconds, double secondiAttesi)
    {
        // Returns early until elapsed time reaches the larger of the minimum constant and the
        // expected seconds; with 20 expected and 12 elapsed, nothing happens.
        if (elapsedSeconds < Math.Max(SECONDI_MINIMI_PER_ANNULLA, secondiAttesi))
        {
            return;
        }

        // InvokeAsync queues the update on the UI thread, so this can be called from a worker
        // without touching controls directly.
        Dispatcher.InvokeAsync(AggiornaRipetiCambioSfondo);
    }

    private void BtnAnnullaAI_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before Cancel, so it is already true when the token fires.
        _aiAnnullatoDaUtente = true;
        if (BtnAnnullaAI != null) BtnAnnullaAI.Visibility = Visibility.Collapsed;
        if (TxtAiFase != null) TxtAiFase.Text = Strings.AICambioSfondoAnnullato;
        // With no token source this line does nothing, so only the flag, the button and the text
        // change.
        _aiCts?.Cancel();
    }

    private Task FinalizzaStrip(bool suRichiesta = false)
    {
        // With no poses, only the capturing flag is cleared; the preview is not refreshed.
        if (_session.PoseMats.Count == 0) { _session.IsCapturing = false; return Task.CompletedTask; }
        try
        {
            // Only strip mode composes a file here; otherwise the try does nothing, but the
            // finally still disposes the poses and the preview still refreshes.
            if (_session.IsStripMode)
            {
                using Mat final = new(_session.DimCornice, MatType.CV_8UC3, new Scalar(SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA, SECONDI_MINIMI_PER_ANNULLA));
                // Takes the smaller count so neither list is over-indexed; 3 poses and 2 holes
                // compose 2.
                int poseCount = Math.Min(_session.PoseMats.Count, _session.Holes.Count);
                var effetto = _cam.ActiveEffect;
                for (int i = 0; i < poseCount; i++)
                {
                    var h = _session.Holes[i];
                    // An empty hole is skipped and keeps the canvas fill there.
                    if (h.Width <= 0 || h.Height <= 0) continue;
                    using Mat pose = new();
                    // Each pose is stretched to the exact hole size, whatever its aspect ratio.
                    Cv2.Resize(_session.PoseMats[i], pose, new OpenCvSharp.Size(h.Width, h.Height), 0, 0, InterpolationFlags.Lanczos4);
                    if (effetto != Photobooth.Services.LiveEffect.None)
                    {
                        // The effect runs on the already resized pose, so it works at hole
                        // resolution.
                        using var fx = Photobooth.Services.CameraService.ApplyLiveEffect(pose, effetto);
                        // Mat(final, h) is a region view over final's pixels, so CopyTo writes
                        // straight into the canvas.
                        using var target = new Mat(final, h);
                        fx.CopyTo(target);
                    }
                    else
                    {
                        using var target = new Mat(final, h);
                        pose.CopyTo(target);
                    }
                }
                // Names the file after the first pose's timestamp, falling back to the current
                // time when there is none.
                string first = _session.PoseTimestamps.Count > 0 ? _session.PoseTimestamps[0] : DateTime.Now.ToString("yyyyMMdd_HHmmss");
                using Mat outMat = final.Clone();
                // Frame goes on first and the hearts are drawn after it, over the frame.
                ApplicaCorniceOverlay(outMat);
                ApplicaPioggiaCuoricini(outMat, _session.Holes);
                string suffisso = _session.NumPose == 3 ? Strings.SuffissoStrip3 : Strings.SuffissoStrip2;
                // Name is prefix + timestamp + suffix + extension; NumPose 3 picks the 3-pose
                // suffix, any other count the 2-pose one.
                _session.PathFinale = Path.GetFullPath(Path.Combine(_session.CartellaOut, Strings.PrefissoFoto + first + suffisso + Strings.Estensione));
                outMat.SaveImage(_session.PathFinale, new ImageEncodingParam(ImwriteFlags.JpegQuality, VK_RWIN));
                // On-request output skips the counter, toast and event store and only re-enables
                // the QR button.
                if (suRichiesta)
                {
                    // Generata su richiesta (pulsante QR): niente contatore né toast
                    _session.UrlQR = Urls.Galleria; _qrUploading = false;
                    if (BtnQR != null) { BtnQR.IsEnabled = true; BtnQR.Content = QrGlyph(Strings.QrMostraQr); }
                }
                else
                {
                    // The session start time is taken at the first counted photo.
                    if (_fotoScattate == 0) _sessioneInizio = DateTime.Now;
                    _fotoScattate++;
                    MostraToast(Strings.ToastFotoSalvata, Urls.Galleria);
                    // A failed counter write is ignored; the photo is already on disk.
                    try { File.WriteAllText(FotoEventoFile, _fotoScattate.ToString()); } catch { }
                    Photobooth.Services.EventStore.IncrementaScatto(_session.CartellaOut, CorniceDaRicordare, _session.SfondiPercorso);
                }
            }
        }
        catch (Exception ex) { AppLogger.Error(Strings.LogErroreCreazioneFoto, ex); }
        finally
        {
            // In strip le pose temporanee restano disponibili per un'eventuale riprova appena l'utente ha visto la preview.
            if (_session.IsStripMode && _session.PoseMats.Count > 1)
            {
                // Old redo mats are disposed before the list takes over the current ones.
                foreach (var old in _stripPoseRedo) old.Dispose();
                _stripPoseRedo.Clear();
                // Ownership moves to the redo list; the session list is cleared without disposing,
                // so these mats stay usable for a retake.
                _stripPoseRedo.AddRange(_session.PoseMats);
                _session.PoseMats.Clear();
                _stripTsRedo.Clear(); _stripTsRedo.AddRange(_session.PoseTimestamps);
                _stripPathFinaleRedo = _session.PathFinale;
            }
            else
            {
                // Single-pose or non-strip captures have no retake, so their mats are freed here.
                foreach (var p in _session.PoseMats) p.Dispose();
                _session.PoseMats.Clear();
            }
            // Pose index and redo state reset whether or not composing succeeded.
            _session.PoseTimestamps.Clear(); _session.PosaCorrente = 0; _stripRedoAttivo = false; _stripRedoPosa = -1;
        }
        // Runs after the finally, so the preview refreshes even when composing threw.
        AnteprimaDaSessione();
        return Task.CompletedTask;
    }


    private void ApplicaCorniceOverlay(Mat finale, string? percorso = null)
    {
        // An explicit path overrides the session frame.
        string path = percorso ?? _session.PercorsoCornice;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try
        {
            // The lock serializes use of the shared cached Mat.
            lock (_corniceLock)
            {
            // Key holds path, write time and target size, so an edited file or a different output
            // size forces a reload.
            string key = $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}|{finale.Width}x{finale.Height}";
            if (_corniceCacheKey != key)
            {
                // Old cache is dropped before loading; if the load returns empty, the cache stays
                // null and the next call tries again.
                _corniceCache?.Dispose();
                _corniceCache = null;
                _corniceCacheKey = null;
                using var orig = new Mat(path, ImreadModes.Unchanged);
                if (orig.Empty()) return;
                var resized = new Mat();
                Cv2.Resize(orig, resized, finale.Size(), 0, 0, InterpolationFlags.Lanczos4);
                _corniceCache = resized;
                _corniceCacheKey = key;
            }
            var cornice = _corniceCache!;
            // Four channels are alpha-blended, three channels replace the whole image, and any
            // other count leaves the image unchanged.
            if (cornice.Channels() == 4)
            {
                CompositaConAlphaCanali(finale, cornice);
            }
            else if (cornice.Channels() == 3)
            {
                cornice.CopyTo(finale);
            }
            }
        }
        catch (Exception ex) { AppLogger.Silent(Strings.MsgCorniceApplicaIn, ex); }
    }

    private void CalcolaFori(string path)
    {
        try
        {
            // Unchanged keeps the alpha channel that hole detection depends on.
            using var img = new Mat(path, ImreadModes.Unchanged);
            // An unreadable file gives an empty Mat and leaves the previous holes and frame size
            // in place.
            if (img.Width <= 0) return;
            _session.DimCornice = new OpenCvSharp.Size(img.Width, img.Height);
            _session.Holes.Clear();
            if (img.Channels() >= 4)
            {
                var fori = TrovaDaCanaleAlpha(img);
                if (fori.Count > 0)
                {
                    foreach (var h in fori) _session.Holes.Add(h);
                    // More than one hole means strip mode; the pose count equals the hole count.
                    _session.IsStripMode = fori.Count > 1;
                    _session.NumPose      = fori.Count;
                    AggiornaDimensioniSetupCornice(img.Width, img.Height);
                    AggiornaRatioFoto();
                    // These returns inside try skip the filter selector update at the end, which
                    // only the non-alpha path and the exception path reach.
                    AppLogger.Info(Strings.LogForiRilevati(img.Width, img.Height, fori.Count) + string.Join(Strings.LogOffsetSeparator, fori.Select(f => f.ToString())));
                    return;
                }

                // Nessuna area trasparente trovata: l'intero frame diventa l'unica finestra di scatto.
                _session.Holes.Add(new OpenCvSharp.Rect(0, 0, img.Width, img.Height));
                _session.IsStripMode = false;
                _session.NumPose      = 1;
                AggiornaDimensioniSetupCornice(img.Width, img.Height);
                AggiornaRatioFoto();
                AppLogger.Info(Strings.LogSfondoTrasparente(img.Width, img.Height));
                return;
            }
            // Without alpha the aspect ratio decides; 3000x1000 gives 3.0 > 2.2, so the frame is
            // split into two halves.
            double ratio = (double)img.Width / img.Height;
            if (ratio > 2.2)
            {
                _session.IsStripMode = true; _session.NumPose = 2;
                // With no alpha channel CercaQuadrato returns each half as is.
                _session.Holes.Add(CercaQuadrato(img, 0,               img.Width / 2));
                _session.Holes.Add(CercaQuadrato(img, img.Width / 2, img.Width));
            }
            else
            {
                _session.IsStripMode = false; _session.NumPose = 1;
                _session.Holes.Add(CercaQuadrato(img, 0, img.Width));
            }
            AggiornaDimensioniSetupCornice(img.Width, img.Height);
            AggiornaRatioFoto();
            AppLogger.Info(Strings.LogForiCornice(img.Width, img.Height, ratio.ToString("F2"), _session.Holes.Count));
        }
        catch (Exception ex) { AppLogger.Error(Strings.LogErroreCalcoloFori, ex); }

        AggiornaSelettoreFiltro();
    }

    // Solo le aree realmente trasparenti vanno considerate foro: pavimento, cielo,
    // sfondi fissi e bordi mantengono alpha 255 e quindi non vengono convertiti in scatti.
    private List<OpenCvSharp.Rect> TrovaDaCanaleAlpha(Mat img)
    {
        // Split allocates one Mat per channel; all but alpha are freed at once.
        var canali = Cv2.Split(img);
        using var alpha = canali[3];
        foreach (var canale in canali)
        {
            if (!ReferenceEquals(canale, alpha)) canale.Dispose();
        }

        using var trasparenze = new Mat();
        // BinaryInv turns alpha 0..9 into 255 (transparent) and everything else into 0.
        Cv2.Threshold(alpha, trasparenze, 9, 255, ThresholdTypes.BinaryInv);

        // Alcune cornici hanno antialiasing sui bordi sottili. Una cornice vuota può
        // lasciare fuori bitmap solo l'area esterna, mai proteggerla come se fosse trasparente.
        Cv2.Rectangle(
            trasparenze,
            new OpenCvSharp.Rect(0, 0, trasparenze.Width, trasparenze.Height),
            new OpenCvSharp.Scalar(255),
            3,
            LineTypes.Link8);

        // FloodFill lavora da 0,0. Un bordo bianco di 1 px permette una connessione
        // unica da fuori anche se il ritaglio non tocca il margine della foto.
        using var maschera = new Mat();
        // The 1 px pad of 255 makes (0,0) transparent, so the fill starts in the region joined to
        // the outer edge.
        Cv2.CopyMakeBorder(
            trasparenze,
            maschera,
            1,
            1,
            1,
            1,
            BorderTypes.Constant,
            new OpenCvSharp.Scalar(255));
        // After the fill, only transparent regions fully enclosed by opaque pixels remain 255.
        Cv2.FloodFill(maschera, new OpenCvSharp.Point(0, 0), new OpenCvSharp.Scalar(0));

        // The region view removes the padding so coordinates match img.
        using var zoneTrasparenti = new Mat(maschera, new OpenCvSharp.Rect(1, 1, img.Width, img.Height));
        using var etichette = new Mat();
        using var statistiche = new Mat();
        using var centroidi = new Mat();
        // Label 0 is the background, which is why the loop starts at 1.
        int componenti = Cv2.ConnectedComponentsWithStats(
            zoneTrasparenti,
            etichette,
            statistiche,
            centroidi,
            PixelConnectivity.Connectivity8);

        // Minimum area is the larger of the constant and 1% of the image; 1200x1800 gives 21600
        // px.
        int areaMinimaAssoluta = Math.Max(TeleAnteprimaOgniMsMax, (img.Width * img.Height) / 100);
        var buchi = new List<(OpenCvSharp.Rect rect, int area)>();
        for (int componente = 1; componente < componenti; componente++)
        {
            // Stats columns 0 to 4 are left, top, width, height and area.
            int area = statistiche.At<int>(componente, 4);
            if (area < areaMinimaAssoluta) continue;

            buchi.Add((
                new OpenCvSharp.Rect(
                    statistiche.At<int>(componente, 0),
                    statistiche.At<int>(componente, 1),
                    statistiche.At<int>(componente, 2),
                    statistiche.At<int>(componente, 3)),
                area));
        }

        var fori = new List<OpenCvSharp.Rect>();
        if (buchi.Count > 0)
        {
            int areaMassima = buchi.Max(b => b.area);
            foreach (var (rect, area) in buchi)
            {
                // Integer math keeps holes at least 30% of the largest; a largest of 50000 sets
                // the bar at 15000.
                if (area >= areaMassima * 30 / 100)
                {
                    fori.Add(rect);
                }
            }
        }

        // Strisce: ordine alto→basso (verticale) o sinistra→destra (orizzontale).
        bool verticale = img.Height > img.Width;
        // Taller-than-wide frames sort by Y, others by X, so pose order follows reading order.
        fori.Sort((a, b) => verticale ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        return fori;
    }

    private OpenCvSharp.Rect CercaQuadrato(Mat img, int xS, int xE)
    {
        // Bounds start inverted so the first transparent pixel sets all four.
        int xMin = xE, xMax = xS, yMin = img.Height, yMax = 0;
        bool trovato = false;

        if (img.Channels() < 4)
        {
            // Nessun canale alpha: l'area libera è l'intera porzione xS..xE, non c'è cornice da cercare.
            return new OpenCvSharp.Rect(xS, 0, xE - xS, img.Height);
        }

        // Sampling every second pixel in both directions can miss the true edge by one pixel,
        // which the 2 px padding below covers.
        for (int y = 0; y < img.Height; y += 2)
                for (int x = xS; x < xE; x += 2)
            {
                // Item3 is the fourth channel, alpha in BGRA.
                if (img.At<Vec4b>(y, x).Item3 < 100) // Alpha < 100 = trasparente
                {
                    if (x < xMin) xMin = x; if (x > xMax) xMax = x;
                    if (y < yMin) yMin = y; if (y > yMax) yMax = y;
                    trovato = true;
                }
            }
        // Pads 2 px per side and clamps to the image; xMin 100 and xMax 300 give x 98, width 204.
        // With no hit the whole image is returned, not just the xS..xE slice.
        return trovato
            ? new OpenCvSharp.Rect(Math.Max(0, xMin-2), Math.Max(0, yMin-2), Math.Min(img.Width-Math.Max(0,xMin-2), xMax-xMin+4), Math.Min(img.Height-Math.Max(0,yMin-2), yMax-yMin+4))
            : new OpenCvSharp.Rect(0, 0, img.Width, img.Height);
    }

    private void AggiornaDimensioniSetupCornice(int larghezza, int altezza)
    {
        if (SetupCorniceGrid == null) return;

        // Longest side becomes 300; 1200x1800 scales by 1/6 to 200x300.
        double scale = 300.0 / Math.Max(larghezza, altezza);
        SetupCorniceGrid.Width  = Math.Round(larghezza * scale);
        SetupCorniceGrid.Height = Math.Round(altezza * scale);
    }


    private void MostraLimiteRaggiunto(string messaggio)
    {
        // The overlay reuses the main logo image.
        if (ImgLimiteLogo != null) ImgLimiteLogo.Source = ImgLogo.Source;
        if (TxtMessaggioLimiteOverlay != null) TxtMessaggioLimiteOverlay.Text = messaggio;
        OverlayLimite.Visibility = Visibility.Visible;
    }

    private void CloseLimitOverlay_Click(object sender, RoutedEventArgs e)
    {
        OverlayLimite.Visibility = Visibility.Collapsed;
    }

    private bool LimiteEffettiRaggiunto()
    {
        int limite = AppConfig.MaxEffettiPerFoto;
        // A limit of zero or less turns the check off.
        if (limite <= 0 || _session.EffettiApplicati < limite) return false;

        // A non-blank custom message wins over the default text.
        string messaggio = !string.IsNullOrWhiteSpace(AppConfig.MessaggioLimiteCustom)
            ? AppConfig.MessaggioLimiteCustom
            : QrGlyph(Strings.LimiteEffettiDefault);
        MostraLimiteRaggiunto(messaggio);
        return true;
    }

    private void BtnSaltaApplicaDopo_Click(object sender, RoutedEventArgs e)
    {
        // Clears the apply-later state and gallery source before returning to the result page.
        _session.IsApplicaDopo = false;
        _pathGalleriaSorgente = null;
        ResetApplicaDopo();
        MostraPagina(PageRisultato);
    }

    private static string ChiaveModello(string? modello)
    {
        // Null becomes the placeholder; names containing a known variant collapse to that variant,
        // others are used lowercased as the key.
        string nome = (modello ?? Strings.ModelloNonIndicato).ToLowerInvariant();
        if (nome.Contains(Strings.ModelloVariante1)) return Strings.ModelloVariante1;
        if (nome.Contains(Strings.ModelloVariante2)) return Strings.ModelloVariante2;
        if (!string.IsNullOrWhiteSpace(nome)) return nome;
        return Strings.ModelloPredefinito;
    }

    private static void CaricaStimeModello()
    {
        // Loaded once; later calls reuse the dictionary even if the file changes.
        if (_stimeModelloMs != null) return;
        _stimeModelloMs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(StimeModelloFile))
            {
                // A read or parse failure leaves the empty dictionary, so estimates fall back to
                // fixed values.
                var lette = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(StimeModelloFile));
                if (lette != null)
                    _stimeModelloMs = new Dictionary<string, double>(lette, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) { AppLogger.Silent(Strings.LogCaricaStimeModello, ex); }
    }

    private static int StimaSecondiModello(string? modello)
    {
        CaricaStimeModello();
        // A stored estimate counts only above 1 s; 23400 ms rounds to 23 and is clamped between 5
        // and the constant.
        if (_stimeModelloMs.TryGetValue(ChiaveModello(modello), out double stimaMs) && stimaMs > 1000)
            return Math.Clamp((int)Math.Round(stimaMs / 1000), 5, ChiusuraCameraDifferitaSec);

        // Fixed fallbacks in seconds when nothing usable is stored.
        string nome = (modello ?? Strings.ModelloNonIndicato).ToLowerInvariant();
        if (nome.Contains(Strings.ModelloVariante1)) return 28;
        if (nome.Contains(Strings.ModelloVariante2)) return 19;
        return 20;
    }

    private static void RegistraDurataModello(string? modello, long durataMs)
    {
        // Clamped to 5–45 s so one outlier cannot skew the average.
        double misura = Math.Clamp(durataMs, 5000L, 45000L);
        CaricaStimeModello();
        string chiave = ChiaveModello(modello);
        // The first measurement seeds the average with itself.
        double precedente = _stimeModelloMs.TryGetValue(chiave, out double attuale) && attuale > 0 ? attuale : misura;
        // Moving average with weight 0.25 on the new value; previous 20000 and measure 28000 give
        // 22000.
        _stimeModelloMs[chiave] = precedente * 0.75 + misura * 0.25;
        try
        {
            // The whole dictionary is rewritten on every call.
            File.WriteAllText(StimeModelloFile, System.Text.Json.JsonSerializer.Serialize(_stimeModelloMs));
        }
        catch (Exception ex) { AppLogger.Silent(Strings.LogSalvaStimeModello, ex); }
    }

    private static void CompositaConAlphaCanali(Mat finale, Mat cornice)
    {
        // Resizing writes back into cornice, so the caller's Mat is changed.
        if (finale.Size() != cornice.Size())
        {
            using var ridimensionata = new Mat();
            Cv2.Resize(cornice, ridimensionata, finale.Size(), 0, 0, InterpolationFlags.Lanczos4);
            ridimensionata.CopyTo(cornice);
        }
        var canali = Cv2.Split(cornice);
        try
        {
            using var colore = new Mat();
            Cv2.Merge(new[] { canali[0], canali[1], canali[2] }, colore);
            using var pesoCornice = new Mat();
            // Frame weight is alpha and photo weight 255 − alpha; alpha 200 gives 200 to the frame
            // and 55 to the photo.
            canali[3].ConvertTo(pesoCornice, MatType.CV_32FC1, 1, 0);
            using var pesoFoto = new Mat();
            canali[3].ConvertTo(pesoFoto, MatType.CV_32FC1, -1, 255);
            using var risultato = new Mat();
            Cv2.BlendLinear(colore, finale, pesoCornice, pesoFoto, risultato);
            risultato.CopyTo(finale);
        }
        finally
        {
            // Split channels are freed even when blending throws.
            foreach (var canale in canali) canale.Dispose();
        }
    }

    private void NascondiBottoniRiusaSfondo()
    {
        // Buttons 1 to 6 are found by name; any that are missing are skipped.
        for (int i = 1; i <= 6; i++)
        {
            if (FindName($"{Strings.PrefissoBtnRiusaSfondo}{i}") is Button btn)
                btn.Visibility = Visibility.Collapsed;
        }
    }

    private void AggiornaBottoniRiusaSfondo()
    {
        // Reuse needs AI enabled, background-change mode, a single shot and no AI job running.
        bool abilitati = !_aiDisabilitatoSessione
            && _session.ModoAttuale == Photobooth.Services.SessionState.Modalita.CambioSfondo
            && !_session.IsStripMode
            && !ElaborazioneAiInCorso();
        for (int i = 0; i < 6; i++)
        {
            // Slot i maps to button i+1, so SfondiPercorso must hold at least six entries; a path
            // whose file is gone hides its button.
            bool presente = !string.IsNullOrEmpty(_session.SfondiPercorso[i]) && File.Exists(_session.SfondiPercorso[i]);
            if (FindName($"{Strings.PrefissoBtnRiusaSfondo}{i + 1}") is Button btn)
                btn.Visibility = abilitati && presente ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
