using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Photobooth.Models;
using Photobooth.Services;

namespace Photobooth;

/// <summary>
/// Impostazioni dell'app, lette da config.json nella cartella dati e riscritte poco dopo ogni
/// modifica (subito con <see cref="FlushPending"/>). Un'impostazione mai salvata vale il suo
/// predefinito.
/// </summary>
public static partial class AppConfig
{
    private static readonly string ConfigPath = AppPaths.Combine("config.json");
    private static readonly object _lock = new();
    private static Dictionary<string, object?> _valori = new();
    private static Timer? _salvataggio;
    private static bool _inSospeso;

    static AppConfig() => Carica();

    // ─── licenza e macchina ──────────────────────────────────────
    public static string MachineId { get => Leggi(""); set => Scrivi(value); }
    public static string LicenzaKey { get => Leggi(""); set => Scrivi(value); }
    /// <summary>La prova in corso nella finestra, che la tiene aggiornata: non si salva in config.json.</summary>
    public static bool IsTrial { get; set; }

    // ─── servizi ─────────────────────────────────────────────────
    /// <summary>Indirizzo del worker AI; il predefinito e' questa macchina.</summary>
    public static string WorkerUrl { get => Leggi("http://127.0.0.1:8787"); set => Scrivi(value); }

    /// <summary>Traduce una chiave di testo nella lingua scelta; la finestra collega la sua tabella.</summary>
    public static Func<string, string> Tr { get; set; } = chiave => chiave;

    // ─── camera live ─────────────────────────────────────────────
    public static string LiveBackendPref { get => Leggi(""); set => Scrivi(value); }
    public static string LiveRisoluzionePref { get => Leggi(""); set => Scrivi(value); }
    public static string LiveFpsPref { get => Leggi(""); set => Scrivi(value); }
    public static string LiveFourCcPref { get => Leggi(""); set => Scrivi(value); }
    public static string LiveCameraPathPref { get => Leggi(""); set => Scrivi(value); }
    public static bool MirrorLive { get => Leggi(true); set => Scrivi(value); }
    public static bool MostraVirtualCameras { get => Leggi(false); set => Scrivi(value); }
    public static int PowerlineHz { get => Leggi(50); set => Scrivi(value); }
    public static string CamCacheNome { get => Leggi(""); set => Scrivi(value); }
    public static string CamCacheBackend { get => Leggi(""); set => Scrivi(value); }
    public static int CamCacheWidth { get => Leggi(0); set => Scrivi(value); }
    public static int CamCacheHeight { get => Leggi(0); set => Scrivi(value); }
    public static string CamCacheFourCc { get => Leggi(""); set => Scrivi(value); }

    // ─── scatto ──────────────────────────────────────────────────
    public static int BurstFrames { get => Leggi(5); set => Scrivi(value); }
    public static bool FlashScreenAbilitato { get => Leggi(true); set => Scrivi(value); }
    public static string FlashSpeed { get => Leggi(""); set => Scrivi(value); }
    public static int MaxEffettiPerFoto { get => Leggi(0); set => Scrivi(value); }
    public static int MaxStampePerFoto { get => Leggi(0); set => Scrivi(value); }

    // ─── filtro colore software (da -50 a 50, 0 = neutro) ────────
    public static int ColorTint { get => Leggi(0); set => Scrivi(value); }
    public static int ColorTemp { get => Leggi(0); set => Scrivi(value); }
    public static int ColorSaturazione { get => Leggi(0); set => Scrivi(value); }
    public static int ColorContrasto { get => Leggi(0); set => Scrivi(value); }
    public static int ColorEsposizione { get => Leggi(0); set => Scrivi(value); }
    /// <summary>Contrasto regolato dalla camera: il filtro software non lo applica.</summary>
    public static bool ContrastoHardware { get => Leggi(false); set => Scrivi(value); }
    /// <summary>Esposizione regolata dalla camera: il filtro software non la applica.</summary>
    public static bool EsposizioneHardware { get => Leggi(false); set => Scrivi(value); }

    public static bool FiltroColoreAttivo()
        => ColorTint != 0 || ColorTemp != 0 || ColorSaturazione != 0 || ColorContrasto != 0 || ColorEsposizione != 0;

    // ─── video personalizzato ────────────────────────────────────
    /// <summary>
    /// La personalizzazione dei video. E' sempre lo stesso oggetto: chi lo modifica lo salva con
    /// <see cref="SalvaVideo"/>. Mai salvata, vale quella predefinita.
    /// </summary>
    public static VideoPersonalizzato Video
    {
        get
        {
            lock (_lock)
            {
                if (Leggi<VideoPersonalizzato?>(null) is { } video) return video;
                // Il predefinito resta in memoria, cosi' le modifiche fatte sull'oggetto non si perdono.
                var predefinito = new VideoPersonalizzato();
                _valori[nameof(Video)] = predefinito;
                return predefinito;
            }
        }
    }

    /// <summary>Salva la personalizzazione corrente dei video (l'oggetto di <see cref="Video"/>).</summary>
    public static void SalvaVideo() => Scrivi(Video, nameof(Video));

    // ─── lettura e salvataggio ───────────────────────────────────

    /// <summary>Rilegge config.json; un file mancante o illeggibile lascia i predefiniti.</summary>
    public static void Carica()
    {
        try
        {
            var letti = File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(ConfigPath))
                : null;
            lock (_lock) _valori = letti?.ToDictionary(v => v.Key, v => (object?)v.Value) ?? new();
        }
        catch (Exception ex) { AppLogger.Silent("AppConfig.Carica", ex); }
    }

    /// <summary>Scrive subito le modifiche non ancora salvate.</summary>
    public static void FlushPending()
    {
        string json;
        lock (_lock)
        {
            if (!_inSospeso) return;
            _inSospeso = false;
            json = JsonSerializer.Serialize(_valori, new JsonSerializerOptions { WriteIndented = true });
        }
        try { AppPaths.ScriviAtomico(ConfigPath, json); }
        catch (Exception ex) { AppLogger.Silent("AppConfig.Salva", ex); }
    }

    private static T Leggi<T>(T predefinito, [CallerMemberName] string nome = "")
    {
        lock (_lock)
        {
            if (!_valori.TryGetValue(nome, out var v)) return predefinito;
            if (v is T t) return t;
            // Il valore letto dal file si converte una volta sola, poi resta tipizzato.
            try { return v is JsonElement e && e.Deserialize<T>() is T letto ? (T)(_valori[nome] = letto)! : predefinito; }
            catch (JsonException) { return predefinito; }
        }
    }

    private static void Scrivi<T>(T valore, [CallerMemberName] string nome = "")
    {
        lock (_lock)
        {
            _valori[nome] = valore;
            _inSospeso = true;
            // Piu' modifiche ravvicinate (uno slider trascinato) diventano un solo salvataggio.
            _salvataggio ??= new Timer(_ => FlushPending());
            _salvataggio.Change(500, Timeout.Infinite);
        }
    }
}
