using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Photobooth.Services;

namespace Photobooth;

// Effetti AI e cambio sfondo: l'elaborazione, il suo avanzamento, il risultato.
public partial class MainWindow
{
    private BitmapSource? _fotoCaricataOlografica;

    /// <summary>L'immagine AI appena arrivata, mostrata subito al posto della foto in attesa.</summary>
    private BitmapSource? FotoCaricataOlografica
    {
        get => _fotoCaricataOlografica;
        set
        {
            _fotoCaricataOlografica = value;
            if (value != null && ImgFinale != null) ImgFinale.Source = value;
        }
    }

    /// <summary>
    /// Applica l'effetto scelto (_session.PromptScelto) alla foto: interfaccia bloccata e attesa
    /// sopra l'originale, poi il risultato incorniciato sulla pagina del risultato. Vero solo se il
    /// finale e' stato salvato.
    /// </summary>
    private async Task<bool> ApplicaEffettoAiAsync(Mat foto, string nomeBase)
    {
        if (foto.Empty()) return false;
        AppLogger.Info($"[EFFETTO] slot {_session.PromptScelto} su {foto.Width}x{foto.Height} ({nomeBase})");
        BloccaInterfacciaIA(true);
        bool riuscito = false;
        try
        {
            riuscito = await EseguiTrasformaSlot(_session.PromptScelto, nomeBase);
        }
        finally
        {
            BloccaInterfacciaIA(false);
            if (riuscito)
            {
                MostraRisultatoFinale();
                // Il video di trasformazione della foto precedente non vale per il nuovo finale.
                AzzeraStatoVideo();
                RipristinaVideoEsistente();
                if (!string.IsNullOrEmpty(_ultimoVideoLocale)) MostraVideoTrasformazioneDopoFinale();
                AggiornaPulsanteCreaVideo();
            }
            else
            {
                NascondiElaborazioneAI();
            }
        }
        return riuscito;
    }

    /// <summary>
    /// L'attesa AI sopra l'originale, solo se non e' gia' in corso: il cambio sfondo dal risultato
    /// (AIBackground) la avvia prima di chiamare il worker, quello dallo scatto no.
    /// </summary>
    private Visibility MostraOverlayAI()
    {
        if (OverlyAiProcessing.Visibility != Visibility.Visible) AvviaAttesaAISuOriginale();
        return OverlyAiProcessing.Visibility;
    }

    /// <summary>Nasconde l'attesa AI; si puo' chiamare da qualunque thread.</summary>
    private void NascondiOverlayAI() => Dispatcher.Invoke(NascondiElaborazioneAI);

    /// <summary>Fine dell'elaborazione di uno scatto: il risultato prende il posto dell'attesa.</summary>
    private void ConcludiElaborazioneFoto() => Dispatcher.Invoke(MostraRisultatoFinale);

    /// <summary>Avanzamento da zero e tasto annulla, appena la richiesta al worker parte.</summary>
    private void AvviaProgressoAI()
    {
        AggiornaAvanzamentoAI(0, "", Loc("ai_progress_start"));
        MostraBtnAnnullaAI();
    }

    /// <summary>
    /// Avanzamento della rimozione dello sfondo mentre si attende il worker: cresce col tempo stimato
    /// e si ferma al 90%, il resto e' per la composizione.
    /// </summary>
    private async Task AnimaProgressoRimozioneSfondoAsync(Stopwatch cronometro, CancellationToken ct)
    {
        double stimaSec = StimaSecondiModello("BgRemove_SAM2");
        while (!ct.IsCancellationRequested)
        {
            double percentuale = Math.Min(90d, cronometro.Elapsed.TotalSeconds / stimaSec * 90d);
            AggiornaAvanzamentoAI(percentuale, "", Loc("ai_progress_background"));
            await Task.Delay(500, ct);
        }
    }

    /// <summary>Una riga per ogni elaborazione AI (motore, effetto, esito, durata, provider) nel file di telemetria.</summary>
    private static void RegistraTelemetriaAI(string motore, string effetto, bool riuscito, int durataMs, string? provider)
    {
        string riga = string.Join(";", DateTime.Now.ToString("s"), motore, effetto, riuscito ? "ok" : "ko", durataMs, provider ?? "");
        AppLogger.Info("[TELEMETRIA AI] " + riga);
        try { File.AppendAllText(AppPaths.Combine("telemetria_ai.csv"), riga + Environment.NewLine); }
        catch (Exception ex) { AppLogger.Silent("Telemetria AI", ex); }
    }

