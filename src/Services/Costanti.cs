namespace Photobooth.Services;

/// <summary>Costanti condivise dai servizi.</summary>
public static partial class Costanti
{
    public const string VuotoStringa = "";

    public static string VuotaStr() => VuotoStringa;

    /// <summary>Stand-in di una stringa nascosta: restituisce il proprio nome.</summary>
    public static string StringaLanguage() => nameof(StringaLanguage);

    /// <summary>File di heartbeat di <see cref="SilentCrashWatchdog"/> nella cartella dati.</summary>
    public const string FILE_HEARTBEAT_SILENT_CR = "heartbeat_silent_cr.txt";

    /// <summary>Crash gia' preso in carico nella cartella dati.</summary>
    public const string NOME_CRASH_TXT = "crash.txt";

    // ─── negozio (pagina nella WebView e verifica del saldo) ─────
    public const string ShopHost = "shop.example";
    public const string ShopHostWww = "www." + ShopHost;
    public const string CaratteriInterrogativo = "?";
    public const string CaratteriAmpersando = "&";
    /// <summary>Parametro con l'ora dell'apertura, perche' la pagina non arrivi dalla cache.</summary>
    public const string MsgTsTurnstile = "ts=";
    /// <summary>La pagina avvisa cosi' di essere stata caricata.</summary>
    public const string MsgShopLoaded = "shop_loaded";
    /// <summary>Inizio dei messaggi JSON della pagina: un oggetto il cui primo campo e' il tipo.</summary>
    public const string PhPrefix = "{\"" + ChiaveTipo + "\":";
    public const string ChiaveTipo = "tipo";
    public const string TipoLicenza = "licenza";
    public const string RiferimentoAddon = "addon";
    public const string ChiaveLicenzaKey = "license_key";
    public const string FormAction = "action";
    public const string ActionVerifica = "verifica";
    public const string ActionVerificaKeyPending = "verifica_pending";
    public const string FormMacId = "mac_id";
    public const string ChiaveEsito = "ok";
    public const string ChiaveCrediti = "crediti";
    public const string ChiaveScadenza = "scadenza";
    /// <summary>Toglie dalla pagina i banner mostrati all'apertura.</summary>
    public const string JsClearBannerIniziali =
        "document.querySelectorAll('.banner-iniziale').forEach(function (b) { b.remove(); });";
}
