namespace Photobooth;

/// <summary>
/// Indirizzi del server di licenze: il proxy delle chiamate, il controllo degli aggiornamenti. Tutti
/// partono dall'impostazione <see cref="AppConfig.ServerUrl"/>.
/// </summary>
internal static class Backend
{
    /// <summary>Indirizzo di una pagina del server.</summary>
    public static string Url(string pagina) => AppConfig.ServerUrl.TrimEnd('/') + "/" + pagina;

    /// <summary>Base delle chiamate proxy: le segue il nome dell'azione.</summary>
    public static string ProxyUrl => Url("proxy/");
    public const string ProxyRecuperoPro = "recupera_pro";

    /// <summary>Versione pubblicata e indirizzo del setup.</summary>
    public static string UrlVersion => Url("version.json");

    /// <summary>L'unico host da cui si scarica un aggiornamento.</summary>
    public static string UpdateHost => new Uri(AppConfig.ServerUrl).Host;
}
