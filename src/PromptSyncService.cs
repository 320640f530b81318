using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Photobooth.Services;

namespace Photobooth;

/// <summary>
/// Sincronizzazione dei pack di prompt legata alla licenza:
/// • Per-pack: get-prompts.php?pack=N&amp;key=CHIAVE  (live API)
/// • Cache su disco per pack (pack{N}.json) e anteprime scaricate in locale.
/// </summary>
public static class PromptSyncService
{
    private const string BaseUrl = "https://www.packserver.example/get-prompts.php";
    private static readonly HttpClient _http;
    private static readonly ConcurrentDictionary<int, DateTime> _ultimaSync = new();
    private static readonly ConcurrentDictionary<int, string> _ultimoJson = new();
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString // "0"/"1" stringhe, 0/1 numeri
    };

    static PromptSyncService()
    {
        // One shared client for the process lifetime; the 20-second timeout covers each API and
        // preview request, including the body read done inside SendAsync/GetAsync.
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All
        }) { Timeout = TimeSpan.FromSeconds(20) };
    }

    // Pack per cui il server ha risposto 404 senza che esistesse una cache locale.
    private static readonly ConcurrentDictionary<int, byte> _packInesistentiSulServer = new();

    /// <summary>Nome del pack dichiarato dal server (`nome`) o letto dalla cache su disco.</summary>
    private static readonly ConcurrentDictionary<int, string> _nomiPack = new();

    public static bool PackEsisteSulServer(int packNum)
    {
        return !_packInesistentiSulServer.ContainsKey(packNum);
    }

    /// <summary>Nome del pack per <paramref name="packNum"/>, o null se sconosciuto.
    /// Popola `_nomiPack` su primo accesso (cache disco o ultima sync).</summary>
    public static string? NomePack(int packNum)
    {
        if (!_nomiPack.ContainsKey(packNum))
        {
            // CaricaDaCache uses TryAdd for the name, so it only fills the entry while the key is
            // still absent; the marker must be added after this call, not before.
            CaricaDaCache(packNum); // ri-popola `_nomiPack` se presente
            // Stores a null marker so later calls skip the disk read; a pack whose cache has no
            // name stays null until a sync supplies one via the indexer, which replaces the
            // marker.
            _nomiPack.TryAdd(packNum, null!);
        }
        _nomiPack.TryGetValue(packNum, out var nome);
        return nome;
    }

    /// <summary>Azzera la pausa di 10 minuti tra due sync dello stesso pack.</summary>
    public static void AzzeraPausa()
    {
        _ultimaSync.Clear();
    }

    public sealed record PromptItem(
        string Nome,
        string Prompt,
        string? Anteprima,
        string Motore,
        // ── Campi foto (tutti opzionali lato server) ───────────
        string? Provider     = null,
        int     PackSource   = 0,
        int     SlotNumero   = -1,
        string? Risoluzione  = null,
        int     MaxPersone   = 0,
        string? Qualita      = null,
        // ── Campi video ─────────────────────
        string? VideoPrompt       = null,
        string? VideoMotore       = null,
        int     VideoSecondi      = 0,
        string? VideoRisoluzione  = null,
        bool VideoDaFotoVera      = false);

    /// <summary>
    /// Sincronizza il pack richiesto:
    /// 1) se l'ultima sync del pack risale a meno di 10 min, usa la cache su disco
    /// 2) altrimenti API get-prompts.php?pack=N&amp;key=CHIAVE
    /// In caso di errore restituisce null (il chiamante usa cache/pool).
    /// </summary>
    public static async Task<PromptItem[]?> SincronizzaAsync(int packNum, string chiaveLicenza)
    {
        if (string.IsNullOrWhiteSpace(chiaveLicenza))
        {
            AppLogger.Info($"sync prompt pack {packNum} saltata: nessuna chiave di licenza configurata.");
            return null;
        }

        // The pause only applies per pack and only after a successful non-demo sync; AzzeraPausa
        // clears it for every pack at once.
        if (_ultimaSync.TryGetValue(packNum, out var ultima) && DateTime.UtcNow - ultima < TimeSpan.FromMinutes(10))
        {
            // Sync recente: non serve riscaricare; si usa la cache già su disco
            var cached = CaricaDaCache(packNum);
            // If the cache file is missing or unreadable inside the 10-minute window, execution
            // falls through to a live request instead of returning null.
            if (cached != null) return cached;
        }

        try
        {
            // Only the key is escaped; packNum is an int and needs none.
            string url = $"{BaseUrl}?pack={packNum}&key={Uri.EscapeDataString(chiaveLicenza)}";
            AppLogger.Info($"sync prompt: richiesta pack {packNum}");

            using var response = await _http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // 404 senza cache precedentemente scaricata: il pack non esiste sul server.
                if (response.StatusCode == HttpStatusCode.NotFound && CaricaDaCache(packNum) == null)
                {
                    _packInesistentiSulServer[packNum] = 0; // flag: non esiste sul server
                }
                // The cache is read a second time here, after the flag above may already have been
                // set; both checks must agree for the 404 to be logged as "inesistente" instead of
                // a warning.
                if (response.StatusCode == HttpStatusCode.NotFound && CaricaDaCache(packNum) == null)
                    AppLogger.Info($"sync prompt pack {packNum} inesistente sul server (404).");
                else
                    AppLogger.Warn($"sync prompt pack {packNum} fallita: HTTP {(int)response.StatusCode}. uso cache/pool.");

                return null;
            }

            // Una risposta valida rimuove l'eventuale flag "pack inesistente" (nel caso il pack venga aggiunto)
            _packInesistentiSulServer.TryRemove(packNum, out _);

            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<RispostaDto>(json, _jsonOpts);

            if (dto?.Prompts == null || dto.Prompts.Length == 0)
            {
                AppLogger.Warn("sync prompt: risposta vuota. uso cache/pool.");
                return null;
            }

            // A pack whose entries all have blank prompts is rejected unless the server marks it
            // demo; demo packs may carry only names and previews.
            if (dto.Prompts.Count(p => !string.IsNullOrWhiteSpace(p.Prompt)) == 0 && !dto.Demo)
            {
                // Pack dichiarato senza prompt
                AppLogger.Warn($"sync prompt pack {packNum}: pacchetto senza prompt. uso cache/pool.");
                return null;
            }

            // Pack demo (preview): salvato con il flag demo e senza pausa di sincronizzazione,
            // così alla prossima sync viene richiesto di nuovo al server.
            if (dto.Demo)
                AppLogger.Info($"sync prompt pack {packNum}: pack DEMO (preview), verra' richiesto di nuovo alla prossima sync.");

            // Canonico PromptItem[]: null → "" per nome/prompt, stringhe vuote → null
            // per risoluzione e qualita'.
            var items = dto.Prompts.Select(p => new PromptItem(p.Nome ?? "", p.Prompt ?? "", p.Anteprima, p.Motore,
                    p.Provider,
                    p.PackSource,
                    p.SlotNumero,
                    string.IsNullOrEmpty(p.Risoluzione) ? null : p.Risoluzione,
                    p.MaxPersone,
                    string.IsNullOrEmpty(p.Qualita) ? null : p.Qualita,
                    p.VideoPrompt,
                    p.VideoMotore,
                    p.VideoSecondi,
                    p.VideoRisoluzione,
                    p.VideoDaFotoVera))
                .ToArray();

            // Nome del pack dal catalogo: vale anche per i pack demo.
            if (!string.IsNullOrWhiteSpace(dto.Nome))
                _nomiPack[packNum] = dto.Nome.Trim();

            // Salva SUBITO il JSON su disco, così sopravvive a un riavvio anche se i
            // download anteprime (lenti) non arrivano a termine.
            ScriviCacheSuDisco(packNum, items, dto.Demo);

            // Anteprime riscaricate solo se la risposta e' cambiata rispetto all'ultima sync
            if (!_ultimoJson.TryGetValue(packNum, out var jsonPrecedente) || jsonPrecedente != json)
                await ScaricaAnteprimeAsync(packNum, dto.Prompts);

            // The raw response text is remembered only after previews finish, so a sync that
            // throws during download retries the previews next time.
            _ultimoJson[packNum] = json;
            // Demo packs never set the pause, so every call re-requests them from the server.
            if (!dto.Demo)
                _ultimaSync[packNum] = DateTime.UtcNow;
            else
                _ultimaSync.TryRemove(packNum, out _);

            AppLogger.Info($"sync prompt pack {packNum}: trovati {items.Length} prompt.");

            return items;
        }
        catch (TaskCanceledException)
        {
            AppLogger.Warn($"sync prompt pack {packNum} annullata per timeout. uso cache/pool.");
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"sync prompt pack {packNum} fallita: {ex.Message}. uso cache/pool.");
            return null;
        }
    }

    public static PromptItem[]? CaricaDaCache(int packNum)
    {
        string path = CachePath(packNum);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            var dto = JsonSerializer.Deserialize<PacchettoDto>(json, _jsonOpts);
            if (dto?.Items == null || dto.Items.Length == 0) return null;
            if (!string.IsNullOrWhiteSpace(dto.Nome))
                _nomiPack.TryAdd(packNum, dto.Nome);
            // The name is recorded even when the cached pack is then rejected for having no
            // prompts.
            if (dto.Items.Count(p => !string.IsNullOrWhiteSpace(p.Prompt)) == 0 && !dto.Demo) return null;
            AppLogger.Info($"cache pack {packNum}: {dto.Items.Length} prompt (scaricato {dto.FetchedAt}).");
            return dto.Items;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"cache pack {packNum} non leggibile: {ex.Message}");
            return null;
        }
    }

    /// <summary>Prompt preferiti dalla cache prompts/fotoprompts.json (pack 1).</summary>
    public static PromptItem[]? CaricaDaCachePreferiti()
    {
        string path = DiagCachePath();
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            var dto = JsonSerializer.Deserialize<PacchettoDto>(json, _jsonOpts);
            // Unlike CaricaDaCache, this accepts items with blank prompts and ignores the demo
            // flag.
            return dto?.Items is { Length: > 0 } ? dto.Items : null;
        }
        catch (Exception ex) { AppLogger.Warn($"cache fotoprompts non leggibile: {ex.Message}"); return null; }
    }

    /// <summary>Scrive SOLO prompts/fotoprompts.json (pack 1).</summary>
    public static void SalvaCachePreferiti(PromptItem[] items)
    {
        try
        {
            string path = DiagCachePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppDomain.CurrentDomain.BaseDirectory);
            // Demo and Nome are left at defaults in this file.
            var dto = new PacchettoDto { FetchedAt = DateTime.UtcNow.ToString("o"), Items = items };
            AppPaths.ScriviAtomico(path, JsonSerializer.Serialize(dto));
        }
        catch (Exception ex) { AppLogger.Warn($"impossibile salvare prompts/fotoprompts.json: {ex.Message}"); }
    }

    /// <summary>Scrive la cache del pack con il flag demo e il nome dal catalogo.</summary>
    private static void ScriviCacheSuDisco(int packNum, PromptItem[] items, bool demo = false)
    {
        try
        {
            string path = CachePath(packNum);
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppDomain.CurrentDomain.BaseDirectory);
            var dto = new PacchettoDto
            {
                FetchedAt = DateTime.UtcNow.ToString("o"),
                Items = items,
                Demo = demo,
                Nome = _nomiPack.TryGetValue(packNum, out var n) ? n : null
            };
            AppPaths.ScriviAtomico(path, JsonSerializer.Serialize(dto));
        }
        catch (Exception ex) { AppLogger.Warn($"impossibile salvare cache pack {packNum}: {ex.Message}"); }
    }

    // cache dei prompt preferiti (prompts/fotoprompts.json)
    private static string DiagCachePath()
        => Path.Combine(PackService.GetPackFolder(1), "fotoprompts.json");

    private static string CachePath(int packNum)
    {
        string cartella = PackService.GetPackFolder(packNum);
        return Path.Combine(cartella, $"pack{packNum}.json");
    }

    // ------------------------------------------------------------------------
    // DOWNLOAD ANTEPRIME LOCALE
    // ------------------------------------------------------------------------

    /// <summary>
    /// Scarica in parallelo le anteprime dei prompt nella cartella anteprime del pack.
    /// Una per ogni prompt che ha URL. Idempotente: per i file gia' presenti aggiorna
    /// solo se il server dice che sono diversi (If-Modified-Since / 304).
    /// </summary>
    private static async Task ScaricaAnteprimeAsync(int packNum, PromptDto[] prompts)
    {
        string cartella = PackService.GetAnteprimeFolder(packNum);
        Directory.CreateDirectory(cartella);
        var tasks = new List<Task>();
        for (int i = 0; i < prompts.Length; i++)
        {
            string? url = prompts[i].Anteprima;
            if (string.IsNullOrEmpty(url)) continue;

            int idx = i; // cattura per il closure
            // Preview files are named by 1-based position in the server's list, so reordering the
            // prompts on the server overwrites previews under different numbers.
            tasks.Add(ScaricaUnaAsync(url, Path.Combine(cartella, $"{idx + 1}.jpg"),
                mime: null, cosa: $"anteprima {idx + 1}"));

            // Pack video: oltre alla locandina si scarica l'anteprima .mp4 con lo stesso nome.
            if (packNum == 9)
            {
                var claim = url.IndexOf('?');
                var senzaQuery = claim >= 0 ? url[..claim] : url;
                if (senzaQuery.EndsWith(".web", StringComparison.OrdinalIgnoreCase))
                {
                    var locandina = senzaQuery[..^".web".Length] + ".mp4";
                    tasks.Add(ScaricaUnaAsync(locandina, Path.Combine(cartella, $"{idx + 1}.mp4"),
                        mime: "video/mp4", cosa: $"anteprima video {idx + 1}"));
                }
            }
        }
        // Aspetta tutto cosi' le anteprime sono pronte al ritorno della sync.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private static async Task ScaricaUnaAsync(string url, string path, string? mime, string cosa)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (File.Exists(path))
            {
                // Chiede al server solo se l'anteprima e' nuova dall'ultima volta
                req.Headers.IfModifiedSince = File.GetLastWriteTimeUtc(path);
            }
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotModified) return; // gia' aggiornata
            // Video di anteprima non pubblicato: il server risponde 404, si elimina l'eventuale copia locale senza segnalarlo come errore.
            if (resp.StatusCode == HttpStatusCode.NotFound && mime != null)
            { try { File.Delete(path); } catch { } return; }
            if (!resp.IsSuccessStatusCode) return;
            // Un video aspettato: una pagina HTML al suo posto (proxy, redirect) NON va salvata come .mp4.
            if (mime != null && resp.Content.Headers.ContentType?.MediaType != mime) return;

            byte[] body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Bodies under 1000 bytes are discarded and the previous local file, if any, is kept.
            if (body.Length < 1000) return; // file troppo piccolo, probabilmente errore
            File.WriteAllBytes(path, body);
            // Falls back to the current time when the server sends no Last-Modified, which makes
            // the next If-Modified-Since relative to the download moment.
            File.SetLastWriteTimeUtc(path, resp.Content.Headers.LastModified?.UtcDateTime ?? DateTime.UtcNow);
            AppLogger.Info($"download anteprima {cosa}: scaricata localmente ({body.Length / 1024} KB).");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("download anteprima " + cosa + " fallito: " + ex.Message);
        }
    }

    // Risposta di get-prompts.php
    private class RispostaDto
    {
        public bool Demo { get; set; }
        public string? Nome { get; set; }
        public PromptDto[] Prompts { get; set; } = Array.Empty<PromptDto>();
    }

    // Singolo prompt nella risposta del server
    private class PromptDto
    {
        public string? Anteprima { get; set; }
        /// <summary>
        /// Left null when the server omits it; that null is copied straight into PromptItem.Motore.
        /// </summary>
        public string Motore { get; set; } = null!;
        public string? Provider { get; set; }
        public string? Risoluzione { get; set; }
        public string? Qualita { get; set; }
        public int MaxPersone { get; set; }
        public string? VideoPrompt { get; set; }
        public string? VideoMotore { get; set; }
        public int VideoSecondi { get; set; }
        public string? VideoRisoluzione { get; set; }
        public bool VideoDaFotoVera { get; set; }
        public int PackSource { get; set; }
        /// <summary>
        /// Defaults apply only when the field is absent; an explicit JSON null still yields null,
        /// hence the ?? "" when mapping.
        /// </summary>
        public string? Nome { get; set; } = "";
        public string? Prompt { get; set; } = "";
        /// <summary>
        /// -1 marks a prompt with no slot when the server omits the field.
        /// </summary>
        public int SlotNumero { get; set; } = -1;
    }

    // Cache su disco di un pack
    private class PacchettoDto
    {
        public string? FetchedAt { get; set; }
        public bool Demo { get; set; }
        public string? Nome { get; set; }
        public PromptItem[] Items { get; set; } = Array.Empty<PromptItem>();
    }
}
