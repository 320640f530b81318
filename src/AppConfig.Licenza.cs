namespace Photobooth;

public static partial class AppConfig
{
    // ─── server licenze ──────────────────────────────────────────
    /// <summary>
    /// Indirizzo del server licenze e del portale cliente; il predefinito e' questa macchina, dove
    /// nessun server risponde: ogni controllo di licenza resta quindi negato.
    /// </summary>
    public static string LicenzaServerUrl { get => Leggi("http://127.0.0.1:8790"); set => Scrivi(value); }
}
