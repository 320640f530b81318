namespace Photobooth;

public static partial class AppConfig
{
    // ─── risultato, galleria e servizio online ───────────────────
    /// <summary>Testo mostrato al limite degli effetti per foto; vuoto = quello predefinito.</summary>
    public static string MessaggioLimiteCustom { get => Leggi(""); set => Scrivi(value); }
    /// <summary>Pulsante della galleria sulla pagina del risultato.</summary>
    public static bool MostraTastoGalleria { get => Leggi(true); set => Scrivi(value); }
    /// <summary>Il telecomando dal telefono parte con l'app.</summary>
    public static bool TelecomandoAcceso { get => Leggi(false); set => Scrivi(value); }
    /// <summary>Indirizzo del servizio online (galleria, caricamenti, e-mail, prova): questa macchina; non si salva in config.json.</summary>
    public static string ServizioUrl { get; set; } = "http://127.0.0.1:8788";
}
