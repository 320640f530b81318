/*
 * Sends AI jobs to a remote worker over HTTP and turns the worker's JSON replies into plain
 * results. The jobs are image transformation, background removal, video, certificate texts,
 * certificate context and frame generation or checks. Each public method builds a dictionary
 * payload that carries the license key and machine id, posts it, and returns null on most failures
 * instead of throwing. Image, removal and frame jobs go through PostAiStart, which either takes an
 * inline result or hands a queued job id to AttendiRisultato for polling; video runs its own
 * start-and-poll loop. Diagnostic state lives in static properties shared by every call and
 * overwritten by each, so it should be read right after the call it concerns.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace Photobooth;

/// <summary>
/// Singleton client with no per-instance state: everything it keeps between calls is static, so
/// several concurrent calls write the same diagnostic properties.
/// </summary>
public sealed class AIProcessor
{
    /// <summary>
    /// Single entry point; the private constructor below keeps other code from creating instances.
    /// </summary>
    public static readonly AIProcessor Instance = new();
    /// <summary>
    /// One HttpClient reused for every worker request and polling GET, so all calls share its
    /// default timeout; that timeout surfaces as an OperationCanceledException while the caller's
    /// token is not cancelled.
    /// </summary>
    private static readonly HttpClient client = new();
    private AIProcessor() { }

    /// <summary>Callback invio misurato (KB inviati, secondi di upload)
    /// — usato per Debug>Invio. Caller subscribe prima dell'avvio.</summary>
    public static event Action<double, double>? InvioMisurato;

    /// <summary>Esito diagnostico dell'ultima chiamata al worker (solo memoria,
    /// non persistito).</summary>
    public static string? UltimoErrorCode { get; private set; }
    /// <summary>
    /// Set by RegistraErrore from the worker's "message" field and cleared by AzzeraErrore on a
    /// successful start.
    /// </summary>
    public static string? UltimoErrorMessage { get; private set; }

    /// <summary>Provider riportato dall'ultimo risultato completato.
    /// "provider dev agent" se la risposta non lo include.</summary>
    public static string? UltimoProviderEffettivo { get; private set; }

    /// <summary>JSON dell'ultima risposta di avvio. Null se nessun avvio
    /// o se l'avvio è fallito.</summary>
    public static System.Text.Json.JsonElement? UltimaRispostaAvvio { get; private set; }

    /// <summary>
    /// Called only after a successful HTTP status, so a stale error from an earlier call does not
    /// show up next to a good result.
    /// </summary>
    private static void AzzeraErrore()
    {
        UltimoErrorCode = null;
        UltimoErrorMessage = null;
    }

    /// <summary>
    /// Reads "error" and "message" from a worker error body into the static error properties; the
    /// synthetic JSON strings elsewhere in this class reuse it to record timeouts and network
    /// errors.
    /// </summary>
    private static void RegistraErrore(string json)
    {
        // Any parse failure is swallowed, and that includes a body that is not JSON, a root that
        // is not an object, or a non-string field. Because the assignments come after parsing, a
        // body that cannot be parsed leaves the previous code and message in place.
        try
        {
            var root = System.Text.Json.JsonSerializer
                .Deserialize<System.Text.Json.JsonElement>(json);
            UltimoErrorCode = root.TryGetProperty("error", out var ce)
                ? ce.GetString() : null;
            UltimoErrorMessage = root.TryGetProperty("message", out var cm)
                ? cm.GetString() : null;
        }
        catch { /* risposta non-JSON: niente codice */ }
    }

    /// <summary>
    /// Request body that records how long it took to be written to the transport stream;
    /// PostAiStart reads Invio after SendAsync to report upload speed.
    /// </summary>
    private sealed class ByteArrayContentMisurato : ByteArrayContent
    {
        /// <summary>
        /// Stays zero if the body was never serialized, for example when sending failed before the
        /// upload started.
        /// </summary>
        public TimeSpan Invio { get; private set; }

        public ByteArrayContentMisurato(byte[] content) : base(content)
        {
            // The worker receives the raw UTF-8 JSON bytes, so the media type is set here rather
            // than through JsonContent.
            Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }

        /// <summary>
        /// Called by HttpClient while it sends the request, so the measured span is the upload
        /// itself and excludes waiting for the response.
        /// </summary>
        protected override async Task SerializeToStreamAsync(
            Stream stream, System.Net.TransportContext? context)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await base.SerializeToStreamAsync(stream, context).ConfigureAwait(false);
            // Flushing before the stopwatch is read makes buffered bytes count toward the upload
            // time.
            await stream.FlushAsync().ConfigureAwait(false);
            Invio = sw.Elapsed;
        }
    }

    /// <summary>Foto pesante (oltre ~900 KB): la ridimensiona a 1920px lato
    /// lungo e la riencoda in JPEG. Tiene l'originale se non conviene o in
    /// caso di errore.</summary>
    private static byte[] OttimizzaFoto(string path)
    {
        // The whole file is read even when it will be re-encoded; the original bytes are the
        // fallback for every path below.
        var bytes = File.ReadAllBytes(path);
        const long SoglaSopra = 900 * 1024;       // ~900 KB
        const int LatoMax = 1920;                 // 1920px lato lungo (qualità buona per AI)
        // Files up to 900 KB (921600 bytes) are sent unchanged.
        if (bytes.Length <= SoglaSopra) return bytes;
        try
        {
            using var img = OpenCvSharp.Cv2.ImRead(path, OpenCvSharp.ImreadModes.Color);
            // ImRead yields an empty Mat for unreadable or non-image files; the original bytes are
            // sent then.
            if (img.Empty()) return bytes;

            // Scale is capped at 1.0 so small images are never enlarged; for example 4000x3000
            // gives 1920/4000 = 0.48 and resizes to 1920x1440.
            double scala = Math.Min(1.0, (double)LatoMax / Math.Max(img.Width, img.Height));
            if (scala < 1.0)
                OpenCvSharp.Cv2.Resize(img, img, new OpenCvSharp.Size(
                    (int)Math.Round(img.Width * scala),
                    (int)Math.Round(img.Height * scala)),
                    interpolation: OpenCvSharp.InterpolationFlags.Area);

            // Re-encoding happens even without a resize, because a heavy file that is already
            // small in pixels can still shrink as a quality-92 JPEG.
            OpenCvSharp.Cv2.ImEncode(".jpg", img, out var jpg,
                new[] { new OpenCvSharp.ImageEncodingParam(
                    OpenCvSharp.ImwriteFlags.JpegQuality, 92) });
            // The re-encoded JPEG is used only when it is actually smaller than the file on disk.
            return jpg.Length < bytes.Length ? jpg : bytes;
        }
        catch { return bytes; }
    }

    /// <summary>
    /// Richiede la generazione del VIDEO all'AI tramite worker e restituisce l'URL del video pronto (null se fallisce o scade).
    /// </summary>
    public async Task<string?> CreaVideoAi(string fotoJpg, string fotoVera, PromptSyncService.PromptItem eff,
                                                 IProgress<int>? avanzamento, CancellationToken ct)
    {
        // Effect defaults apply when the effect leaves them unset: 6 seconds when VideoSecondi is
        // zero or negative, and "720p" when the resolution is empty.
        var payload = new Dictionary<string, object?>
        {
            ["license_key"] = AppConfig.LicenzaKey,
            ["machine_id"] = AppConfig.MachineId,
            ["effect_name"] = eff.Nome,
            ["modello"] = eff.VideoMotore,
            ["prompt"] = eff.VideoPrompt,
            ["durata_secondi"] = eff.VideoSecondi > 0 ? eff.VideoSecondi : 6,
            ["risoluzione"] = string.IsNullOrEmpty(eff.VideoRisoluzione) ? "720p" : eff.VideoRisoluzione,
            ["image_b64"] = Convert.ToBase64String(OttimizzaFoto(fotoJpg))
        };
        // The second photo is attached only when the effect asks for it and the file really
        // exists, so a missing path silently drops the field.
        if (eff.VideoDaFotoVera && !string.IsNullOrEmpty(fotoVera) && File.Exists(fotoVera))
        {
            payload["foto_vera_b64"] = Convert.ToBase64String(OttimizzaFoto(fotoVera));
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, AppConfig.WorkerUrl + "/ai/start");
        // Unlike PostAiStart there is no license/trial check, no upload measurement and no content
        // type set here.
        req.Content = new ByteArrayContent(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload));

        // Exceptions from this start request are not caught in this method and reach the caller;
        // only the polling loop below swallows errors.
        using var r = await client.SendAsync(req, ct).ConfigureAwait(false);

        var js = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Photobooth.Services.AppLogger.Info($"[VIDEO] POST /ai/start -> {(int)r.StatusCode} {js[..Math.Min(200, js.Length)]}");
        // A failed start records the worker's error; a successful start does not clear earlier
        // error values.
        if (!r.IsSuccessStatusCode)
        {
            RegistraErrore(js);
            return null;
        }

        // A start reply without a job id ends the call with null; no inline "done" result is
        // handled for video, unlike PostAiStart.
        var je = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(js);
        string? jobId = je.TryGetProperty("job_id", out var jd) ? jd.GetString() : null;
        if (string.IsNullOrEmpty(jobId)) return null;

        // The poll URL carries the license key and job id as escaped query parameters and is built
        // once for the whole loop.
        var playUrl = $"{AppConfig.WorkerUrl}/video/get?license_key={Uri.EscapeDataString(AppConfig.LicenzaKey)}&job_id={Uri.EscapeDataString(jobId)}";

        // Polling diretto: /video/get ogni 4 s fino a 5 min.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // With a 4 s delay before each poll, the 5-minute window allows about 75 polls; the first
        // poll happens only after the first delay.
        while (sw.Elapsed < TimeSpan.FromMinutes(5))
        {
            // A cancelled token makes the delay throw, which ends the method with
            // OperationCanceledException instead of null.
            await Task.Delay(4000, ct).ConfigureAwait(false);
            // ~95% su 60 s: barra realistica sulla durata reale
            avanzamento?.Report((int)Math.Min(95, sw.Elapsed.TotalSeconds / 60.0 * 95));
            // Network or parse errors on a single poll are logged and the loop keeps going until
            // the 5-minute limit.
            try
            {
                var playR = await client.GetStringAsync(playUrl, ct).ConfigureAwait(false);
                var je2 = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(playR);
                // A missing or null "status" counts as still running.
                var st2 = je2.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                // On "done" the URL comes from "url_video_fonte"; if that field is missing the
                // method returns null even though the job finished.
                if (st2 == "done")
                    return je2.TryGetProperty("url_video_fonte", out var uq) ? uq.GetString() : null;
                if (st2 == "failed")
                {
                    Photobooth.Services.AppLogger.Warn("[VIDEO] failed: " + playR[..Math.Min(200, playR.Length)]);
                    return null;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The cancellation catch just above rethrows, so only non-cancellation errors get
                // here.
                Photobooth.Services.AppLogger.Silent("AiProcessor.CreaVideoAi.Polling", ex);
            }
        }
        // Reached only when the time window runs out without "done" or "failed".
        Photobooth.Services.AppLogger.Warn("[VIDEO] polling 5 min, nessuna risposta");
        return null;
    }


    /// <summary>Trasforma l'immagine con AI tramite worker (/ai/start-image).</summary>
    public async Task<string?> TrasformaImmagine(string base64Image, string prompt, string aspectRatio, string modelPath, CancellationToken ct = default, string provider = "", string effetto = "", IReadOnlyList<string>? extraB64 = null, string? resolution = null, (int, int)? imageSize = null, string? quality = null)
    {
        // Whitespace-only input is rejected before any license check or request.
        if (string.IsNullOrWhiteSpace(base64Image)) { Photobooth.Services.AppLogger.Warn("[AI-DEBUG] Input vuoto"); return null; }
        Photobooth.Services.AppLogger.Info($"[AI-DEBUG] Invocazione AI: model={modelPath} provider={provider} effetto={effetto} aspect={aspectRatio} size={(imageSize.HasValue ? $"{imageSize.Value.Item1}x{imageSize.Value.Item2}" : "default")} input={base64Image.Length} chars | {extraB64?.Count ?? 0} carte tema");
        // Empty provider and effect name are sent as JSON null rather than empty strings.
        var payload = new Dictionary<string, object?>
        {
            ["license_key"] = AppConfig.LicenzaKey,
            ["machine_id"] = AppConfig.MachineId,
            ["image_b64"] = base64Image,
            ["modello"] = modelPath,
            ["provider"] = string.IsNullOrEmpty(provider) ? null : provider,
            ["effect_name"] = string.IsNullOrEmpty(effetto) ? null : effetto,
            ["prompt"] = prompt,
            ["aspect"] = aspectRatio,
            ["output"] = "image"
        };
        // Carte tema come reference: solo se presenti.
        if (extraB64 != null && extraB64.Count > 0)
            payload["extra_b64"] = extraB64;
        // Optional fields (resolution, quality, pixel size) are added only when given, so the
        // worker can tell an unset value from an empty one.
        if (!string.IsNullOrEmpty(resolution))
            payload["resolution"] = resolution;
        // Qualità di generazione.
        if (!string.IsNullOrEmpty(quality))
            payload["quality"] = quality;
        // Pixel dell'output.
        if (imageSize.HasValue)
            payload["image_size"] = new Dictionary<string, object?>
            {
                ["width"] = imageSize.Value.Item1,
                ["height"] = imageSize.Value.Item2
            };

        // Uses the image start endpoint; PostAiStart takes care of licensing, upload timing and
        // polling.
        return await PostAiStart(payload, ct, "/ai/start-image").ConfigureAwait(false);
    }

    /// <summary>Rimuove lo sfondo di un'immagine tramite worker
    /// (/ai/start-image). Ritorna il risultato o null se fallisce.</summary>
    public async Task<string?> RimuoviSfondo(string base64Image, CancellationToken ct = default)
    {
        // Empty input returns null without touching the error properties.
        if (string.IsNullOrWhiteSpace(base64Image))
        {
            Photobooth.Services.AppLogger.Warn("[RIMUOVI-SFONDO] input vuoto");
            return null;
        }
        Photobooth.Services.AppLogger.Info($"[RIMUOVI-SFONDO] avvio, input chars={base64Image.Length}");
        // Background removal reuses the image start endpoint; the fixed effect name and the
        // "removal" output tell it apart from a normal transformation.
        var payload = new Dictionary<string, object?>
        {
            ["license_key"] = AppConfig.LicenzaKey,
            ["machine_id"] = AppConfig.MachineId,
            ["image_b64"] = base64Image,
            ["effect_name"] = "BgRemove_SAM2",
            ["output"] = "removal"
        };
        return await PostAiStart(payload, ct, "/ai/start-image");
    }

    /// <summary>Aspetta in polling il risultato di un job finché è pronto,
    /// fallisce o l'utente annulla.</summary>
    private async Task<string?> AttendiRisultato(string jobId, CancellationToken ct)
    {
        // Counts polls; it picks the backoff delay and numbers the log lines.
        int attempt = 0;
        // The output URL is built once with the escaped license key and job id.
        var leggiUrl = $"{AppConfig.WorkerUrl}/ai/output_get?license_key={Uri.EscapeDataString(AppConfig.LicenzaKey)}&job_id={Uri.EscapeDataString(jobId)}";
        // The loop has no time limit: it ends only on "done", "failed", an auth status, or
        // cancellation.
        while (!ct.IsCancellationRequested)
        {
            // Backoff progressivo; attesa cancellabile — durante la spinner
            // 'Generazione' l'utente può uscire con Indietro.
            int delay = attempt switch
            {
                0 => 500,
                1 => 1000,
                2 => 1500,
                _ => 2000
            };
            // This delay sits outside the try below, so cancelling during the wait throws out of
            // this method to PostAiStart's catch for user cancellation.
            await Task.Delay(delay, ct).ConfigureAwait(false);
            // Backoff: polls come about 0.5, 1.0 and 1.5 s apart, then every 2 s; after the third
            // poll roughly 3 s of waiting have passed, not counting request time.
            attempt++;
            try
            {
                using var getRes = await client.GetAsync(leggiUrl, ct).ConfigureAwait(false);
                // The body is read whatever the status, so error responses can also be parsed.
                var json = await getRes.Content.ReadAsStringAsync().ConfigureAwait(false);

                // 401/403/404 = AUTH FALLITA (licenza scaduta/invalida),
                // non "variante in preparazione".
                int statusCode = (int)getRes.StatusCode;
                // These statuses end polling at once and are not retried like a job that is still
                // preparing.
                if (statusCode == 401 || statusCode == 403 || statusCode == 404)
                {
                    RegistraErrore(json);
                    Photobooth.Services.AppLogger.Error($"[AI-DEBUG] auth fallita: {statusCode} {json[..Math.Min(120, json.Length)]}");
                    return null;
                }
                // If the body is not JSON this throws and the general catch below logs it and
                // keeps polling.
                var root = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
                // A missing or null status becomes "?", which is neither "done" nor "failed", so
                // polling continues.
                string status = root.TryGetProperty("status", out var s) ? s.GetString() ?? "?" : "?";
                // Only the first 120 characters go to the log, and an empty body is shown as
                // "(empty)".
                string jsonStr = json.Length>0?json.Substring(0, Math.Min(120, json.Length)):"(empty)";
                Photobooth.Services.AppLogger.Info($"[AI-DEBUG] #{attempt} (attesa {delay} ms): {status} | {jsonStr}");

                if (status == "done")
                    return EstraiRisultato(root, "poll");
                // A failed job's body is parsed for error code and message before they are logged.
                if (status == "failed")
                {
                    RegistraErrore(json);
                    Photobooth.Services.AppLogger.Error($"[AI-DEBUG] FAILED: {UltimoErrorCode} - {UltimoErrorMessage}");
                    return null;
                }
                // job non ancora pronto, aspetta
            }
            catch (OperationCanceledException) { Photobooth.Services.AppLogger.Warn("[AI-DEBUG] CANCELLED"); return null; }
            catch (Exception ex) { Photobooth.Services.AppLogger.Warn($"[AI-DEBUG] #{attempt} err: {ex.Message}"); }
        }
        // Reached when the token is cancelled between iterations without an exception being
        // thrown.
        Photobooth.Services.AppLogger.Warn(
            "[AI-DEBUG] polling cancellato dall'utente");
        return null;
    }

    /// <summary>Estrae il risultato di un job completato e aggiorna il
    /// provider effettivo.</summary>
    private static string? EstraiRisultato(System.Text.Json.JsonElement root, string fonte)
    {
        // The result is whatever string the worker put in "result", possibly a data URI; null if
        // the field is missing.
        string? risultato = root.TryGetProperty("result", out var res) ? res.GetString() : null;
        // Falls back to the fixed label both when "provider" is missing and when it is JSON null.
        UltimoProviderEffettivo = root.TryGetProperty("provider", out var pe)
            ? pe.GetString() ?? "provider dev agent"
            : "provider dev agent";
        // Data URIs are logged as their length only, so image payloads do not flood the log.
        string? mostra = risultato?.StartsWith("data:") == true
            ? $"<data {risultato.Length} car.>"
            : risultato;
        Photobooth.Services.AppLogger.Info($"[AI-DONE] {fonte} provider={UltimoProviderEffettivo} {mostra}");
        return risultato;
    }

    /// <summary>A.4 — Genera i testi del certificato dalla foto tramite worker.</summary>
    public async Task<Dictionary<string, string>?> ScriviTesti(
        string base64Jpeg,
        Photobooth.Services.Certificato cert,
        string lingua,
        IReadOnlyList<string> titoliRecenti,
        CancellationToken ct = default)
    {
        // The same license/trial check as PostAiStart; without a key or trial nothing is sent and
        // no error is recorded.
        if (string.IsNullOrWhiteSpace(AppConfig.LicenzaKey) && !AppConfig.IsTrial)
        {
            Photobooth.Services.AppLogger.Warn("[AI] licenza assente e trial non attivo: richiesta non inviata");
            return null; // /ai/scrivi-testi richiede licenza o trial
        }
        var campiPayload = new List<Dictionary<string, object?>>();
        // Only the certificate's active fields are sent, each marked "level" or "text" so the
        // worker knows how to fill it.
        foreach (var c in cert.CampiAttivi)
        {
            campiPayload.Add(new Dictionary<string, object?>
            {
                ["id"] = c.Id,
                ["etichetta"] = c.Etichetta,
                ["istruzione"] = c.Istruzione,
                ["max"] = c.Max,
                ["tipo"] = c.IsLivello ? "level" : "text"
            });
        }
        // The certificate's own language wins; the lingua argument is used only when the
        // certificate's is empty.
        var payload = new Dictionary<string, object?>
        {
            ["license_key"] = AppConfig.LicenzaKey,
            ["machine_id"] = AppConfig.MachineId,
            ["image_b64"] = base64Jpeg,
            ["occasione"] = cert.Occasione,
            ["racconto"] = cert.Racconto,
            ["esempi"] = cert.Esempi,
            ["tono"] = cert.Tono,
            ["lingua"] = string.IsNullOrEmpty(cert.Lingua) ? lingua : cert.Lingua,
            ["campi"] = campiPayload,
            ["titoli_recenti"] = titoliRecenti
        };

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, AppConfig.WorkerUrl + "/ai/scrivi-testi");
            req.Content = JsonContent.Create(payload);
            using var r = await client.SendAsync(req, ct);
            var js = await r.Content.ReadAsStringAsync();
            Photobooth.Services.AppLogger.Info(
                $"[SCRIVI-TESTI] -> {(int)r.StatusCode} {js[..Math.Min(300, js.Length)]}");
            // A non-success status records the worker's error; a success clears earlier error
            // values before the body is checked.
            if (!r.IsSuccessStatusCode) { RegistraErrore(js); return null; }
            AzzeraErrore();
            var root = System.Text.Json.JsonSerializer
                .Deserialize<System.Text.Json.JsonElement>(js);
            // A reply without a "testi" object is recorded as a synthetic "no_testi" error so
            // callers can tell it apart from a network failure.
            if (!root.TryGetProperty("testi", out var testiEl)
                || testiEl.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                RegistraErrore("{\"error\":\"no_testi\",\"message\":\"risposta senza oggetto 'testi'\"}");
                return null;
            }
            var d = new Dictionary<string, string>();
            // Numbers keep their raw JSON text (7 becomes "7") and JSON null becomes an empty
            // string; a boolean or nested value makes GetString throw, and the last catch turns
            // that into null.
            foreach (var p in testiEl.EnumerateObject())
                d[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? p.Value.GetRawText()
                    : p.Value.GetString() ?? "";
            return d;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Photobooth.Services.AppLogger.Warn("[SCRIVI-TESTI] annullato dall'utente");
            return null;
        }
        catch (OperationCanceledException)
        {
            // Reached when the token is not cancelled, which matches the client timeout.
            RegistraErrore("{\"error\":\"timeout\",\"message\":\"Tempo di attesa scaduto\"}");
            return null;
        }
        catch (HttpRequestException hex)
        {
            // Network failures are recorded under a fixed "network" code so the UI shows the same
            // message as the other calls.
            RegistraErrore("{\"error\":\"network\",\"message\":\"Worker non raggiungibile\"}");
            Photobooth.Services.AppLogger.Error($"[SCRIVI-TESTI] rete: {hex.Message}");
            return null;
        }
        catch (Exception ex) { Photobooth.Services.AppLogger.Error($"[SCRIVI-TESTI] {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    /// <summary>A.5 — Wizard "Scrivi contesto": testo libero → FORM certificato JSON.</summary>
    public async Task<System.Text.Json.JsonElement?> ScriviContesto(
        string descrizione, string lingua, string tono,
        CancellationToken ct = default)
    {
        // No license/trial check here; the payload is sent even without a key.
        var payload = new Dictionary<string, object?>
        {
            ["license_key"] = AppConfig.LicenzaKey,
            ["machine_id"] = AppConfig.MachineId,
            ["descrizione"] = descrizione,
            ["lingua"] = lingua,
            ["tono"] = tono
        };

        // Any OperationCanceledException, user cancellation included, is recorded as a timeout,
        // and every other exception as a network error.
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, AppConfig.WorkerUrl + "/ai/scrivi-contesto");
            req.Content = JsonContent.Create(payload);
            using var r = await client.SendAsync(req, ct);
            var js = await r.Content.ReadAsStringAsync();
            Photobooth.Services.AppLogger.Info(
                $"[SCRIVI-CONTESTO] -> {(int)r.StatusCode} {js[..Math.Min(200, js.Length)]}");
            if (!r.IsSuccessStatusCode) { RegistraErrore(js); return null; }
            AzzeraErrore();
            var root = System.Text.Json.JsonSerializer
                .Deserialize<System.Text.Json.JsonElement>(js);
            // Returns the "contesto" object only if it really is a JSON object; any other shape
            // gives null with no error recorded.
            return root.TryGetProperty("contesto", out var c)
                && c.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? c
                    : null;
        }
        catch (OperationCanceledException)
        {
            RegistraErrore("{\"error\":\"timeout\",\"message\":\"Tempo di attesa scaduto\"}");
            return null;
        }
        catch (Exception ex)
        {
            RegistraErrore("{\"error\":\"network\",\"message\":\"Worker non raggiungibile\"}");
            Photobooth.Services.AppLogger.Error($"[SCRIVI-CONTESTO] {ex.Message}");
            return null;
        }
    }

    // ============================================================
    // A.6 — WIZARD GENERATORE CORNICI IA.
    // Usa /ai/start-cornice: se il job va in coda facciamo polling
    // del nostro /ai/output_get fino al risultato.
    // ============================================================
    public async Task<string?> GeneraCornice(Dictionary<string, object?> dati, CancellationToken ct = default)
    {
        // Writes the credentials into the caller's dictionary, so the caller's object is changed
        // by this call.
        dati["license_key"] = AppConfig.LicenzaKey;
        dati["machine_id"] = AppConfig.MachineId;
        Photobooth.Services.AppLogger.Info($"[WIZARD-CORNICE] start motore={dati.GetValueOrDefault("motore")} modello={dati.GetValueOrDefault("modello")}");
        return await PostAiStart(dati, ct, "/ai/start-cornice");
    }

    /// <summary>
    /// Asks the worker for a frame style string; like GeneraCornice it adds the credentials to the
    /// caller's dictionary.
    /// </summary>
    public async Task<string?> StileCornice(Dictionary<string, object?> dati, CancellationToken ct = default)
    {
        dati["license_key"] = AppConfig.LicenzaKey;
        dati["machine_id"] = AppConfig.MachineId;
        // The filter lets cancellation propagate to the caller while other errors become null.
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, AppConfig.WorkerUrl + "/ai/stile-cornice");
            req.Content = JsonContent.Create(dati);
            using var r = await client.SendAsync(req, ct).ConfigureAwait(false);
            var js = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            Photobooth.Services.AppLogger.Info(
                $"[STILE-CORNICE] -> {(int)r.StatusCode} {js[..Math.Min(200, js.Length)]}");
            // Failures here do not touch the static error properties.
            if (!r.IsSuccessStatusCode) return null;
            var root = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(js);
            return root.TryGetProperty("stile", out var st) ? st.GetString() : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Photobooth.Services.AppLogger.Warn("[STILE-CORNICE] errore: " + ex.Message);
            return null;
        }
    }

    /// <summary>Verifica via AI che le scritte (nome + sottotitolo) della cornice
    /// generata siano leggibili. ok=true se leggibili; difetto descrive il problema
    /// rilevato. null = errore di rete/timeout o risposta non valida.</summary>
    public async Task<(bool ok, string difetto)?> ControllaScrittaCornice(
        string base64Jpeg, string nome, string sotto, CancellationToken ct = default)
    {
        var p = new Dictionary<string, object?>
        {
            ["license_key"] = AppConfig.LicenzaKey,
            ["machine_id"] = AppConfig.MachineId,
            ["image_b64"] = base64Jpeg,
            ["nome"] = nome,
            ["sotto"] = sotto
        };
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, AppConfig.WorkerUrl + "/ai/controlla-scrittura");
            req.Content = JsonContent.Create(p);
            using var r = await client.SendAsync(req, ct).ConfigureAwait(false);
            var js = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            Photobooth.Services.AppLogger.Info(
                $"[VALIDA-SCRITTURA] -> {(int)r.StatusCode} {js[..Math.Min(200, js.Length)]}");
            if (!r.IsSuccessStatusCode) return null;
            var j = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(js);
            // ok is true only for the JSON literal true; a string "true", a missing field or any
            // other value counts as not readable.
            bool ok = j.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True;
            // A missing or null defect description becomes an empty string.
            string difetto = j.TryGetProperty("difetto", out var dEl) ? (dEl.GetString() ?? "") : "";
            return (ok, difetto);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, ends as null, which callers are meant to
            // treat differently from a (false, defect) answer.
            Photobooth.Services.AppLogger.Warn($"[VALIDA-SCRITTURA] network down -> comportamento conservativo: {ex.Message}");
            return null;
        }
    }
    // ============================================================
    // PRIVATE
    // ============================================================
    private async Task<string?> PostAiStart(object payload, CancellationToken ct, string percorso = "/ai/start")
    {
        // Shared start routine for image, removal and frame jobs; without a license key and
        // without a trial the request is not sent.
        if (string.IsNullOrWhiteSpace(AppConfig.LicenzaKey) && !AppConfig.IsTrial)
        {
            Photobooth.Services.AppLogger.Warn("[AI] licenza assente e trial non attivo: richiesta non inviata");
            return null;
        }
        try
        {
            // Cleared before sending so that after any failure the property stays null instead of
            // showing an older reply.
            UltimaRispostaAvvio = null;
            using var req = new HttpRequestMessage(
                HttpMethod.Post, AppConfig.WorkerUrl + percorso);
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload);
            // The measuring content is kept in a local so its upload time can be read once
            // SendAsync returns.
            var body = new ByteArrayContentMisurato(json);
            req.Content = body;
            using var r = await client.SendAsync(req, ct)
                .ConfigureAwait(false);
            // Diagnostica invio: KB + secondi quando il corpo supera 50 KB.
            double kb = (body.Headers.ContentLength ?? 0) / 1024.0;
            // ContentLength comes from the byte array length; for example 512000 bytes give 500
            // KB, which passes the 50 KB threshold and is logged and reported.
            if (kb > 50)
            {
                Photobooth.Services.AppLogger.Info(
                    $"[AI-START] {percorso}: {kb:F0} KB in {body.Invio.TotalSeconds:F1}s");
                // Exceptions thrown by event subscribers are swallowed so a diagnostic handler
                // cannot break the AI call.
                try { InvioMisurato?.Invoke(kb, body.Invio.TotalSeconds); }
                catch { }
            }
            var json2 = await r.Content.ReadAsStringAsync()
                .ConfigureAwait(false);
            Photobooth.Services.AppLogger.Info(
                $"[AI-START] {percorso} -> {(int)r.StatusCode} {json2[..Math.Min(200, json2.Length)]}");
            // Error status: the worker's code and message are stored before logging so the log
            // line shows them.
            if (!r.IsSuccessStatusCode)
            {
                RegistraErrore(json2);
                Photobooth.Services.AppLogger.Error(
                    $"[AI-START] {percorso} errore {(int)r.StatusCode} {UltimoErrorCode}: {UltimoErrorMessage}");
                return null;
            }
            // Only a successful start clears the error properties; the polling step can set them
            // again.
            AzzeraErrore();
            var root = System.Text.Json.JsonSerializer
                .Deserialize<System.Text.Json.JsonElement>(json2);
            UltimaRispostaAvvio = root;
            string stato = root.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            // "done" means the worker answered at once and the result is in the start reply, so
            // there is no polling.
            if (stato == "done")
                return EstraiRisultato(root, "start");
            // Any status other than "done" or "queued", including a missing one, ends with null.
            if (stato != "queued")
            {
                Photobooth.Services.AppLogger.Error("[AI-START] stato inatteso: " + json2);
                return null;
            }
            // A queued job needs an id to poll; without one the call returns null.
            string? jobId = root.TryGetProperty("job_id", out var jd) ? jd.GetString() : null;
            if (string.IsNullOrEmpty(jobId))
            {
                Photobooth.Services.AppLogger.Error("[AI-START] job_id assente nella risposta");
                return null;
            }
            Photobooth.Services.AppLogger.Info("[AI-START] job " + jobId + " in coda, polling...");
            // Polling errors are handled inside AttendiRisultato, but a cancellation during its
            // wait reaches the catches below.
            return await AttendiRisultato(jobId, ct);
        }
        // Cancellazione vera dell'utente: nessun errore registrato.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The token was cancelled, so the user backed out; no error is recorded.
            Photobooth.Services.AppLogger.Warn("[AI-START] cancellato dall'utente");
            return null;
        }
        // Timeout del client (token non cancellato): registra l'errore di timeout.
        catch (OperationCanceledException)
        {
            // Same exception type but the caller's token is still live, which matches the
            // HttpClient timeout.
            RegistraErrore("{\"error\":\"timeout\",\"message\":\"Tempo di attesa scaduto\"}");
            Photobooth.Services.AppLogger.Warn("[AI-START] timeout client");
            return null;
        }
        catch (HttpRequestException hex)
        {
            // Connection-level failures are recorded under the same fixed "network" code as the
            // text methods.
            RegistraErrore("{\"error\":\"network\",\"message\":\"Worker non raggiungibile\"}");
            Photobooth.Services.AppLogger.Error($"[AI-START] rete: {hex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            // Other exceptions, such as JSON parsing errors, are logged with two levels of inner
            // messages and leave the error properties unchanged.
            Photobooth.Services.AppLogger.Error($"[AI-START] {ex.GetType().Name}: {ex.Message} | inner={ex.InnerException?.Message ?? "null"} | inner2={ex.InnerException?.InnerException?.Message ?? "null"}");
            return null;
        }
    }
}
