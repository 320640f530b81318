namespace Photobooth;

/// <summary>
/// Indirizzi del servizio online della cabina (galleria, caricamenti, PIN e chiavi per e-mail,
/// prova, foto tolte dal cloud, riepilogo degli eventi): tutti sotto <see cref="AppConfig.ServizioUrl"/>,
/// che di serie punta a questa macchina.
/// </summary>
public static class Urls
{
    private static string Base => AppConfig.ServizioUrl.TrimEnd('/');

    /// <summary>La galleria online dell'evento, aperta dal QR.</summary>
    public static string Galleria => Base + "/galleria";

    /// <summary>Chiede un indirizzo firmato per caricare un file sullo storage.</summary>
    public static string UrlCaricamento => Base + "/api/upload-url";

    /// <summary>Prepara un posto per un file da mostrare nel QR (indirizzo di caricamento e del QR).</summary>
    public static string SlotCaricamento => Base + "/api/upload-slot";

    /// <summary>Manda il PIN admin all'indirizzo registrato per la licenza.</summary>
    public static string PinViaEmail => Base + "/api/pin-email";

    /// <summary>Recupera la chiave di licenza di un indirizzo e-mail.</summary>
    public static string RecuperaChiave => Base + "/api/recupera-chiave";

    /// <summary>Avvia la prova online.</summary>
    public static string ProvaOnline => Base + "/api/prova";

    /// <summary>Il link personale della prova di una licenza.</summary>
    public static string LinkProva => Base + "/api/link-prova";

    /// <summary>Toglie dallo storage le foto pubbliche degli eventi eliminati.</summary>
    public static string PurgeCloud => Base + "/api/purge";

    /// <summary>Stacca dagli elenchi degli ospiti le foto degli eventi eliminati.</summary>
    public static string DetachElenchi => Base + "/api/detach";

    /// <summary>Il riepilogo online di un evento del cliente.</summary>
    public static string RiepilogoEvento => Base + "/api/evento";
}
