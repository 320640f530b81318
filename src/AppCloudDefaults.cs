namespace Photobooth;

/// <summary>
/// Indirizzi predefiniti dei servizi in cloud usati dalla configurazione iniziale. Puntano a questa
/// macchina (nessuna richiesta esce di qui); la licenza vi viene sempre rifiutata.
/// </summary>
public static class AppCloudDefaults
{
    /// <summary>Prima parte della richiesta di licenza per l'indirizzo di rete della macchina.</summary>
    public const string LicenseApiUrl = "http://127.0.0.1:8787/licenza/setup?ip=";

    /// <summary>Parte finale della stessa richiesta.</summary>
    public const string LicenseApiSuffix = "&formato=json";
}
