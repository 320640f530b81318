using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace Photobooth.Services;

/// <summary>
/// Server del Telecomando in-app: un piccolo HttpListener dentro il processo di Photobooth che
/// serve al telefono della stessa rete una pagina web per pilotare la stessa sessione
/// fotografica del desktop.
///
/// Le richieste da un indirizzo fuori da loopback, RFC1918 (10/8, 172.16/12, 192.168/16),
/// link-local 169.254 e ULA IPv6 vengono rifiutate con 403.
///
/// SICUREZZA: il telefono si collega con la chiave e il PIN corrente. 5 tentativi falliti
/// consecutivi → disattivazione automatica del telecomando (evento TroppiPinSbagliati).
/// Numero massimo di telefoni connessi contemporaneamente: 3 (il meno recente viene scartato).
/// </summary>
public sealed class TelecomandoServer
{
    private readonly object _lock = new();
    private readonly List<Sessione> _sessioni = new();
    private HttpListener? _listener;
    private byte[] _chiave = Array.Empty<byte>();
    private int _pinSbagliati;
    /// <summary>Telefoni collegati al massimo: oltre, il meno recente viene scartato.</summary>
    public const int MaxTelefoni = 3;
    /// <summary>PIN sbagliati tollerati prima della disattivazione automatica del telecomando.</summary>
    public const int MaxPinSbagliati = 5;
    /// <summary>Finestra entro cui una sessione conta come "collegata".</summary>
    private const long FinestraAttivoMs = 20_000;
    private const int MaxCorpo = 4096;

    public const int Porta = 8790;
    /// <summary>
    /// The listener is set to null by Ferma, so this turns false as soon as the remote is stopped,
    /// including after too many wrong PINs.
    /// </summary>
    public bool Attivo { get { lock (_lock) return _listener != null; } }

    /// <summary>Telefoni attualmente connessi (rilevati negli ultimi 20 s).</summary>
    public int TelefoniCollegati
    {
        get
        {
            long ora = Environment.TickCount64;
            // Sessions are not removed when they time out. They stay in the list, count toward
            // MaxTelefoni and still authenticate; this only counts those heard from in the last 20
            // s.
            lock (_lock) return _sessioni.Count(s => ora - s.Ultima <= FinestraAttivoMs);
        }
    }

    /// <summary>Troppi tentativi col PIN sbagliato: il telecomando si e' disattivato.</summary>
    public event Action? TroppiPinSbagliati;

    /// <summary>Numero o elenco dei telefoni connessi cambiato (registrazione o uscita).</summary>
    public event Action? TelefoniCambiati;

    /// <summary>PIN corrente richiesto al telefono per collegarsi.</summary>
    public Func<string> LeggiPin = () => string.Empty;

    /// <summary>Stato della sessione in JSON.</summary>
    public Func<Task<string>> StatoJson = () => Task.FromResult("{}");

    /// <summary>Testi dei pulsanti in JSON.</summary>
    public Func<string> TestiJson = () => "{}";

    /// <summary>Esegue un comando del telefono e restituisce la risposta JSON.</summary>
    public Func<string, string, Task<string>> Comando = (_, _) => Task.FromResult("{}");

    /// <summary>HTML/JS del telefono, caricato dal chiamante.</summary>
    public byte[] Pagina = Array.Empty<byte>();

    /// <summary>JPEG dell'ultima anteprima, o null se non disponibile.</summary>
    public Func<Task<byte[]?>> Anteprima = () => Task.FromResult<byte[]?>(null);

    /// <summary>Risposta per sessione mancante o non valida.</summary>
    private const string ErroreSessione = "{\"ok\":false,\"errore\":\"sessione\"}";

    /// <summary>
    /// Indirizzi ammessi: loopback + RFC1918 + link-local + ULA IPv6. Tutto il resto (es. IP
    /// pubblici) viene rifiutato con 403.
    /// </summary>
    internal static bool Locale(IPAddress ip)
    {
        // Normalizza prima di ogni confronto: mapping IPv4-in-IPv6 come ::ffff:192.168.x.x
        // deve trattarsi esattamente come l'IPv4 nudo.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var v6 = ip.GetAddressBytes();
            // link-local fe80::/10 o ULA fc00::/7.
            return ip.IsIPv6LinkLocal || (v6[0] & 0xfe) == 0xfc;
        }

