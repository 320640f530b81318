namespace Photobooth;

public static partial class AppConfig
{
    // ─── limiti dei video AI ─────────────────────────────────────
    /// <summary>Video AI al massimo per ogni foto; 0 = senza limite.</summary>
    public static int MaxVideoPerFoto { get => Leggi(0); set => Scrivi(value); }
    /// <summary>Video AI al massimo per l'evento (la vendita); 0 = senza limite.</summary>
    public static int MaxVideoPerEvento { get => Leggi(0); set => Scrivi(value); }
    /// <summary>Messaggio dell'operatore al tetto per foto; vuoto = il testo tradotto.</summary>
    public static string MessaggioLimiteVideoFotoCustom { get => Leggi(""); set => Scrivi(value); }
    /// <summary>Messaggio dell'operatore al tetto per evento; vuoto = il testo tradotto.</summary>
    public static string MessaggioLimiteVideoEventoCustom { get => Leggi(""); set => Scrivi(value); }

    // ─── proiezione ──────────────────────────────────────────────
    /// <summary>Pagina del visualizzatore ospite (foto proiettate e link dei QR); il predefinito e' questa macchina.</summary>
    public static string ProiezioneUrl { get => Leggi("http://127.0.0.1:8788/"); set => Scrivi(value); }
}