    /// <summary>I byte del risultato del worker: dentro un data URI o da scaricare dal suo indirizzo.</summary>
    private static async Task<byte[]> ScaricaRisultatoAIAsync(string risultato, string etichetta)
    {
        if (risultato.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int virgola = risultato.IndexOf(',');
            if (virgola < 0) throw new FormatException("Risultato AI senza dati: " + etichetta);
            return Convert.FromBase64String(risultato[(virgola + 1)..]);
        }
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return await _http.GetByteArrayAsync(risultato, cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// La persona ritagliata (con trasparenza) stesa sullo sfondo: prima portata alle proporzioni
    /// dello sfondo, cosi' non si deforma.
    /// </summary>
    private static void FondiConAlpha(Mat sfondo, Mat ritaglio)
    {
        using var adattato = CameraService.CropToAspectRatio(ritaglio, (double)sfondo.Width / sfondo.Height);
        using var persona = adattato.Clone();
        CompositaConAlphaCanali(sfondo, persona);
    }

    /// <summary>I fori rimasti vuoti (dal secondo in poi) si vedono con un contorno sottile.</summary>
    private static void DisegnaGuideFori(Mat tela, List<OpenCvSharp.Rect> fori)
    {
        int spessore = Math.Max(2, tela.Width / 600);
        for (int i = 1; i < fori.Count; i++)
            Cv2.Rectangle(tela, fori[i], new Scalar(200, 200, 200), spessore, LineTypes.AntiAlias);
    }

    /// <summary>
    /// Senza risultato AI lo scatto resta quello vero: lo scatto (o l'originale su disco) nella
    /// cornice diventa il finale.
    /// </summary>
    private async Task SalvaFotoOriginaleAsync(string timestamp, Mat? scatto)
    {
        string? originale = _session.PathOriginale;
        if (scatto == null && (string.IsNullOrEmpty(originale) || !File.Exists(originale))) return;
        string cartella = _session.CartellaOut;
        string destinazione = Path.GetFullPath(Path.Combine(cartella, $"{timestamp}_finale.jpg"));
        await Task.Run(() =>
        {
            using var foto = scatto?.Clone() ?? new Mat(originale!, ImreadModes.Color);
            using var tela = new Mat(_session.DimCornice, MatType.CV_8UC3, Scalar.All(0));
            var foro = _session.Holes.Count > 0 ? _session.Holes[0] : new OpenCvSharp.Rect(0, 0, tela.Width, tela.Height);
            using (var adattata = CameraService.CropToAspectRatio(foto, (double)foro.Width / foro.Height))
            using (var zona = new Mat(tela, foro))
                Cv2.Resize(adattata, zona, foro.Size, 0, 0, InterpolationFlags.Lanczos4);
            ApplicaCorniceOverlay(tela, null);
            tela.SaveImage(destinazione, new ImageEncodingParam(ImwriteFlags.JpegQuality, 92));
        });
        _session.PathFinale = destinazione;
        AppLogger.Info("Scatto salvato senza effetto: " + Path.GetFileName(destinazione));
    }

    /// <summary>
    /// Il cambio sfondo sull'originale con lo sfondo scelto; vero solo se ne e' uscito il composito
    /// (la foto vera salvata al suo posto non conta).
    /// </summary>
    private async Task<bool> SostituisciSfondoAi(string prompt)
    {
        string nome = Path.GetFileNameWithoutExtension(_session.PathOriginale) ?? "";
        AppLogger.Info($"[SFONDO] {prompt} su {nome}, sfondo {_session.SfondoScelto + 1}");
        using var originale = new Mat(_session.PathOriginale!, ImreadModes.Color);
        bool? riuscito = await CambiaSfondoPagatoAsync(nome, originale);
        // Senza credito il worker non e' partito: via l'attesa, il risultato resta com'era.
        if (riuscito == null) NascondiOverlayAI();
        return riuscito == true;
    }

    /// <summary>
    /// Il cambio sfondo si paga come l'effetto: il credito (o la prova) si scala prima di chiamare
    /// il worker e torna come credito pendente se il composito non esce. Null se il credito non
    /// basta (il worker non si chiama), altrimenti vero se il composito e' salvato.
    /// </summary>
    private async Task<bool?> CambiaSfondoPagatoAsync(string timestamp, Mat scatto)
    {
        string tipo = apa.bgt.hO();
        if (!_isTrial && _creditiTotali < 0) await AggiornaCreditiAsync();
        if (!await ScalaCreditoAsync(tipo))
        {
            if (_isTrial && string.IsNullOrEmpty(_chiaveLicenza)) MostraTrialEsaurito();
            return null;
        }
        // Solo il composito riuscito lo rimette a vero; le vie di ripiego salvano la foto vera.
        _candidataUsata = false;
        await ApplicaSfondoAIAsync(timestamp, scatto);
        if (!_candidataUsata && AIProcessor.UltimoErrorCode != apa.bgt.HI())
            ImpostaCreditoPendente(true, tipo);
        return _candidataUsata;
    }

    /// <summary>Scrive l'immagine come finale incorniciato, ma solo se lo scatto non ha gia' un finale su disco.</summary>
    private async Task SalvaImmagineFinale(Mat immagine, string nomeBase)
    {
        if (!string.IsNullOrEmpty(_session.PathFinale) && File.Exists(_session.PathFinale)) return;
        await SalvaFotoOriginaleAsync(nomeBase, immagine);
    }

    /// <summary>Conta un effetto applicato (per evento e per foto) e salva il contatore dell'evento.</summary>
    private void RegistraEffetto(bool riuscito, string effetto)
    {
        if (!riuscito) return;
        _effettiEvento.TryGetValue(effetto, out int conteggio);
        _effettiEvento[effetto] = conteggio + 1;
        try { ScriviFileAtomico(EffettiEventoFile, JsonSerializer.Serialize(_effettiEvento)); }
        catch (Exception ex) { AppLogger.Silent("Contatore effetti", ex); }
        _session.EffettiApplicati++;
    }

    /// <summary>Scatto o elaborazione AI in corso: un nuovo comando aspetta.</summary>
    private bool IsBusy() => _session.IsCapturing || _aiInCorso;

    /// <summary>Prova senza effetti AI rimasti: l'avviso della prova finita.</summary>
    private void MostraTrialEsaurito()
    {
        AppLogger.Info("Prova: effetti AI esauriti");
        OverlayTrialScaduto.Visibility = Visibility.Visible;
    }

    /// <summary>Fotogrammi ricevuti finora dalla fotocamera attiva.</summary>
    private long ContaFrameCamera() => _useWinRtCamera ? _camWinRt.FrameTotali : _cam.FrameTotali;

    // ── Servizi di rete dell'elaborazione ──

    /// <summary>Il primo indirizzo IPv4 di una scheda di rete attiva; vuoto se non ce n'e'.</summary>
    private static string GetLocalIP()
    {
        foreach (var scheda in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (scheda.OperationalStatus != OperationalStatus.Up || scheda.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var indirizzo in scheda.GetIPProperties().UnicastAddresses)
                if (indirizzo.Address.AddressFamily == AddressFamily.InterNetwork) return indirizzo.Address.ToString();
        }
        return "";
    }

    /// <summary>La versione del file eseguibile installato, quella dell'assembly se non si legge.</summary>
    private static string GetInstallerVersion()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe != null && FileVersionInfo.GetVersionInfo(exe).FileVersion is { Length: > 0 } versione) return versione;
        }
        catch (Exception ex) { AppLogger.Silent("Versione installata", ex); }
        return AppVersion;
    }

    /// <summary>Il luogo registrato per la licenza, se la risposta del server lo riporta, va nel log.</summary>
    private static void AggiornaUbicazioneDaRisposta(Dictionary<string, JsonElement> risposta)
    {
        if (risposta.TryGetValue("ubicazione", out var u) && u.ValueKind == JsonValueKind.String)
            AppLogger.Info("Licenza: ubicazione " + u.GetString());
    }

    /// <summary>L'ora della sessione secondo il server, se la risposta la riporta, va nel log.</summary>
    private static void AggiornaTimestampSessione(Dictionary<string, JsonElement> risposta)
    {
        if (risposta.TryGetValue("timestamp", out var t) && t.ValueKind == JsonValueKind.String)
            AppLogger.Info("Licenza: ora della sessione sul server " + t.GetString());
    }

    /// <summary>La rete dell'evento indicata dal server diventa l'impostazione salvata.</summary>
    private static void ApplicaInNetworkImpostazione(string valore)
    {
        AppConfig.InNetwork = valore;
        AppLogger.Info("Rete evento dal server: " + valore);
    }

    /// <summary>L'identificativo di questa macchina per i servizi in cloud.</summary>
    private static Task<string> OttieniIdDispositivoAsync() => Task.Run(CalcolaMachineID);

    private static Dictionary<string, string> CreaPayloadPro(string cartella, string codice, string idDispositivo) => new()
    {
        ["cartella"] = cartella,
        ["codice"] = codice,
        ["dispositivo"] = idDispositivo
    };

    /// <summary>Invia i dati (form) all'indirizzo, entro il tempo dato; un errore e' solo registrato.</summary>
    private static async Task InviaCloudAsync(string indirizzo, Dictionary<string, string> dati, int secondi)
    {
        if (string.IsNullOrEmpty(indirizzo)) { AppLogger.Warn("Invio cloud senza indirizzo"); return; }
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(secondi));
            using var contenuto = new FormUrlEncodedContent(dati);
            using var risposta = await _uploadHttp.PostAsync(indirizzo, contenuto, cts.Token);
            if (!risposta.IsSuccessStatusCode) AppLogger.Warn($"Invio cloud: stato {(int)risposta.StatusCode}");
        }
        catch (Exception ex) { AppLogger.Warn("Invio cloud non riuscito: " + ex.Message); }
    }
}