        var v4 = ip.GetAddressBytes();
        // 10.0.0.0/8
        if (v4[0] == 10) return true;
        // 172.16.0.0/12 → 172.16..172.31
        if (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31) return true;
        // 192.168.0.0/16
        if (v4[0] == 192 && v4[1] == 168) return true;
        // 169.254.0.0/16 link-local
        if (v4[0] == 169 && v4[1] == 254) return true;

        return false;
    }

    /// <param name="chiave">Chiave che il telefono deve presentare per collegarsi</param>
    /// <returns>Messaggio d'errore, un avviso se si e' ripiegati sul prefisso di riserva, altrimenti vuoto.</returns>
    public string Avvia(string chiave)
    {
        // Any previous listener is closed first, and sessions, counter and key are cleared, so a
        // restart invalidates every phone already connected.
        Ferma();
        string baseIn = "http://" + IPAddress.Any + ":"; // "http://0.0.0.0:"
        string percorso = baseIn + Porta + "/";
        string avviso = "";

        HttpListener l;
        try
        {
            l = Avvio(percorso);
        }
        catch (HttpListenerException)
        {
            // prova fallback su loopback
            string baseLoop = "http://" + IPAddress.Loopback + ":"; // "http://127.0.0.1:"
            percorso = baseLoop + Porta + "/";
            try
            {
                l = Avvio(percorso);
                avviso = "Telecomando: fallback su loopback";
            }
            catch (Exception e2) { return e2.Message; }
        }
        catch (Exception e) { return e.Message; }

        lock (_lock)
        {
            _listener = l;
            // A null key is stored as empty, and Collega then refuses every request.
            _chiave = Encoding.UTF8.GetBytes(chiave ?? "");
            _pinSbagliati = 0;
        }
        AppLogger.Info("Telecomando: ascolto su " + percorso);
        // The loop is given this specific listener, so a later Avvia or Ferma ends it by closing
        // that instance.
        _ = Task.Run(() => Ciclo(l));
        return avviso;
    }

    /// <summary>
    /// La chiave che il telefono deve presentare, tenuta nel file indicato: resta la stessa fra un
    /// avvio e l'altro; se manca, o se ne e' chiesta una nuova, se ne fa una a caso e la si scrive.
    /// </summary>
    public static string ChiaveTenuta(string file, bool nuova)
    {
        try
        {
            string tenuta = !nuova && File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            if (tenuta.Length > 0) return tenuta;
        }
        catch (Exception e) { AppLogger.Silent("Telecomando: lettura chiave", e); }
        string chiave = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        try { AppPaths.ScriviAtomico(file, chiave); }
        catch (Exception e) { AppLogger.Silent("Telecomando: scrittura chiave", e); }
        return chiave;
    }

    /// <summary>
    /// Apre un HttpListener sul prefisso indicato; se l'avvio fallisce lo chiude e rilancia.
    /// </summary>
    private static HttpListener Avvio(string percorsoPrefisso)
    {
        var l = new HttpListener();
        l.Prefixes.Add(percorsoPrefisso);
        try
        {
            l.Start();
        }
        catch
        {
            try { l.Close(); } catch { }
            throw;
        }
        return l;
    }

    public void Ferma()
    {
        HttpListener? l;
        lock (_lock)
        {
            l = _listener;
            _listener = null;
            _sessioni.Clear();
            _pinSbagliati = 0;
            _chiave = Array.Empty<byte>();
        }
        if (l == null) return;
        try { l.Close(); } catch (Exception e) { AppLogger.Silent("Telecomando: chiusura listener", e); }
        AppLogger.Info("Telecomando: fermato");
    }

    private async Task Ciclo(HttpListener l)
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await l.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                bool chiuso;
                // Only a closed listener ends the loop. Other errors are logged, and the short
                // pause keeps a repeating failure from spinning the CPU.
                try { chiuso = !l.IsListening; } catch { chiuso = true; }
                if (chiuso) break;
                AppLogger.Silent("Telecomando: ciclo", e);
                await Task.Delay(100).ConfigureAwait(false);
                continue;
            }
            // Each request is handled on its own task, so a slow command or preview does not hold
            // up accepting the next one.
            _ = Task.Run(() => Gestisci(ctx));
        }
    }

    private async Task Gestisci(HttpListenerContext ctx)
    {
        try
        {
            var ip = ctx.Request.RemoteEndPoint?.Address;
            if (ip == null || !Locale(ip))
            {
                Rispondi(ctx, 403);
                return;
            }
            // Normalised again so logs and session Ip show the plain IPv4 form rather than
            // ::ffff:a.b.c.d.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

            string metodo = ctx.Request.HttpMethod.ToUpperInvariant();
            string percorso = ctx.Request.Url?.AbsolutePath ?? "";

            if (percorso == "/")
            {
                if (metodo != "GET") { Rispondi(ctx, 405); return; }
                ctx.Response.Headers["Cache-Control"] = "no-store";
                // The page allows only inline script and style and same-origin requests and
                // images, and it cannot be framed.
                ctx.Response.Headers["Content-Security-Policy"] =
                    "default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; " +
                    "connect-src 'self'; img-src 'self'; base-uri 'none'; form-action 'none'; " +
                    "frame-ancestors 'none'";
                Rispondi(ctx, 200, Pagina, "text/html; charset=utf-8");
                return;
            }
            if (percorso == "/testi")
            {
                if (metodo != "GET") { Rispondi(ctx, 405); return; }
                Rispondi(ctx, 200, TestiJson());
                return;
            }

            if (percorso == "/collega")
            {
                if (metodo != "POST") { Rispondi(ctx, 405); return; }
                await Collega(ctx, ip.ToString()).ConfigureAwait(false);
                return;
            }

            if (percorso == "/stato")
            {
                if (metodo != "GET") { Rispondi(ctx, 405); return; }
                if (!SessioneValida(ctx)) { Rispondi(ctx, 401, ErroreSessione); return; }
                Rispondi(ctx, 200, await StatoJson().ConfigureAwait(false));
                return;
            }

            if (percorso == "/anteprima")
            {
                if (metodo != "GET") { Rispondi(ctx, 405); return; }
                if (!SessioneValida(ctx))
                {
                    Rispondi(ctx, 401, ErroreSessione); return;
                }
                byte[]? img = await Anteprima().ConfigureAwait(false);
                // 204 with no body means there is no preview yet; the phone is expected to try
                // again.
                if (img == null || img.Length == 0) Rispondi(ctx, 204);
                else Rispondi(ctx, 200, img, "image/jpeg");
                return;
            }

            if (percorso == "/comando")
            {
                if (metodo != "POST") { Rispondi(ctx, 405); return; }
                if (!SessioneValida(ctx)) { Rispondi(ctx, 401, ErroreSessione); return; }
                await EseguiComando(ctx).ConfigureAwait(false);
                return;
            }

            if (percorso == "/scollega")
            {
                if (metodo != "POST") { Rispondi(ctx, 405); return; }
                // Looking the session up removes it without refreshing Ultima, so the same token
                // then gets 401 from every other path.
                var s = Cerca(ctx.Request.Headers["X-Sessione"], false, true);
                if (s == null) { Rispondi(ctx, 401, ErroreSessione); return; }
                AppLogger.Info("Telecomando: telefono scollegato " + s.Ip);
                Emetti(TelefoniCambiati);
                Rispondi(ctx, 200, "{\"ok\":true}");
                return;
            }

            Rispondi(ctx, 404);
        }
        catch (Exception e)
        {
            AppLogger.Silent("Telecomando: gestisci", e);
            try { Rispondi(ctx, 500); } catch { }
        }
    }

    /// <summary>Esegue il comando inviato da un telefono collegato.</summary>
    private async Task EseguiComando(HttpListenerContext ctx)
    {
        byte[]? corpo = Leggi(ctx, out int stato);
        if (corpo == null) { Rispondi(ctx, stato); return; }
        string comando; string sessione;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                Rispondi(ctx, 400); return;
            }
            JsonElement radice = doc.RootElement;
            string? c = Stringa(radice, "comando");
            // An absent "sessione" becomes "", but a present non-string value gives null and
            // therefore 400.
            string? v = radice.TryGetProperty("sessione", out _) ? Stringa(radice, "sessione") : "";
            // The command must be non-empty and at most 32 characters; the body's "sessione" field
            // may be at most 16.
            if (string.IsNullOrEmpty(c) || v == null || c.Length > 32 || v.Length > 16)
            {
                Rispondi(ctx, 400); return;
            }
            comando = c;
            sessione = v;
        }
        catch (JsonException) { Rispondi(ctx, 400); return; }
        try
        {
            string risposta = await Comando(comando, sessione).ConfigureAwait(false);
            // An empty reply from the handler is sent as "{}" so the phone always receives valid
            // JSON.
            Rispondi(ctx, 200, string.IsNullOrEmpty(risposta) ? "{}" : risposta);
        }
        catch (Exception e)
        {
            AppLogger.Silent("Telecomando: comando", e);
            Rispondi(ctx, 500);
        }
    }

    /// <summary>Registra un telefono: chiave e PIN corretti, massimo tre telefoni.</summary>
    private async Task Collega(HttpListenerContext ctx, string ip)
    {
        byte[]? corpo = Leggi(ctx, out int stato);
        if (corpo == null) { Rispondi(ctx, stato); return; }
        string id; string pinTelefono;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                Rispondi(ctx, 400); return;
            }
            id = Stringa(doc.RootElement, "id") ?? "";
            pinTelefono = Stringa(doc.RootElement, "pin") ?? "";
        }
        catch (JsonException) { Rispondi(ctx, 400); return; }

        byte[] attese;
        lock (_lock) attese = _chiave;
        // A wrong key answers "pin" like a wrong PIN but does not touch the counter, so only
        // holders of the key can use up the five attempts. An empty key (server stopped) rejects
        // every request.
        if (attese.Length == 0 || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(id), attese))
        {
            Rispondi(ctx, 401, "{\"ok\":false,\"errore\":\"pin\"}");
            return;
        }
        int errori;
        // The attempt is counted before the PIN is compared and only reset on success, so
        // concurrent wrong guesses cannot slip past the limit. With MaxPinSbagliati = 5, the fifth
        // wrong PIN gives rimasti 0 and stops the server. Any request that arrives while that
        // fifth one is still waiting sees errori 6 and gets "bloccato".
        lock (_lock) errori = ++_pinSbagliati;
        if (errori > MaxPinSbagliati)
        {
            Rispondi(ctx, 401, "{\"ok\":false,\"errore\":\"bloccato\"}");
            return;
        }

        string pinSessione = "";
        try { pinSessione = LeggiPin() ?? ""; } catch (Exception e) { AppLogger.Silent("Telecomando: lettura PIN", e); }
        if (pinSessione.Length == 0 || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(pinTelefono), Encoding.UTF8.GetBytes(pinSessione)))
        {
            // Each wrong PIN waits one second before answering, which slows guessing even before
            // the counter runs out.
            await Task.Delay(1000).ConfigureAwait(false);
            int rimasti = MaxPinSbagliati - errori;
            AppLogger.Warn("Telecomando: PIN sbagliato da " + ip + ", rimasti " + rimasti);
            Rispondi(ctx, 401, "{\"ok\":false,\"errore\":\"pin\",\"rimasti\":" + rimasti + "}");
            // The response is sent before Ferma, so the phone still learns it reached zero. The
            // event fires after the lock is released, with the listener already closed.
            if (rimasti == 0)
            {
                Ferma();
                Emetti(TroppiPinSbagliati);
            }
            return;
        }
        // 32 random bytes in base64url without '=' padding make a 43-character token that is safe
        // in a header.
        string nuova = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                               .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Sessione? scartata = null;
        lock (_lock)
        {
            // The listener may have been stopped during the awaits above (for example by another
            // request's fifth wrong PIN). No session is added to a server that is no longer
            // running.
            if (_listener == null) { Rispondi(ctx, 503); return; }
            _pinSbagliati = 0;
            if (_sessioni.Count >= MaxTelefoni)
            {
                // Evicts the session with the smallest Ultima, the phone heard from least recently
                // rather than the first to join. It runs under the same lock as the Add, so the
                // list never holds more than MaxTelefoni entries.
                scartata = _sessioni.OrderBy(s => s.Ultima).First();
                _sessioni.Remove(scartata);
            }
            _sessioni.Add(new Sessione
            {
                Id = nuova,
                IdBytes = Encoding.UTF8.GetBytes(nuova),
                Ip = ip,
                Ultima = Environment.TickCount64
            });
        }
        if (scartata != null) AppLogger.Info("Telecomando: rimosso vecchio telefono " + scartata.Ip);
        AppLogger.Info("Telecomando: telefono collegato " + ip);
        Emetti(TelefoniCambiati);
        Rispondi(ctx, 200, "{\"ok\":true,\"sessione\":\"" + nuova + "\"}");
    }

    /// <summary>
    /// True se l'X-Sessione della richiesta corrisponde a una sessione collegata.
    /// </summary>
    private bool SessioneValida(HttpListenerContext ctx) => Cerca(ctx.Request.Headers["X-Sessione"]) != null;

    /// <summary>Trova la sessione corrispondente all'id (tempo costante). Aggiorna l'ultimo contatto.</summary>
    private Sessione? Cerca(string? id, bool aggiorna = true, bool rimuovi = false)
    {
        if (string.IsNullOrEmpty(id)) return null;
        byte[] b = Encoding.UTF8.GetBytes(id);
        lock (_lock)
        {
            Sessione? trovata = null;
            // Every session is compared, with no early exit, so the time taken does not reveal
            // which entry or how many matched.
            foreach (var s in _sessioni)
                if (CryptographicOperations.FixedTimeEquals(b, s.IdBytes)) trovata = s;
            if (trovata == null) return null;
            if (aggiorna) trovata.Ultima = Environment.TickCount64;
            if (rimuovi) _sessioni.Remove(trovata);
            return trovata;
        }
    }

    /// <summary>Esegue un gestore evento; se il gestore lancia, il server continua a servire le altre risposte.</summary>
    private static void Emetti(Action? evento)
    {
        // A handler that throws is only logged, so the HTTP response is still sent.
        try { evento?.Invoke(); }
        catch (Exception e) { AppLogger.Silent("Telecomando: notifica", e); }
    }

    private sealed class Sessione { public string Id = ""; public byte[] IdBytes = Array.Empty<byte>(); public string Ip = ""; public long Ultima; }

    /// <summary>
    /// Corpo JSON della richiesta con limite sull'allocazione effettiva: ContentLength e' del
    /// cliente e puo' mentire o mancare (chunked), la lettura conta i byte veri.
    /// </summary>
    private static byte[]? Leggi(HttpListenerContext ctx, out int stato)
    {
        stato = 0;
        // This is a quick reject when the client declares a size that is too large. A missing or
        // -1 length falls through to the counted read below.
        if (ctx.Request.ContentLength64 > MaxCorpo) { stato = 413; return null; }
        using var memoria = new MemoryStream();
        var buffer = new byte[1024];
        var flusso = ctx.Request.InputStream;
        int letti;
        // The limit is checked only between reads, so up to MaxCorpo + 1024 bytes can be held.
        // With 4096: after five 1024-byte reads the stream is 5120 long, the loop stops, and the
        // request gets 413. A body of exactly 4096 bytes is accepted.
        while (memoria.Length <= MaxCorpo && (letti = flusso.Read(buffer, 0, buffer.Length)) > 0)
            memoria.Write(buffer, 0, letti);
        if (memoria.Length > MaxCorpo) { stato = 413; return null; }
        return memoria.ToArray();
    }

    /// <summary>Valore stringa di una chiave del JSON appena analizzato, o null se assente/non testo.</summary>
    private static string? Stringa(JsonElement radice, string chiave) =>
        radice.TryGetProperty(chiave, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static void Rispondi(HttpListenerContext ctx, int stato, string testo) =>
        Rispondi(ctx, stato, Encoding.UTF8.GetBytes(testo), "application/json; charset=utf-8");

    private static void Rispondi(HttpListenerContext ctx, int stato, byte[]? corpo = null,
        string? tipo = null)
    {
        try
        {
            var r = ctx.Response;
            r.StatusCode = stato;
            r.Headers["X-Content-Type-Options"] = "nosniff";
            r.Headers["X-Frame-Options"] = "DENY";
            if (corpo != null && corpo.Length > 0)
            {
                r.ContentType = tipo;
                r.ContentLength64 = corpo.Length;
                r.OutputStream.Write(corpo, 0, corpo.Length);
            }
            else r.ContentLength64 = 0;
            // Close sends the response and releases the connection. If writing fails, Abort drops
            // it instead so the context is not left open.
            r.Close();
        }
        catch (Exception e)
        {
            AppLogger.Silent("Telecomando: risposta", e);
            try { ctx.Response.Abort(); } catch { }
        }
    }
}
